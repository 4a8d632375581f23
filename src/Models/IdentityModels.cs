using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;

namespace PortableLicenseWeb.Models
{
    /// <summary>
    /// These are empty subclasses; all behaviour comes from the base classes.
    /// </summary>
    public class AppUser : IdentityUser
    {
    }

    public class AppUserManager : UserManager<AppUser>
    {
    }

    public class AppRoleManager : RoleManager<IdentityRole>
    {
    }
}

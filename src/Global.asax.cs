/*
 * Maps the routes and seeds the admin user into SuperAdmin at startup. Each request gets fresh
 * managers, and each signed-in request gets a principal rebuilt from the cookie with the user's
 * roles.
 */
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Web;
using System.Web.Configuration;
using System.Web.Helpers;
using System.Web.Mvc;
using System.Web.Routing;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using PortableLicenseWeb.Models;

namespace PortableLicenseWeb
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            new AreaRegistrationContext("Admin", RouteTable.Routes).MapRoute("Admin", "Admin/{controller}/{action}/{id}", new { action = "Index", id = UrlParameter.Optional });
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}");
            AntiForgeryConfig.UniqueClaimTypeIdentifier = ClaimTypes.NameIdentifier;

            AppUserManager userManager = new AppUserManager();
            AppUser admin = new AppUser { UserName = "admin" };
            // The role must exist before the add below, and admin.Id is fixed when the object is
            // built, so the add can use it right after the create.
            new AppRoleManager().CreateAsync(new IdentityRole("SuperAdmin")).Wait();
            userManager.CreateAsync(admin, WebConfigurationManager.AppSettings["AdminPassword"]).Wait();
            userManager.AddToRoleAsync(admin.Id, "SuperAdmin").Wait();
        }

        protected void Application_BeginRequest()
        {
            // These are the managers that GetUserManager finds later in the same request, as in
            // AccountController.
            new HttpContextWrapper(Context).GetOwinContext().Set(new AppUserManager()).Set(new AppRoleManager());
        }

        protected void Application_PostAuthenticateRequest()
        {
            if (Request.IsAuthenticated)
            {
                ClaimsIdentity identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, User.Identity.Name) }, "Forms");
                // Name holds the user Id that SetAuthCookie stored, so it serves as the userId for
                // the role lookup.
                Context.User = new GenericPrincipal(identity, new AppUserManager().GetRolesAsync(User.Identity.Name).Result.ToArray());
            }
        }
    }
}

/*
 * Serves the login form and, on post, checks the name and password through the request's
 * AppUserManager, then signs the user in with a forms cookie.
 */
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.Security;
using Microsoft.AspNet.Identity.Owin;
using PortableLicenseWeb.Models;

namespace PortableLicenseWeb.Controllers
{
    public class AccountController : Controller
    {
        public ActionResult Login()
        {
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Login(string userName, string password, string returnUrl)
        {
            AppUser user = await HttpContext.GetOwinContext().GetUserManager<AppUserManager>().FindAsync(userName, password);
            if (user == null)
            {
                ModelState.AddModelError("", "Invalid name or password.");
                return View();
            }

            // The cookie stores the user's Id, not the name, and Global.asax reads it back as
            // User.Identity.Name.
            FormsAuthentication.SetAuthCookie(user.Id, false);
            // IsLocalUrl keeps the redirect on this site, so a null or outside URL goes to the
            // user list.
            return Redirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "~/Admin/User");
        }
    }
}

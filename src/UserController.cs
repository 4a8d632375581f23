/*
 * Lets SuperAdmin users list, create, edit and delete application users through the AppUserManager
 * from the OWIN context of each request. Edit checks a changed user name, email and optional
 * password itself, using validator and hasher instances built in the constructor, and saves with a
 * single UpdateAsync call. Delete refuses to remove the signed-in user, and its other errors are
 * put in ModelState before a redirect to Index, which carries the restore attribute.
 */
using System;
using System.Data.Entity;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using PortableLicenseWeb.Areas.Admin.Models;
using PortableLicenseWeb.Areas.Admin.Utilities;
using PortableLicenseWeb.Models;

namespace PortableLicenseWeb.Areas.Admin.Controllers
{
    [Authorize(Roles = "SuperAdmin")]
    public class UserController : Controller
    {
        /// <summary>
        /// These are created once per controller instance and used only by the Edit post.
        /// </summary>
        private readonly PasswordHasher _passwordHasher;
        private readonly CustomPasswordValidator _passwordValidator;
        /// <summary>
        /// A throwaway account whose creation lets the manager check a password. Its fixed name and
        /// email must pass the manager's user checks, or every password check fails.
        /// </summary>
        private readonly AppUser _testUser;
        private readonly CustomUserValidator _userValidator;

        public UserController()
        {
            _passwordHasher = new PasswordHasher();
            _passwordValidator = new CustomPasswordValidator();
            _testUser = new AppUser { UserName = "TestTestForPassword", Email = "testForPassword@test.test" };
            _userValidator = new CustomUserValidator();
        }

        // GET
        public ViewResult Create()
        {
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Create(UserCreateModel userCreateModel)
        {
            if (ModelState.IsValid)
            {
                AppUser user = new AppUser { UserName = userCreateModel.Name, Email = userCreateModel.Email };
                // CreateAsync hashes the password and runs the manager's validation. On failure,
                // each error is shown on the redisplayed form.
                IdentityResult result = await HttpContext.GetOwinContext().GetUserManager<AppUserManager>().CreateAsync(user, userCreateModel.Password).ConfigureAwait(false);
                if (result.Succeeded)
                {
                    return RedirectToAction("Index");
                }

                foreach (string error in result.Errors)
                {
                    ModelState.AddModelError("", error);
                }
            }

            return View(userCreateModel);
        }

        [KeepModelStateInRedirect]
        public async Task<ActionResult> Delete(string id)
        {
            AppUserManager userManager = HttpContext.GetOwinContext().GetUserManager<AppUserManager>();

            // The requested id is compared with the signed-in user's id before any lookup. On a
            // match, the Index view is rendered directly instead of redirecting.
            if (HttpContext.User.Identity.GetUserId() == id)
            {
                ModelState.AddModelError("", "Cannot delete the user that is currently logged in.");
                return View("Index", userManager.Users);
            }

            AppUser user = await userManager.FindByIdAsync(id).ConfigureAwait(false);
            if (user != null)
            {
                IdentityResult result = await userManager.DeleteAsync(user).ConfigureAwait(false);
                if (result.Succeeded)
                {
                    return RedirectToAction("Index");
                }

                // Errors from a failed delete, like the not-found error below, stay in ModelState
                // for the redirect.
                AddErrors(result);
            }
            else
            {
                ModelState.AddModelError("", "User Not Found");
            }

            return RedirectToAction("Index");
        }

        public async Task<ActionResult> Edit(string id)
        {
            AppUser user = await HttpContext.GetOwinContext().GetUserManager<AppUserManager>().FindByIdAsync(id).ConfigureAwait(false);
            if (user != null)
            {
                return View(user);
            }

            return RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Edit(string id, string userName, string email, string password)
        {
            AppUserManager userManager = HttpContext.GetOwinContext().GetUserManager<AppUserManager>();

            AppUser user = await userManager.FindByIdAsync(id).ConfigureAwait(false);
            if (user == null)
            {
                ModelState.AddModelError("", "User Not Found");
                // The form is redisplayed with the posted values so the input is not lost.
                return View(new AppUser { Id = id, UserName = userName, Email = email });
            }

            // The tracked user is changed in memory first so that the validators see the new
            // values. Nothing is saved unless every check passes.
            user.UserName = userName;
            user.Email = email;

            IdentityResult userValidationResult = await _userValidator.ValidateAsync(userManager, user).ConfigureAwait(false);
            if (!userValidationResult.Succeeded)
            {
                AddErrors(userValidationResult);
            }

            bool validPassword = true;
            // An empty password keeps the stored hash and counts as valid.
            if (!string.IsNullOrEmpty(password))
            {
                // Creating _testUser with the candidate password runs the manager's checks, and
                // the account is deleted again on success. Errors from both checks are collected,
                // so the user sees every reason together.
                IdentityResult passwordResult = await userManager.CreateAsync(_testUser, password).ConfigureAwait(false);
                if (passwordResult.Succeeded)
                {
                    await userManager.DeleteAsync(_testUser).ConfigureAwait(false);
                }
                else
                {
                    AddErrors(passwordResult);
                }

                IdentityResult passwordValidationResult = await _passwordValidator.ValidateAsync(userManager, user, password).ConfigureAwait(false);
                if (passwordValidationResult.Succeeded)
                {
                    // The hash is set directly on the user and is saved only by the UpdateAsync
                    // below.
                    user.PasswordHash = _passwordHasher.HashPassword(password);
                }
                else
                {
                    AddErrors(passwordValidationResult);
                }

                // For example, a password the manager accepts but _passwordValidator rejects
                // leaves this false, so the form is redisplayed unsaved.
                validPassword = passwordResult.Succeeded && passwordValidationResult.Succeeded;
            }

            if (!(userValidationResult.Succeeded && validPassword))
            {
                return View(user);
            }

            IdentityResult result = await userManager.UpdateAsync(user).ConfigureAwait(false);
            if (result.Succeeded)
            {
                return RedirectToAction("Index", "User");
            }

            AddErrors(result);

            return View(user);
        }

        [RestoreModelStateAfterRedirect]
        public ViewResult Index()
        {
            // The users query is passed without being run and executes when the view enumerates
            // it.
            return View(HttpContext.GetOwinContext().GetUserManager<AppUserManager>().Users);
        }

        private void AddErrors(IdentityResult result)
        {
            foreach (string error in result.Errors)
            {
                ModelState.AddModelError("", error);
            }
        }
    }
}

/*
 * Lets SuperAdmin users list, create, rename and delete Identity roles and change which users
 * belong to a role, through the AppRoleManager and AppUserManager taken from the OWIN context of
 * each request. Role names must match one pattern on both create and rename. Delete and the Edit
 * post put their errors in ModelState and then redirect to Index or Edit GET, which carry the
 * restore attribute. GetMembersForRole builds the member and non-member lists that both Edit
 * actions show.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using PortableLicenseWeb.Areas.Admin.Models;
using PortableLicenseWeb.Areas.Admin.Utilities;
using PortableLicenseWeb.Models;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace PortableLicenseWeb.Areas.Admin.Controllers
{
    /// <summary>
    /// Every action, the GET forms included, requires the SuperAdmin role, the same role Delete
    /// refuses to remove.
    /// </summary>
    [Authorize(Roles = "SuperAdmin")]
    public class RoleController : Controller
    {
        // GET
        public ActionResult Create()
        {
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Create([Required] RoleCreateModel model)
        {
            // The pattern needs a leading letter and then up to 19 letters or digits, so 1 to 20
            // ASCII characters: "Sales2" passes, "2Sales" fails on its first character and
            // "Sales_Team" fails on the underscore.
            if (!ModelState.IsValid || !Regex.IsMatch(model.Name, "^[a-zA-Z][a-zA-Z0-9]{0,19}$"))
            {
                ModelState.AddModelError("", "Invalid role name. Use a combination of 1 to 20 letters and digits.");
                return View(model);
            }

            await HttpContext.GetOwinContext().Get<AppRoleManager>().CreateAsync(new IdentityRole(model.Name)).ConfigureAwait(false);

            return RedirectToAction("Index");
        }

        [KeepModelStateInRedirect]
        public async Task<ActionResult> Delete(string id)
        {
            AppRoleManager roleManager = HttpContext.GetOwinContext().Get<AppRoleManager>();
            // When no role has this id, the action returns to the list without adding an error.
            IdentityRole role = await roleManager.FindByIdAsync(id).ConfigureAwait(false);

            if (role == null)
            {
                return RedirectToAction("Index");
            }

            // The comparison is exact and case-sensitive. Deleting this role would lock every user
            // out of these pages, since the Authorize attribute on the controller requires it.
            if (role.Name == "SuperAdmin")
            {
                ModelState.AddModelError("", "No. Not a good idea to delete this role because it is required to manage users and roles.");
                return RedirectToAction("Index");
            }

            IdentityResult result = await roleManager.DeleteAsync(role).ConfigureAwait(false);
            if (!result.Succeeded)
            {
                AddErrors(result);
            }

            return RedirectToAction("Index");
        }

        [RestoreModelStateAfterRedirect]
        public async Task<ActionResult> Edit(string id)
        {
            AppRoleManager roleManager = HttpContext.GetOwinContext().Get<AppRoleManager>();
            AppUserManager userManager = HttpContext.GetOwinContext().GetUserManager<AppUserManager>();
            IdentityRole role = await roleManager.FindByIdAsync(id).ConfigureAwait(false);
            if (role == null)
            {
                return RedirectToAction("Index");
            }

            // Each user appears once in the mapping, with true when they are in this role. The two
            // filters split it lazily, so they run when the view enumerates them.
            IDictionary<AppUser, bool> userToIsInRoleMapping = await GetMembersForRole(userManager, role).ConfigureAwait(false);

            return View(new RoleEditModel
            {
                Role = role,
                Members = userToIsInRoleMapping.Where(x => x.Value).Select(x => x.Key),
                NonMembers = userToIsInRoleMapping.Where(x => !x.Value).Select(x => x.Key)
            });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [KeepModelStateInRedirect]
        public async Task<ActionResult> Edit(RoleModificationModel model)
        {
            AppRoleManager roleManager = HttpContext.GetOwinContext().Get<AppRoleManager>();
            AppUserManager userManager = HttpContext.GetOwinContext().GetUserManager<AppUserManager>();
            // The role is found by id, not by the posted name, so a post that renames it still
            // finds it.
            IdentityRole role = await roleManager.FindByIdAsync(model.RoleId).ConfigureAwait(false);
            if (role == null)
            {
                ModelState.AddModelError("", "Role Not Found");
                return RedirectToAction("Index");
            }

            if (!ModelState.IsValid || !Regex.IsMatch(model.RoleName, "^[a-zA-Z][a-zA-Z0-9]{0,19}$"))
            {
                ModelState.AddModelError("", string.Join(" ", ModelState.Select(x => x.Value)));
                ModelState.AddModelError("", "Invalid role name. Use a combination of 1 to 20 letters and digits.");
                // Nothing has been changed at this point. The membership lists are rebuilt because
                // the view needs them and the post does not send them back.
                IDictionary<AppUser, bool> userToIsInRoleMapping = await GetMembersForRole(userManager, role).ConfigureAwait(false);

                return View(new RoleEditModel
                {
                    Role = role,
                    Members = userToIsInRoleMapping.Where(x => x.Value).Select(x => x.Key),
                    NonMembers = userToIsInRoleMapping.Where(x => !x.Value).Select(x => x.Key)
                });
            }

            // The rename runs before the membership loops, which address the role by
            // model.RoleName, the new name.
            if (role.Name != model.RoleName)
            {
                role.Name = model.RoleName;
                IdentityResult result = await roleManager.UpdateAsync(role).ConfigureAwait(false);
                if (!result.Succeeded)
                {
                    AddErrors(result);
                }
            }

            // A null id list becomes an empty array. Unknown user ids are skipped with no error,
            // while failures the manager reports are collected and the loop moves on to the next
            // id.
            foreach (string userId in model.IdsToAdd ?? new string[] { })
            {
                AppUser user = await userManager.FindByIdAsync(userId).ConfigureAwait(false);
                if (user != null)
                {
                    IdentityResult result = await userManager.AddToRoleAsync(user.Id, model.RoleName).ConfigureAwait(false);
                    if (!result.Succeeded)
                    {
                        AddErrors(result);
                    }
                }
            }

            foreach (string userId in model.IdsToRemove ?? new string[] { })
            {
                AppUser user = await userManager.FindByIdAsync(userId).ConfigureAwait(false);
                if (user != null)
                {
                    IdentityResult result = await userManager.RemoveFromRoleAsync(user.Id, model.RoleName).ConfigureAwait(false);
                    if (!result.Succeeded)
                    {
                        AddErrors(result);
                    }
                }
            }

            // Going back to Edit GET, which restores ModelState, shows the errors of this post on
            // a freshly built form.
            return RedirectToAction("Edit", new { id = model.RoleId });
        }

        [RestoreModelStateAfterRedirect]
        public async Task<ActionResult> Index()
        {
            AppRoleManager roleManager = HttpContext.GetOwinContext().Get<AppRoleManager>();
            AppUserManager userManager = HttpContext.GetOwinContext().GetUserManager<AppUserManager>();

            // Roles and users are loaded in full and separately. The view gets no mapping between
            // them.
            List<IdentityRole> roles = await roleManager.Roles.ToListAsync().ConfigureAwait(false);

            AppUser[] users = await userManager.Users.ToArrayAsync().ConfigureAwait(false);

            return View(new RoleUserViewModel
            {
                Roles = roles,
                Users = users
            });
        }

        /// <summary>
        /// Errors go under the empty key, so they are model-level and not tied to a field.
        /// </summary>
        private void AddErrors(IdentityResult result)
        {
            foreach (string error in result.Errors)
            {
                ModelState.AddModelError("", error);
            }
        }

        /// <summary>
        /// Loads every user and then makes one membership query per user.
        /// </summary>
        private static async Task<IDictionary<AppUser, bool>> GetMembersForRole(AppUserManager userManager, IdentityRole role)
        {
            Dictionary<AppUser, bool> members = new Dictionary<AppUser, bool>();
            foreach (AppUser user in await userManager.Users.ToArrayAsync().ConfigureAwait(false))
            {
                bool isInRole = await userManager.IsInRoleAsync(user.Id, role.Name).ConfigureAwait(false);
                members.Add(user, isInRole);
            }

            return members;
        }
    }
}

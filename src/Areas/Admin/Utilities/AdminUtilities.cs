/*
 * Holds validators that report users and passwords as an IdentityResult with every error found,
 * and a pair of filters. One filter stores ModelState in TempData when an action redirects, and
 * the other merges it back before the next action so the errors survive the redirect.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using Microsoft.AspNet.Identity;
using PortableLicenseWeb.Models;

namespace PortableLicenseWeb.Areas.Admin.Utilities
{
    public class CustomUserValidator
    {
        public Task<IdentityResult> ValidateAsync(AppUserManager manager, AppUser user)
        {
            List<string> errors = new List<string>();
            // The Id test lets a user save again under their own name. Only another user holding
            // that name fails, so editing bob as bob passes, but renaming bob to an existing ann
            // does not.
            if (string.IsNullOrWhiteSpace(user.UserName) || manager.Users.Any(x => x.UserName == user.UserName && x.Id != user.Id))
            {
                errors.Add("Name " + user.UserName + " is empty or already taken.");
            }

            if (user.Email == null || !new EmailAddressAttribute().IsValid(user.Email))
            {
                errors.Add("Email '" + user.Email + "' is invalid.");
            }

            return Task.FromResult(new IdentityResult(errors.ToArray()));
        }
    }

    public class CustomPasswordValidator
    {
        public Task<IdentityResult> ValidateAsync(AppUserManager manager, AppUser user, string password)
        {
            // An empty name is skipped because IndexOf of an empty string returns 0 and would
            // refuse every password; the match ignores case, so the name nabc refuses myNABC.
            bool containsName = !string.IsNullOrEmpty(user.UserName) && password.IndexOf(user.UserName, StringComparison.OrdinalIgnoreCase) >= 0;
            return Task.FromResult(containsName ? new IdentityResult("Password cannot contain the user name.") : IdentityResult.Success);
        }
    }

    // Carries the ModelState through TempData into the action redirected to.
    public class KeepModelStateInRedirectAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            if (filterContext.Result is RedirectToRouteResult)
            {
                // Only route redirects save it; a RedirectResult to a plain URL does not.
                filterContext.Controller.TempData["ModelState"] = filterContext.Controller.ViewData.ModelState;
            }
        }
    }

    public class RestoreModelStateAfterRedirectAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (filterContext.Controller.TempData["ModelState"] is ModelStateDictionary modelState)
            {
                filterContext.Controller.ViewData.ModelState.Merge(modelState);
            }
        }
    }
}

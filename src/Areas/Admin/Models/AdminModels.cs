/*
 * View and form models for the admin area. The create and role-edit classes carry posted forms
 * that are checked only by their data annotations. The other classes carry roles and AppUser sets
 * built for display, and no class holds logic.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNet.Identity.EntityFramework;
using PortableLicenseWeb.Models;

namespace PortableLicenseWeb.Areas.Admin.Models
{
    public class UserCreateModel
    {
        [Required]
        public string Name { get; set; }

        [Required]
        [EmailAddress]
        public string Email { get; set; }

        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; }
    }

    public class RoleCreateModel
    {
        [Required]
        public string Name { get; set; }
    }

    public class RoleModificationModel
    {
        [Required]
        public string RoleId { get; set; }

        [Required]
        public string RoleName { get; set; }

        /// <summary>
        /// Unlike RoleId and RoleName, this is not Required, so a role edit may post only
        /// additions, only removals or neither.
        /// </summary>
        public string[] IdsToAdd { get; set; }

        public string[] IdsToRemove { get; set; }
    }

    public class RoleEditModel
    {
        public IdentityRole Role { get; set; }

        public IEnumerable<AppUser> Members { get; set; }

        public IEnumerable<AppUser> NonMembers { get; set; }
    }

    public class RoleUserViewModel
    {
        public IEnumerable<IdentityRole> Roles { get; set; }

        public IEnumerable<AppUser> Users { get; set; }
    }
}

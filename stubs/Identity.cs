// Stand-in for ASP.NET Identity 2 and its OWIN host, not served here: users and roles live in memory, finds copy.
using System;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Helpers;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.Owin;

namespace Microsoft.AspNet.Identity
{
    public class IdentityResult
    {
        public IdentityResult(params string[] errors)
        {
            Errors = errors;
        }

        public static IdentityResult Success => new IdentityResult();

        /// <summary>
        /// Here any result with no errors counts as success, so new IdentityResult() with an empty
        /// array succeeds; in ASP.NET Identity, that constructor always gives a failed result.
        /// </summary>
        public bool Succeeded => !Errors.Any();

        public IEnumerable<string> Errors { get; }
    }

    public class PasswordHasher
    {
        public string HashPassword(string password) => Crypto.HashPassword(password);
    }

    internal static class Store
    {
        internal static readonly List<IdentityUser> Users = new List<IdentityUser>();
        internal static readonly List<IdentityRole> Roles = new List<IdentityRole>();

        internal static Task<T> Run<T>(Func<T> action)
        {
            lock (Users)
            {
                return Task.FromResult(action());
            }
        }

        internal static IdentityResult Save<T>(List<T> items, T copy, Func<T, string> idOf, Func<T, string> nameOf)
        {
            string name = nameOf(copy);
            if (string.IsNullOrWhiteSpace(name) || items.Any(x => nameOf(x) == name && idOf(x) != idOf(copy)))
            {
                return new IdentityResult("Name " + name + " is empty or already taken.");
            }

            items.RemoveAll(x => idOf(x) == idOf(copy));
            items.Add(copy);
            return IdentityResult.Success;
        }
    }

    public class UserManager<TUser> where TUser : IdentityUser
    {
        public IQueryable<TUser> Users => Store.Run(() => new AsyncQuery<TUser>(Store.Users.Select(x => (TUser)x.Copy()).ToList())).Result;

        public Task<TUser> FindByIdAsync(string userId) => Find(x => x.Id == userId);

        public Task<TUser> FindAsync(string userName, string password) => Find(x => x.UserName == userName && password != null && Crypto.VerifyHashedPassword(x.PasswordHash, password));

        public Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            if (password == null || password.Length < 6)
            {
                return Task.FromResult(new IdentityResult("Passwords must be at least 6 characters."));
            }

            user.PasswordHash = Crypto.HashPassword(password);
            return UpdateAsync(user);
        }

        public Task<IdentityResult> UpdateAsync(TUser user) => Store.Run(() => Store.Save(Store.Users, user.Copy(), x => x.Id, x => x.UserName));

        public Task<IdentityResult> DeleteAsync(TUser user) => Store.Run(() =>
        {
            Store.Users.RemoveAll(x => x.Id == user.Id);
            Store.Roles.ForEach(x => x.Users.RemoveAll(m => m.UserId == user.Id));
            return IdentityResult.Success;
        });

        public Task<IdentityResult> AddToRoleAsync(string userId, string role) => Store.Run(() =>
        {
            // The user id is not looked up here, so an unknown id is still added. ASP.NET Identity
            // throws for a user it cannot find and reports a user already in the role as a
            // separate error.
            IdentityRole found = Store.Roles.FirstOrDefault(x => x.Name == role && !x.Users.Any(m => m.UserId == userId));
            found?.Users.Add(new IdentityUserRole { UserId = userId });
            return found != null ? IdentityResult.Success : new IdentityResult("User cannot be added to role " + role + ".");
        });

        public Task<IdentityResult> RemoveFromRoleAsync(string userId, string role) => Store.Run(() =>
            Store.Roles.Where(x => x.Name == role).Sum(x => x.Users.RemoveAll(m => m.UserId == userId)) > 0 ? IdentityResult.Success : new IdentityResult("User is not in role " + role + "."));

        public async Task<bool> IsInRoleAsync(string userId, string role) => (await GetRolesAsync(userId).ConfigureAwait(false)).Contains(role);

        public Task<IList<string>> GetRolesAsync(string userId) => Store.Run<IList<string>>(() => Store.Roles.Where(x => x.Users.Any(m => m.UserId == userId)).Select(x => x.Name).ToList());

        private static Task<TUser> Find(Func<IdentityUser, bool> match) => Store.Run(() => (TUser)Store.Users.FirstOrDefault(match)?.Copy());
    }

    public class RoleManager<TRole> where TRole : IdentityRole
    {
        public IQueryable<TRole> Roles => Store.Run(() => new AsyncQuery<TRole>(Store.Roles.Select(x => (TRole)x.Copy()).ToList())).Result;

        public Task<TRole> FindByIdAsync(string roleId) => Store.Run(() => (TRole)Store.Roles.FirstOrDefault(x => x.Id == roleId)?.Copy());

        public Task<IdentityResult> CreateAsync(TRole role) => UpdateAsync(role);

        public Task<IdentityResult> UpdateAsync(TRole role) => Store.Run(() => Store.Save(Store.Roles, role.Copy(), x => x.Id, x => x.Name));

        public Task<IdentityResult> DeleteAsync(TRole role) => Store.Run(() => Store.Roles.RemoveAll(x => x.Id == role.Id) > 0 ? IdentityResult.Success : new IdentityResult("Role not found."));
    }

    // For EF6's ToListAsync/ToArrayAsync; each query is also its own async enumerator.
    internal class AsyncQuery<T> : EnumerableQuery<T>, IDbAsyncEnumerable<T>, IDbAsyncEnumerator<T>
    {
        private readonly IEnumerator<T> _enumerator;

        public AsyncQuery(IEnumerable<T> items) : base(items)
        {
            _enumerator = items.GetEnumerator();
        }

        public T Current => _enumerator.Current;

        object IDbAsyncEnumerator.Current => Current;

        public IDbAsyncEnumerator<T> GetAsyncEnumerator() => new AsyncQuery<T>(this);

        IDbAsyncEnumerator IDbAsyncEnumerable.GetAsyncEnumerator() => GetAsyncEnumerator();

        public Task<bool> MoveNextAsync(CancellationToken cancellationToken) => Task.FromResult(_enumerator.MoveNext());

        public void Dispose() => _enumerator.Dispose();
    }
}

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class IdentityUser
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public string UserName { get; set; }

        public string Email { get; set; }

        public string PasswordHash { get; set; }

        internal IdentityUser Copy() => (IdentityUser)MemberwiseClone();
    }

    public class IdentityUserRole
    {
        public string UserId { get; set; }
    }

    public class IdentityRole
    {
        public IdentityRole(string name)
        {
            Name = name;
        }

        public string Id { get; } = Guid.NewGuid().ToString();

        public string Name { get; set; }

        public List<IdentityUserRole> Users { get; private set; } = new List<IdentityUserRole>();

        internal IdentityRole Copy()
        {
            IdentityRole copy = (IdentityRole)MemberwiseClone();
            copy.Users = Users.ToList();
            return copy;
        }
    }
}

namespace Microsoft.AspNet.Identity.Owin
{
    public static class OwinContextExtensions
    {
        public static string GetUserId(this IIdentity identity) => (identity as ClaimsIdentity)?.FindFirst(ClaimTypes.NameIdentifier)?.Value;

        // The request's OWIN environment, kept where Microsoft.Owin.Host.SystemWeb keeps it.
        public static IOwinContext GetOwinContext(this HttpContextBase context)
        {
            // A missing environment is created here, whereas Microsoft.Owin.Host.SystemWeb throws
            // when the request has none.
            context.Items["owin.Environment"] = context.Items["owin.Environment"] ?? new Dictionary<string, object>();
            return new OwinContext((IDictionary<string, object>)context.Items["owin.Environment"]);
        }

        public static T Get<T>(this IOwinContext context) => context.Get<T>(typeof(T).FullName);

        public static IOwinContext Set<T>(this IOwinContext context, T value) => context.Set(typeof(T).FullName, value);

        public static TManager GetUserManager<TManager>(this IOwinContext context) => context.Get<TManager>();
    }
}

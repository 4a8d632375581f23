/*
 * Drives the admin area over HTTP as a browser would. xUnit makes a new AdminTests per test, so
 * each test has its own HttpClient, whose default handler keeps the login cookie between calls.
 * Post first fetches the same page to scrape its anti-forgery token. Create makes fresh names so
 * tests need no cleanup, and IdOf reads ids from the Edit links on a list page.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace PortableLicenseWeb.Tests;

// Each test is a browser on the site that ./start serves.
public class AdminTests
{
    /// <summary>
    /// The trailing slash makes relative paths such as User resolve to /Admin/User, while
    /// /Account/Login starts at the root.
    /// </summary>
    private readonly HttpClient _client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/Admin/") };

    [Fact]
    public async Task LogInRefusesAWrongPasswordAndLetsTheAdminIn()
    {
        // Before logging in, asking for the user list ends on the login page.
        Assert.Contains("<h1>Log in</h1>", await Get("User"));
        Assert.Contains("Invalid name or password.", await LogIn("admin", "wrong1"));
        Assert.Contains("<td>admin</td>", await LogIn());
    }

    [Fact]
    public async Task CreateUserAddsItAndRefusesAShortPassword()
    {
        await LogIn();
        Assert.Contains("Passwords must be at least 6 characters.", await Post("User/Create", "Name=shorty", "Email=a@b.com", "Password=abc"));
        Assert.Contains(await Create("User"), await Get("User"));
    }

    [Fact]
    public async Task EditUserSavesOnlyValidChangesAndTheNewPasswordLogsIn()
    {
        await LogIn();
        string name = await Create("User");
        string edit = "User/Edit/" + await IdOf("User", name);
        Assert.Contains("Email 'x' is invalid.", await Post(edit, "userName=" + name, "email=x"));
        // Create gives lowercase names, so the upper-cased name checks that the containment test
        // ignores case.
        Assert.Contains("Password cannot contain the user name.", await Post(edit, "userName=" + name, "email=a@b.com", "password=my" + name.ToUpper()));
        // Both refused posts left the email that Create gave unchanged.
        Assert.Contains("<td>" + name + "@b.com</td>", await Get("User"));
        Assert.Contains("<td>" + name + "x@b.com</td>", await Post(edit, "userName=" + name + "x", "email=" + name + "x@b.com", "password=secret2"));
        // A new instance has no admin cookie, so this login stands on its own.
        Assert.DoesNotContain("Invalid name or password.", await new AdminTests().LogIn(name + "x", "secret2"));
    }

    [Fact]
    public async Task DeleteUserRemovesItButNotTheOneLoggedIn()
    {
        await LogIn();
        string name = await Create("User");
        Assert.DoesNotContain(name, await Get("User/Delete/" + await IdOf("User", name)));
        Assert.Contains("Cannot delete the user that is currently logged in.", await Get("User/Delete/" + await IdOf("User", "admin")));
    }

    [Fact]
    public async Task CreateRoleAddsItAndRefusesAnInvalidName()
    {
        await LogIn();
        Assert.Contains("Invalid role name.", await Post("Role/Create", "Name=1abc"));
        Assert.Contains(await Create("Role"), await Get("Role"));
    }

    [Fact]
    public async Task EditRoleRenamesItAndAddsAndRemovesMembers()
    {
        await LogIn();
        string role = await Create("Role"), user = await Create("User"), roleId = await IdOf("Role", role), userId = await IdOf("User", user);
        await Post("Role/Edit/" + roleId, "RoleId=" + roleId, "RoleName=" + role + "x", "IdsToAdd=" + userId);
        Assert.Matches(role + "x</td>\\s*<td>" + user + "<", await Get("Role"));
        await Post("Role/Edit/" + roleId, "RoleId=" + roleId, "RoleName=" + role + "x", "IdsToRemove=" + userId);
        Assert.Matches(role + "x</td>\\s*<td><", await Get("Role"));
        // An unknown id in the URL lands back on the role list, while a mismatched RoleId in the
        // form gives the not-found message.
        Assert.Contains("<h1>Roles</h1>", await Get("Role/Edit/x"));
        Assert.Contains("Role Not Found", await Post("Role/Edit/" + roleId, "RoleId=x"));
    }

    [Fact]
    public async Task DeleteRoleRemovesItButNotSuperAdmin()
    {
        await LogIn();
        string name = await Create("Role");
        Assert.DoesNotContain(name, await Get("Role/Delete/" + await IdOf("Role", name)));
        Assert.Contains("No. Not a good idea to delete this role", await Get("Role/Delete/" + await IdOf("Role", "SuperAdmin")));
    }

    private async Task<string> Get(string url) => WebUtility.HtmlDecode(await _client.GetStringAsync(url));

    // Sends the form at url with its anti-forgery token.
    private async Task<string> Post(string url, params string[] fields)
    {
        // Groups[1] is empty when the page has no token, and the post then goes out with an empty
        // one.
        string token = Regex.Match(await Get(url), "Token\" type=\"hidden\" value=\"(.*?)\"").Groups[1].Value;
        StringContent form = new StringContent("__RequestVerificationToken=" + token + "&" + string.Join("&", fields), Encoding.UTF8, "application/x-www-form-urlencoded");
        // Redirects are followed, so the text is the final page's, and any non-2xx status throws.
        return WebUtility.HtmlDecode(await (await _client.PostAsync(url, form)).EnsureSuccessStatusCode().Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The default password has to match the AdminPassword setting that Application_Start seeds the
    /// admin with.
    /// </summary>
    private Task<string> LogIn(string name = "admin", string password = "ChangeMe2026") => Post("/Account/Login", "userName=" + name, "password=" + password);

    /// <summary>
    /// Singleline lets .*? cross lines to reach the first Edit link after the name's cell; a name
    /// that is not found gives an empty id.
    /// </summary>
    private async Task<string> IdOf(string url, string name) => Regex.Match(await Get(url), "<td>" + name + "</td>.*?/Edit/(.*?)\"", RegexOptions.Singleline).Groups[1].Value;

    // Creates a user (password secret1) or a role with a new name.
    private async Task<string> Create(string list)
    {
        // The name starts with a letter because role names such as 1abc are refused, and 12 of the
        // 32 hex digits keep names apart between runs.
        string name = "n" + Guid.NewGuid().ToString("N").Substring(0, 12);
        await Post(list + "/Create", "Name=" + name, "Email=" + name + "@b.com", "Password=secret1");
        return name;
    }
}

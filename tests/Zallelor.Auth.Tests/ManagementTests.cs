/*
 * Drives the user, role and permission management routes end to end as the admin, then checks that
 * permissions granted directly or through roles reach tokens, /me and the authorization policy.
 * Each test builds its own ExampleFactory, so each starts on a fresh database. Some steps open a
 * scope on the host's service container to grant a permission through IUserService, then log in
 * afterwards so that the later requests run with the grant in place. The last class checks that
 * endpoint settings decide which routes are mapped and under what prefix.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Zallelor.Auth.Core.Features.Permissions;
using Zallelor.Auth.Core.Features.Users;

namespace Zallelor.Auth.Tests;

public class ManagementTests
{
    [Fact]
    public async Task Users_routes_list_get_create_update_delete_and_manage_roles()
    {
        using var factory = new ExampleFactory();
        var admin = await factory.CreateClientForAsync();
        // User ids come back as strings in the create response; ids[0] is ann and ids[1] is ben,
        // and later steps depend on that order.
        var ids = new List<string>();
        foreach (var name in new[] { "ann", "ben" })
        {
            var created = await admin.PostAsJsonAsync("/api/auth/users", new { username = name, email = $"{name}@example.com", password = "Pass1234!", roles = new[] { "User" } });
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            ids.Add((await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!);
        }
        // The list is checked as raw text, so each assertion only proves the name appears
        // somewhere in the body.
        var list = await admin.GetStringAsync("/api/auth/users");
        Assert.Contains("ann", list);
        Assert.Contains("ben", list);

        // The update body carries only firstName, and the following GET expects the quoted value
        // in the user's JSON.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"/api/auth/users/{ids[0]}", new { firstName = "Ann" })).StatusCode);
        Assert.Contains("\"Ann\"", await admin.GetStringAsync($"/api/auth/users/{ids[0]}"));

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/api/auth/users/{ids[0]}/roles/Manager", null)).StatusCode);
        Assert.Contains("Manager", await admin.GetStringAsync($"/api/auth/users/{ids[0]}/roles"));
        // After Manager is added, the user's permissions are expected to include Roles:View, which
        // ann did not get from a direct grant.
        Assert.Contains("Roles:View", await admin.GetStringAsync($"/api/auth/users/{ids[0]}/permissions"));
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/auth/users/{ids[0]}/roles/Manager")).StatusCode);
        Assert.DoesNotContain("Manager", await admin.GetStringAsync($"/api/auth/users/{ids[0]}/roles"));

        // ben is deleted and ann is kept, because ann is reused below to log in.
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/auth/users/{ids[1]}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/auth/users/{ids[1]}")).StatusCode);

        // Users:Create alone creates users but gives them no roles.
        using (var scope = factory.Services.CreateScope())
        {
            // The grant is made outside HTTP, and the scope is disposed before ann logs in below.
            await scope.ServiceProvider.GetRequiredService<IUserService>().AddPermissionByNameAsync(ids[0], "Users:Create");
        }
        // At this point ann holds the User role plus a direct Users:Create grant, since Manager
        // was removed above.
        var creator = await factory.CreateClientForAsync("ann", "Pass1234!");
        // Asking to give the new user the Admin role is refused, while the same user without roles
        // is then created.
        Assert.Equal(HttpStatusCode.Forbidden, (await creator.PostAsJsonAsync("/api/auth/users", new { username = "eve", email = "eve@example.com", password = "Pass1234!", roles = new[] { "Admin" } })).StatusCode);
        Assert.Equal(HttpStatusCode.Created, (await creator.PostAsJsonAsync("/api/auth/users", new { username = "eve", email = "eve@example.com", password = "Pass1234!" })).StatusCode);
    }

    [Fact]
    public async Task Roles_routes_manage_roles_and_their_permission_links()
    {
        using var factory = new ExampleFactory();
        var admin = await factory.CreateClientForAsync();
        // Role ids are strings; ids[0] is Editor and ids[1] is Viewer.
        var ids = new List<string>();
        foreach (var name in new[] { "Editor", "Viewer" })
        {
            // Each role is created already linked to Content:View, which the permission listing
            // below expects to keep.
            var created = await admin.PostAsJsonAsync("/api/auth/roles", new { name, description = name, permissions = new[] { "Content:View" } });
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            ids.Add((await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!);
        }
        Assert.Contains("Viewer", await admin.GetStringAsync("/api/auth/roles"));
        Assert.Contains("Editor", await admin.GetStringAsync($"/api/auth/roles/{ids[0]}"));

        // The permission name goes into the path with its colon as is.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/api/auth/roles/{ids[0]}/permissions/Content:Edit", null)).StatusCode);
        // Both the new link and the one given at creation must be listed, so adding a permission
        // does not replace existing links.
        var permissions = await admin.GetStringAsync($"/api/auth/roles/{ids[0]}/permissions");
        Assert.Contains("Content:Edit", permissions);
        Assert.Contains("Content:View", permissions);
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/auth/roles/{ids[0]}/permissions/Content:Edit")).StatusCode);
        Assert.DoesNotContain("Content:Edit", await admin.GetStringAsync($"/api/auth/roles/{ids[0]}/permissions"));

        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"/api/auth/roles/{ids[0]}", new { description = "Edits" })).StatusCode);
        Assert.Contains("Edits", await admin.GetStringAsync($"/api/auth/roles/{ids[0]}"));
        // This route addresses the role by name rather than id, and the admin account is expected
        // among Admin's members.
        Assert.Contains("admin", await admin.GetStringAsync("/api/auth/roles/Admin/users"));

        // Viewer is deleted and Editor kept; a GET on the deleted id must then answer 404.
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/auth/roles/{ids[1]}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/auth/roles/{ids[1]}")).StatusCode);
    }

    [Fact]
    public async Task Permissions_routes_list_by_category_get_create_update_delete()
    {
        using var factory = new ExampleFactory();
        var admin = await factory.CreateClientForAsync();
        // Permission ids are integers, unlike user and role ids, so they are read with GetInt32.
        var ids = new List<int>();
        foreach (var name in new[] { "Reports:View", "Reports:Export" })
        {
            var created = await admin.PostAsJsonAsync("/api/auth/permissions", new { name, description = name, category = "Reports" });
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            ids.Add((await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32());
        }
        Assert.Contains("Reports:Export", await admin.GetStringAsync("/api/auth/permissions"));
        // Exactly two entries are expected, so the Reports category must hold only the two
        // permissions created here.
        var category = await admin.GetFromJsonAsync<JsonElement>("/api/auth/permissions/category/Reports");
        Assert.Equal(2, category.GetArrayLength());

        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"/api/auth/permissions/{ids[0]}", new { description = "See reports" })).StatusCode);
        Assert.Contains("See reports", await admin.GetStringAsync($"/api/auth/permissions/{ids[0]}"));

        // Any 2xx status is accepted for this delete, not only 200.
        Assert.True((await admin.DeleteAsync($"/api/auth/permissions/{ids[1]}")).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/auth/permissions/{ids[1]}")).StatusCode);
    }

    [Fact]
    public async Task Role_permissions_reach_the_token_me_and_the_role_routes()
    {
        using var factory = new ExampleFactory();
        var admin = await factory.CreateClientForAsync();
        // The response is not checked; max gets the Manager role at creation.
        await admin.PostAsJsonAsync("/api/auth/users", new { username = "max", email = "max@example.com", password = "Pass1234!", roles = new[] { "Manager" } });
        // uma is created through public registration and so gets the role registration assigns by
        // default.
        await admin.PostAsJsonAsync("/api/auth/register", new { username = "uma", email = "uma@example.com", password = "Pass1234!" });

        var manager = await factory.CreateClientForAsync("max", "Pass1234!");
        // Manager may list roles but not create them, so reading and changing roles need different
        // permissions.
        Assert.Equal(HttpStatusCode.OK, (await manager.GetAsync("/api/auth/roles")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await manager.PostAsJsonAsync("/api/auth/roles", new { name = "X" })).StatusCode);

        // A fresh client without a bearer header, so this login is anonymous.
        var login = await factory.LoginAsync(factory.CreateClient(), "uma", "Pass1234!");
        // The token is only decoded, not validated, to read its permission claims.
        var token = new JwtSecurityTokenHandler().ReadJwtToken(login.GetProperty("token").GetString());
        // Listed in sorted order so it can be compared with the Order() results below.
        var expected = new[] { "Content:View", "MyProfile:Edit", "MyProfile:View" };
        // The comparison is exact, so a registered user must get these three permissions and no
        // others.
        Assert.Equal(expected, token.Claims.Where(c => c.Type == "permission").Select(c => c.Value).Order());
        var user = await factory.CreateClientForAsync("uma", "Pass1234!");
        var me = await user.GetFromJsonAsync<JsonElement>("/api/auth/me");
        // /me returns permissions as objects with a name field, unlike the flat claim values in
        // the token.
        Assert.Equal(expected, me.GetProperty("permissions").EnumerateArray().Select(p => p.GetProperty("name").GetString()).Order());
    }

    [Fact]
    public async Task Permission_policy_passes_for_direct_and_role_holders_and_fails_for_others()
    {
        using var factory = new ExampleFactory();
        var admin = await factory.CreateClientForAsync();
        var ids = new Dictionary<string, string>();
        // The second item of each tuple is a single role name, wrapped into a one-element roles
        // array below.
        foreach (var (name, roles) in new[] { ("direct", "User"), ("viarole", "Manager"), ("nobody", "User") })
        {
            var created = await admin.PostAsJsonAsync("/api/auth/users", new { username = name, email = $"{name}@example.com", password = "Pass1234!", roles = new[] { roles } });
            ids[name] = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        }
        using var scope = factory.Services.CreateScope();
        // direct holds only User, so Content:Create comes from this grant alone, while viarole
        // relies on the Manager role.
        Assert.True(await scope.ServiceProvider.GetRequiredService<IUserService>().AddPermissionByNameAsync(ids["direct"], "Content:Create"));
        var authorization = scope.ServiceProvider.GetRequiredService<IAuthorizationService>();

        async Task<bool> Allowed(string user, string permission)
        {
            // The principal carries only the user id claim, so the requirement can pass only if
            // permissions are looked up by that id.
            var principal = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, ids[user])], "Test"));
            // The requirement is passed directly rather than through a named policy, with a null
            // resource.
            return (await authorization.AuthorizeAsync(principal, null, [new PermissionRequirement { Permission = permission }])).Succeeded;
        }

        Assert.True(await Allowed("direct", "Content:Create"));
        Assert.True(await Allowed("viarole", "Content:Create"));
        // nobody has the same User role as direct but no grant, so the refusal shows the User role
        // alone lacks Content:Create.
        Assert.False(await Allowed("nobody", "Content:Create"));
    }
}

public class EndpointOptionsTests
{
    [Fact]
    public async Task Route_prefix_and_group_switches_decide_what_is_mapped()
    {
        using var factory = new ExampleFactory(new() { ["Endpoints:RoutePrefix"] = "/auth", ["Endpoints:EnableRoleEndpoints"] = "false" });
        var client = factory.CreateClient();
        // The login is posted by hand because LoginAsync always uses the /api/auth prefix.
        var login = await client.PostAsJsonAsync("/auth/login", new { username = "admin", password = "Admin123!" });
        client.DefaultRequestHeaders.Authorization = new("Bearer", (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString());

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/auth/users")).StatusCode);
        // With EnableRoleEndpoints set to false, the role routes are not mapped at all and answer
        // 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/auth/roles")).StatusCode);
        // Once a custom prefix is set, the default prefix answers 404, so routes are not mapped
        // under both.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/auth/users")).StatusCode);
    }
}

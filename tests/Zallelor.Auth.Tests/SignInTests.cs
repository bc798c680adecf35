/*
 * Exercises registration, login, /me, logout, lockout and refresh tokens under several
 * combinations of the JWT, cookie and API-key switches. Where JWT is on, the token from the login
 * body is sent as a bearer header; otherwise the client relies on the cookie from the login. Other
 * tests check that unknown role names do not fail registration or user creation, and that
 * refresh-token settings reach the login response.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Zallelor.Auth.Core.Features.Auth.Interfaces;

namespace Zallelor.Auth.Tests;

public class SignInTests
{
    [Theory]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    [InlineData(true, true, false)]
    [InlineData(true, false, true)]
    public async Task Register_login_me_and_logout_work_under_each_provider_setting(bool jwt, bool cookie, bool apiKey)
    {
        // Each row sets the three switches; the other tests in this class leave JWT at the host's
        // configured value.
        using var factory = new ExampleFactory(new()
        {
            ["Authentication:EnableJWT"] = jwt.ToString(),
            ["Authentication:EnableCookie"] = cookie.ToString(),
            ["Authentication:EnableApiKey"] = apiKey.ToString(),
        });
        var client = factory.CreateClient();

        var register = await client.PostAsJsonAsync("/api/auth/register", new { username = "bob", email = "bob@example.com", password = "Bob12345!" });
        Assert.Equal(HttpStatusCode.Created, register.StatusCode);
        var wrong = await client.PostAsJsonAsync("/api/auth/login", new { username = "bob", password = "wrong" });
        // A wrong password gives 401.
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

        // In the cookie-only row this login sets the cookie that the client then sends with /me.
        var login = await factory.LoginAsync(client, "bob", "Bob12345!");
        if (jwt)
        {
            client.DefaultRequestHeaders.Authorization = new("Bearer", login.GetProperty("token").GetString());
        }
        var me = await client.GetFromJsonAsync<JsonElement>("/api/auth/me");
        Assert.Equal("bob", me.GetProperty("username").GetString());
        Assert.Contains("User", me.GetProperty("roles").EnumerateArray().Select(r => r.GetString()));

        // Logout comes before the lockout loop, so the loop runs without a bearer token in
        // cookie-only rows.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/auth/logout", null)).StatusCode);

        // Five wrong passwords lock the account: the right one is then refused too.
        for (var i = 0; i < 5; i++)
        {
            await client.PostAsJsonAsync("/api/auth/login", new { username = "bob", password = "wrong" });
        }
        // The correct password still gives 401 because the account is locked.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/login", new { username = "bob", password = "Bob12345!" })).StatusCode);
        // Only the cookie-only row checks that the session ended; in JWT rows the bearer header
        // would still authenticate.
        if (cookie && !jwt)
        {
            // Logout ends the cookie session.
            client.DefaultRequestHeaders.Authorization = null;
            Assert.NotEqual(HttpStatusCode.OK, (await client.GetAsync("/api/auth/me")).StatusCode);
            // The cookie service refuses the locked account as well.
            using var scope = factory.Services.CreateScope();
            // Checked through IAuthService outside HTTP, so the lock holds in the service and not
            // only in the route.
            Assert.False((await scope.ServiceProvider.GetRequiredService<IAuthService>().AuthenticateAsync("bob", "Bob12345!")).Succeeded);
        }
    }

    [Fact]
    public async Task Register_and_create_user_answer_201_when_a_role_does_not_exist()
    {
        // example/seed.yaml has no "User" role, the default role of register.
        using var factory = new ExampleFactory(new() { ["Seed:Source"] = "Yaml" });
        var client = factory.CreateClient();
        // Registration answers 201 and the following login works even though the default role is
        // missing.
        var register = await client.PostAsJsonAsync("/api/auth/register", new { username = "bob", email = "bob@example.com", password = "Bob12345!" });
        Assert.Equal(HttpStatusCode.Created, register.StatusCode);
        await factory.LoginAsync(client, "bob", "Bob12345!");

        var admin = await factory.CreateClientForAsync();
        // Nope does not exist while Editor does; creation still succeeds and the known role is
        // assigned.
        var created = await admin.PostAsJsonAsync("/api/auth/users", new { username = "ann", email = "ann@example.com", password = "Pass1234!", roles = new[] { "Nope", "Editor" } });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        Assert.Contains("Editor", await admin.GetStringAsync($"/api/auth/users/{id}/roles"));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task Refresh_token_gives_a_new_pair_and_a_used_one_is_refused(bool cookie, bool apiKey)
    {
        using var factory = new ExampleFactory(new()
        {
            ["Authentication:EnableCookie"] = cookie.ToString(),
            ["Authentication:EnableApiKey"] = apiKey.ToString(),
        });
        var client = factory.CreateClient();
        // With default arguments LoginAsync logs in as admin.
        var first = (await factory.LoginAsync(client)).GetProperty("refreshToken").GetString();

        var second = await RefreshAsync(client, first);
        Assert.Equal(HttpStatusCode.OK, second.StatusCode);
        var secondToken = (await second.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("refreshToken").GetString();
        // Each refresh issues a new refresh token rather than returning the one presented.
        Assert.NotEqual(first, secondToken);
        Assert.Equal(HttpStatusCode.OK, (await RefreshAsync(client, secondToken)).StatusCode);
        // The first token was consumed by the first refresh, so presenting it again is refused
        // with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await RefreshAsync(client, first)).StatusCode);
    }

    [Fact]
    public async Task Refresh_token_settings_reach_the_jwt_service()
    {
        using var factory = new ExampleFactory(new() { ["Jwt:EnableRefreshTokens"] = "false" });
        var login = await factory.LoginAsync(factory.CreateClient());
        // With refresh tokens off, the property is still present in the login body but holds null.
        Assert.Equal(JsonValueKind.Null, login.GetProperty("refreshToken").ValueKind);
    }

    /// <summary>
    /// A null token is sent as JSON null under the refreshToken name.
    /// </summary>
    private static Task<HttpResponseMessage> RefreshAsync(HttpClient client, string? refreshToken) =>
        client.PostAsJsonAsync("/api/auth/refresh-token", new { refreshToken });
}

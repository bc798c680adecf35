/*
 * Checks that the example host starts with OpenID Connect enabled, with and without JWT, and that
 * the handler options carry the configured authority, client id, scope and sign-in scheme. A
 * second test starts a provider host on a test server, points the handler's backchannel at it and
 * follows the redirects by hand. It expects the first sign-in to create a local user, the second
 * to find the same user, and a sign-in after deactivation not to reach /me.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Stubs;

namespace Zallelor.Auth.Tests;

/// <summary>
/// The OpenID provider is the stand-in of stubs/OpenIdProvider, run in-process.
/// </summary>
public class OpenIdTests
{
    /// <summary>
    /// Only fed in as a setting and compared with the resolved options.
    /// </summary>
    private const string Authority = "https://login.example.test";
    private const string ClientId = "zallelor-example";

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Example_starts_with_openid_and_its_handler_carries_the_settings(bool jwt)
    {
        using var factory = Factory(jwt);
        var response = await factory.CreateClient().GetAsync("/api/auth/users");
        // Only a 500 is ruled out, since an anonymous request may be challenged or refused; what
        // is checked is that the host starts and handles requests.
        Assert.NotEqual(HttpStatusCode.InternalServerError, response.StatusCode);

        var options = factory.Services.GetRequiredService<IOptionsMonitor<OpenIdConnectOptions>>().Get(OpenIdConnectDefaults.AuthenticationScheme);
        Assert.Equal(Authority, options.Authority);
        Assert.Equal(ClientId, options.ClientId);
        Assert.Contains("offline_access", options.Scope);
        // Sign-in lands in the Identity application cookie, which is why the flow below reads /me
        // with cookies rather than a token.
        Assert.Equal(IdentityConstants.ApplicationScheme, options.SignInScheme);
    }

    [Fact]
    public async Task OpenId_sign_in_provisions_then_finds_the_local_user_and_refuses_a_disabled_one()
    {
        // These arguments fix the provider's signed-in user, so every sign-in below returns the
        // same subject.
        await using var provider = OpenIdProvider.Create(
            [$"--ClientId={ClientId}", "--ClientSecret=secret", "--User:Sub=provider-user-42", "--User:Email=lee@example.com", "--User:Name=Lee Park", "--User:GivenName=Lee"],
            b => b.WebHost.UseTestServer());
        // Started before the example host so it can answer the handler's calls during the
        // challenge and callback.
        await provider.StartAsync();
        using var factory = new ExampleFactory(new()
        {
            ["Authentication:EnableJWT"] = "false",
            ["Authentication:EnableOpenID"] = "true",
            ["OpenID:Authority"] = "http://provider.test",
            ["OpenID:ClientId"] = ClientId,
            ["OpenID:ClientSecret"] = "secret",
        });
        // WithWebHostBuilder gives a derived factory carrying these service overrides on top of
        // the settings above.
        var host = factory.WithWebHostBuilder(b => b.ConfigureTestServices(services =>
        {
            // The handler's server-to-server calls go to the provider's in-memory test server
            // instead of the network.
            services.Configure<OpenIdConnectOptions>(OpenIdConnectDefaults.AuthenticationScheme, o => o.BackchannelHttpHandler = provider.GetTestServer().CreateHandler());
            // The cookie's security stamp is checked on every request.
            services.Configure<SecurityStampValidatorOptions>(o => o.ValidationInterval = TimeSpan.Zero);
        }));

        var first = await SignInAsync(host, provider);
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        var me = await first.Content.ReadFromJsonAsync<JsonElement>();
        // The local username is expected to be the provider's email value.
        Assert.Equal("lee@example.com", me.GetProperty("username").GetString());
        // A provisioned user is expected to get exactly the User role.
        Assert.Equal(["User"], me.GetProperty("roles").EnumerateArray().Select(r => r.GetString()));
        Assert.Contains("Content:View", me.GetProperty("permissions").ToString());
        var second = await (await SignInAsync(host, provider)).Content.ReadFromJsonAsync<JsonElement>();
        // The same id on the second sign-in shows the external login is matched rather than a
        // second user being created.
        Assert.Equal(me.GetProperty("id").GetString(), second.GetProperty("id").GetString());

        using (var scope = host.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<ZallelorUser>>();
            // The external login is stored under the provider name OpenID, keyed by the subject.
            var user = await users.FindByLoginAsync("OpenID", "provider-user-42");
            Assert.Equal(me.GetProperty("id").GetString(), user!.Id);
            user.IsActive = false;
            await users.UpdateAsync(user);
        }
        // Any status other than 200 is accepted, so either a refused callback or a refused /me
        // counts.
        Assert.NotEqual(HttpStatusCode.OK, (await SignInAsync(host, provider)).StatusCode);
    }

    /// <summary>
    /// The browser's part: challenge, the provider's authorize, the callback, then /me with the cookie.
    /// </summary>
    private static async Task<HttpResponseMessage> SignInAsync(WebApplicationFactory<Program> host, WebApplication provider)
    {
        // Redirects are off so each Location can be followed on the right host; the https base
        // address lets cookies marked Secure be sent back.
        var client = host.CreateClient(new() { BaseAddress = new Uri("https://localhost"), AllowAutoRedirect = false });
        // The challenge's Location points at the provider's authorize endpoint, and the provider's
        // reply points back at the example host's callback.
        var authorize = await provider.GetTestClient().GetAsync((await client.GetAsync("/openid-login")).Headers.Location);
        // The callback's status is not checked; its cookie stays in the client for the /me call.
        await client.GetAsync(authorize.Headers.Location);
        return await client.GetAsync("/api/auth/me");
    }

    private static ExampleFactory Factory(bool jwt) => new(new()
    {
        ["Authentication:EnableJWT"] = jwt.ToString(),
        ["Authentication:EnableOpenID"] = "true",
        ["OpenID:Authority"] = Authority,
        ["OpenID:ClientId"] = ClientId,
        ["OpenID:ClientSecret"] = "secret",
        ["OpenID:Scopes:0"] = "offline_access",
    });
}

using System.Net;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Features.Auth;
using Zallelor.Auth.Data.Context;

namespace Zallelor.Auth.Tests;

/// <summary>
/// No OpenID provider runs here: the ID token is made by the test and read through the token
/// handler and validation settings of the OpenID options the library registers.
/// </summary>
public class OpenIdTests
{
    private const string Authority = "https://login.example.test";
    private const string ClientId = "zallelor-example";

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Example_starts_with_openid_and_its_handler_carries_the_settings(bool jwt)
    {
        using var factory = Factory(jwt);
        var response = await factory.CreateClient().GetAsync("/api/auth/users");
        Assert.NotEqual(HttpStatusCode.InternalServerError, response.StatusCode);

        var options = factory.Services.GetRequiredService<IOptionsMonitor<OpenIdConnectOptions>>().Get(OpenIdConnectDefaults.AuthenticationScheme);
        Assert.Equal(Authority, options.Authority);
        Assert.Equal(ClientId, options.ClientId);
        Assert.Contains("offline_access", options.Scope);
        Assert.Equal(IdentityConstants.ApplicationScheme, options.SignInScheme);
    }

    [Fact]
    public async Task OpenId_service_provisions_then_finds_the_user_and_refuses_a_disabled_one()
    {
        using var factory = Factory(jwt: true);
        var principal = await HandlerPrincipalAsync(factory, "provider-user-42");

        var first = await AuthenticateAsync(factory, principal);
        Assert.True(first.Succeeded, first.ErrorMessage);
        Assert.Equal("lee@example.com", first.User!.Email);
        var second = await AuthenticateAsync(factory, principal);
        Assert.Equal(first.User.Id, second.User!.Id);

        using (var scope = factory.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<ZallelorUser>>();
            var user = await users.FindByLoginAsync("OpenID", "provider-user-42");
            Assert.Equal(first.User.Id, user!.Id);
            user.IsActive = false;
            await users.UpdateAsync(user);
        }
        Assert.False((await AuthenticateAsync(factory, principal)).Succeeded);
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

    private static async Task<ClaimsPrincipal> HandlerPrincipalAsync(ExampleFactory factory, string sub)
    {
        var options = factory.Services.GetRequiredService<IOptionsMonitor<OpenIdConnectOptions>>().Get(OpenIdConnectDefaults.AuthenticationScheme);
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes("test-provider-signing-key-0123456789abcdef"));
        var idToken = new Microsoft.IdentityModel.JsonWebTokens.JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = Authority,
            Audience = ClientId,
            Claims = new Dictionary<string, object> { ["sub"] = sub, ["email"] = "lee@example.com", ["name"] = "Lee Park", ["given_name"] = "Lee" },
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256),
        });
        var parameters = options.TokenValidationParameters.Clone();
        parameters.ValidIssuer = Authority;
        parameters.ValidAudience = ClientId;
        parameters.IssuerSigningKey = key;
        var result = await options.TokenHandler.ValidateTokenAsync(idToken, parameters);
        Assert.True(result.IsValid, result.Exception?.Message);
        return new ClaimsPrincipal(result.ClaimsIdentity);
    }

    private static async Task<AuthResult> AuthenticateAsync(ExampleFactory factory, ClaimsPrincipal principal)
    {
        using var scope = factory.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { User = principal, RequestServices = scope.ServiceProvider };
        var service = scope.ServiceProvider.GetRequiredService<OpenIdAuthService<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>>();
        return await service.AuthenticateAsync(string.Empty, string.Empty);
    }
}

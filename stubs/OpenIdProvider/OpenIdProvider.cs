// A stand-in for an OpenID Connect provider, written for this project so the example's OpenID sign-in
// can run on this machine. It is not a sign-in service: it asks for no password and signs in the one
// user of its settings (User:Sub, User:Email, User:Name, User:GivenName). It serves
// discovery, JWKS, authorize (redirects back with code and state), token (an RS256 ID token with sub,
// email, name, given_name and the nonce) and userinfo, for the client of its settings (ClientId,
// ClientSecret).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Zallelor.Auth.Stubs;

public static class OpenIdProvider
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        configure?.Invoke(builder);
        var app = builder.Build();
        var settings = app.Configuration;
        var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
        var codes = new ConcurrentDictionary<string, (Dictionary<string, object> User, string? Nonce)>();
        var accessTokens = new ConcurrentDictionary<string, Dictionary<string, object>>();
        string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}";

        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = Issuer(request),
            ["authorization_endpoint"] = $"{Issuer(request)}/authorize",
            ["token_endpoint"] = $"{Issuer(request)}/token",
            ["userinfo_endpoint"] = $"{Issuer(request)}/userinfo",
            ["jwks_uri"] = $"{Issuer(request)}/jwks",
            ["response_types_supported"] = new[] { "code" },
            ["subject_types_supported"] = new[] { "public" },
            ["id_token_signing_alg_values_supported"] = new[] { SecurityAlgorithms.RsaSha256 },
        }));

        app.MapGet("/jwks", () =>
        {
            var publicKey = key.Rsa.ExportParameters(false);
            return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = SecurityAlgorithms.RsaSha256, kid = key.KeyId, n = Base64UrlEncoder.Encode(publicKey.Modulus), e = Base64UrlEncoder.Encode(publicKey.Exponent) } } });
        });

        // redirect_uri is used exactly as sent and never compared with any stored address, unlike
        // an OpenID Connect provider, which redirects only to addresses registered for the client.
        app.MapGet("/authorize", (string client_id, string redirect_uri, string? state, string? nonce) =>
        {
            if (client_id != settings["ClientId"])
            {
                return Results.BadRequest(new { error = "unauthorized_client" });
            }
            var user = new Dictionary<string, object>
            {
                ["sub"] = settings["User:Sub"]!,
                ["email"] = settings["User:Email"]!,
                ["name"] = settings["User:Name"]!,
                ["given_name"] = settings["User:GivenName"]!,
            };
            var code = Guid.NewGuid().ToString("N");
            codes[code] = (user, nonce);
            return Results.Redirect(QueryHelpers.AddQueryString(redirect_uri, new Dictionary<string, string?> { ["code"] = code, ["state"] = state }));
        });

        app.MapPost("/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != settings["ClientId"] || form["client_secret"] != settings["ClientSecret"])
            {
                return Results.BadRequest(new { error = "invalid_client" });
            }
            if (form["grant_type"] != "authorization_code" || !codes.TryRemove(form["code"].ToString(), out var grant))
            {
                return Results.BadRequest(new { error = "invalid_grant" });
            }
            var claims = new Dictionary<string, object>(grant.User);
            if (grant.Nonce is not null)
            {
                claims["nonce"] = grant.Nonce;
            }
            var idToken = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = Issuer(request),
                Audience = settings["ClientId"],
                Claims = claims,
                SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256),
            });
            // This access token stays valid for the life of the process, and /userinfo accepts it
            // from then on even though expires_in says 3600 seconds; a real provider rejects it
            // once that lifetime ends.
            var accessToken = Guid.NewGuid().ToString("N");
            accessTokens[accessToken] = grant.User;
            return Results.Json(new { access_token = accessToken, token_type = "Bearer", expires_in = 3600, id_token = idToken });
        });

        app.MapGet("/userinfo", (HttpRequest request) =>
            accessTokens.TryGetValue(request.Headers.Authorization.ToString().Replace("Bearer ", ""), out var user)
                ? Results.Json(user)
                : Results.Unauthorized());

        return app;
    }
}

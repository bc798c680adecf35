namespace Zallelor.Auth.Core.Features.Auth;

/// <summary>
/// Configuration options for authentication and authorization in the application.
/// </summary>
public class AuthOptions
{
    /// <summary>
    /// Gets or sets a value indicating whether to enable JWT (JSON Web Token) authentication.
    /// </summary>
    public bool EnableJWT { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to enable cookie-based authentication.
    /// </summary>
    public bool EnableCookie { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to enable OpenID Connect authentication.
    /// </summary>
    public bool EnableOpenID { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to enable API key authentication.
    /// </summary>
    public bool EnableApiKey { get; set; } = false;

    /// <summary>
    /// JWT-specific authentication options.
    /// </summary>
    public JwtOptions JwtOptions { get; set; } = null!;

    /// <summary>
    /// Cookie authentication options.
    /// </summary>
    public CookieAuthOptions CookieOptions { get; set; } = null!;

    /// <summary>
    /// OpenID Connect authentication options.
    /// </summary>
    public OpenIDOptions OpenIDOptions { get; set; } = null!;
    
    /// <summary>
    /// API key authentication options.
    /// </summary>
    public ApiKeyOptions ApiKeyOptions { get; set; } = null!;
    
    /// <summary>
    /// Identity system configuration options.
    /// </summary>
    public ZallelorIdentityOptions IdentityOptions { get; set; } = null!;
    
    /// <summary>
    /// Gets or sets a value indicating whether to enable impersonation functionality.
    /// </summary>
    public bool EnableImpersonation { get; set; } = false;

    /// <summary>
    /// Gets or sets a value indicating whether to enable the built-in Identity system.
    /// </summary>
    public bool EnableIdentitySystem { get; set; } = true;
}

/// <summary>
/// Configuration options for JWT (JSON Web Token) authentication.
/// </summary>
public class JwtOptions
{
    /// <summary>
    /// Gets or sets the secret key used to sign JWT tokens.
    /// </summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the issuer of the JWT tokens.
    /// This identifies the token authority.
    /// </summary>
    public string Issuer { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the audience for which the JWT tokens are intended.
    /// This identifies the intended recipient of the token.
    /// </summary>
    public string Audience { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the expiration time for JWT tokens in minutes.
    /// Default is 30 minutes.
    /// </summary>
    public int ExpirationMinutes { get; set; } = 30;
    
    /// <summary>
    /// Gets or sets the expiration time for refresh tokens in days.
    /// Default is 7 days.
    /// </summary>
    public int RefreshTokenExpirationDays { get; set; } = 7;
    
    /// <summary>
    /// Gets or sets a value indicating whether to enable refresh tokens.
    /// </summary>
    public bool EnableRefreshTokens { get; set; } = true;
}

/// <summary>
/// Configuration options for cookie-based authentication.
/// </summary>
public class CookieAuthOptions
{
    /// <summary>
    /// Gets or sets the login path.
    /// This is the URI where the login page is located.
    /// </summary>
    public string LoginPath { get; set; } = "/login";

    /// <summary>
    /// Gets or sets the logout path.
    /// This is the URI where the logout action is performed.
    /// </summary>
    public string LogoutPath { get; set; } = "/logout";

    /// <summary>
    /// Gets or sets the access denied path.
    /// This is the URI where the access denied page is located.
    /// </summary>
    public string AccessDeniedPath { get; set; } = "/access-denied";

    /// <summary>
    /// Gets or sets a value indicating whether to use sliding expiration for authentication cookies.
    /// </summary>
    public bool SlidingExpiration { get; set; } = true;

    /// <summary>
    /// Gets or sets the expiration time for authentication cookies in minutes.
    /// Default is 30 minutes.
    /// </summary>
    public int ExpirationMinutes { get; set; } = 30;
}

/// <summary>
/// Configuration options for OpenID Connect authentication.
/// </summary>
public class OpenIDOptions
{
    /// <summary>
    /// Gets or sets the authorization server URL.
    /// This is the URL of the OpenID Connect provider.
    /// </summary>
    public string Authority { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the client ID assigned by the authorization server.
    /// </summary>
    public string ClientId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the client secret assigned by the authorization server.
    /// This should be kept secure and not exposed in client-side code.
    /// </summary>
    public string ClientSecret { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the response type for the OpenID Connect flow.
    /// Default is "code" for the authorization code flow.
    /// </summary>
    public string ResponseType { get; set; } = "code";

    /// <summary>
    /// Gets or sets a value indicating whether to retrieve claims from the UserInfo endpoint.
    /// </summary>
    public bool GetClaimsFromUserInfoEndpoint { get; set; } = true;

    /// <summary>
    /// Gets or sets the scopes to request during authentication.
    /// Default scopes are "openid", "profile", and "email".
    /// </summary>
    public List<string> Scopes { get; set; } = new() { "openid", "profile", "email" };
}

/// <summary>
/// Configuration options for API key authentication.
/// </summary>
public class ApiKeyOptions
{
    /// <summary>
    /// Gets or sets the name of the header used for API key authentication.
    /// Default is "X-Api-Key".
    /// </summary>
    public string HeaderName { get; set; } = "X-Api-Key";
}

/*
 * Configuration objects that switch authentication schemes on or off and hold nullable settings
 * for each scheme, plus the header name used for API keys.
 */
namespace Zallelor.Auth.Core.Options;

public class AuthOptions
{
    public bool EnableJWT { get; set; }
    public bool EnableCookie { get; set; }
    public bool EnableOpenID { get; set; }
    public bool EnableApiKey { get; set; }

    /// <summary>
    /// The four scheme flags above have no initializer, so they start false; impersonation is off
    /// too, while EnableIdentitySystem starts true.
    /// </summary>
    public bool EnableImpersonation { get; set; } = false;

    public bool EnableIdentitySystem { get; set; } = true;
    public JwtOptions? JwtOptions { get; set; }
    public CookieAuthOptions? CookieOptions { get; set; }
    public OpenIDOptions? OpenIDOptions { get; set; }
    public ApiKeyOptions? ApiKeyOptions { get; set; }
    public ZallelorIdentityOptions? IdentityOptions { get; set; }
}

public class ApiKeyOptions
{
    public string HeaderName { get; set; } = "X-Api-Key";
}

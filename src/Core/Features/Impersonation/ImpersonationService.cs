/*
 * Keeps impersonation state in a data-protected cookie holding a JSON ImpersonationInfo with the
 * original and impersonated user ids and a start time. ImpersonateUserAsync takes the caller's id
 * from the NameIdentifier claim, writes the cookie and gets a token for the target from
 * IAuthService; EndImpersonationAsync reads the cookie back, checks the caller is one of the two
 * recorded users, issues a token for the original user and deletes the cookie. The query methods
 * re-read the cookie on every call and turn read failures into null.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Features.Auth.Interfaces;
using Zallelor.Auth.Core.Features.Users;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Zallelor.Auth.Core.Features.Impersonation;

public class ImpersonationService<TContext, TUser, TRole, TPermission, TApiKey> : IImpersonationService
    where TContext : DbContext
    where TUser : IdentityUser, new()
    where TRole : IdentityRole, new()
    where TPermission : class, new()
    where TApiKey : class, new()
{
    private readonly SignInManager<TUser> _signInManager;
    private readonly UserManager<TUser> _userManager;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IAuthService _authService;
    private readonly IUserService _userService;
    /// <summary>
    /// Also the data-protection purpose in GetProtector, so changing it makes existing cookies
    /// unreadable.
    /// </summary>
    private const string ImpersonationCookieName = "ZallelorAuth.Impersonation.OriginalUser";

    public ImpersonationService(
        SignInManager<TUser> signInManager,
        UserManager<TUser> userManager,
        IHttpContextAccessor httpContextAccessor,
        IAuthService authService,
        IUserService userService)
    {
        _signInManager = signInManager;
        _userManager = userManager;
        _httpContextAccessor = httpContextAccessor;
        _authService = authService;
        _userService = userService;
    }


    /// <summary>
    /// Fails with (false, null) and writes no cookie when there is no HttpContext, the caller has
    /// no NameIdentifier claim, or either user is missing; on success the cookie is appended before
    /// the token is generated.
    /// </summary>
    public virtual async Task<(bool Success, string? Token)> ImpersonateUserAsync(string targetUserId)
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext == null) return (false, null);

        // This claim value is stored as OriginalUserId and later matched against the caller in
        // EndImpersonationAsync.
        var adminId = httpContext.User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (string.IsNullOrEmpty(adminId)) return (false, null);

        // Get typed entities
        var adminUser = await _userManager.FindByIdAsync(adminId);
        if (adminUser == null) return (false, null);

        var targetUser = await _userManager.FindByIdAsync(targetUserId);
        if (targetUser == null) return (false, null);

        // Store admin ID in cookie
        var impersonationInfo = new ImpersonationInfo(adminId, targetUserId, DateTimeOffset.UtcNow);

        // The JSON is encrypted by the protector, so the client cannot read or alter the ids; the
        // 8-hour MaxAge limits how long the browser sends it, after which IsImpersonating reports
        // false.
        httpContext.Response.Cookies.Append(
            ImpersonationCookieName,
            GetProtector(httpContext).Protect(JsonSerializer.Serialize(impersonationInfo)),
            new CookieOptions
            {
                HttpOnly = true,
                Secure = true,
                SameSite = SameSiteMode.Strict,
                IsEssential = true,
                Path = "/",
                MaxAge = TimeSpan.FromHours(8) // Impersonation session timeout
            }
        );

        // Get or create ZallelorUser
        var zallelorUser = targetUser is ZallelorUser existingZallelorUser
            ? existingZallelorUser
            : new ZallelorUser
            {
                Id = targetUser.Id,
                UserName = targetUser.UserName,
                Email = targetUser.Email,
            };

        // Copy any common properties
        if (targetUser is not ZallelorUser)
        {
            // Only a TUser that is not already a ZallelorUser needs this; it copies every matching
            // property, including the Id, UserName and Email set just above.
            CopyCommonProperties(targetUser, zallelorUser);
        }

        // Generate token
        var token = await _authService.GenerateTokenAsync(zallelorUser);

        return (true, token);
    }

    public virtual async Task<(bool Success, string? Token)> EndImpersonationAsync()
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext == null) return (false, null);

        // Get admin ID from cookie
        if (!httpContext.Request.Cookies.TryGetValue(ImpersonationCookieName, out var impersonationCookie) ||
            string.IsNullOrEmpty(impersonationCookie))
        {
            return (false, null);
        }

        ImpersonationInfo? impersonationInfo;
        try
        {
            // Unprotect throws for a tampered value or one made under another key, and
            // deserialization throws on malformed JSON; both clear the cookie.
            impersonationInfo = ReadImpersonationInfo(httpContext, impersonationCookie);
        }
        catch
        {
            // Invalid cookie format
            httpContext.Response.Cookies.Delete(ImpersonationCookieName);
            return (false, null);
        }

        // A payload of JSON null deserializes to null without throwing, so it is checked apart
        // from the exception path.
        if (impersonationInfo == null || string.IsNullOrEmpty(impersonationInfo.OriginalUserId))
        {
            httpContext.Response.Cookies.Delete(ImpersonationCookieName);
            return (false, null);
        }

        // Only the impersonated user's session, or the administrator's own, ends it and gets the
        // administrator's token.
        var callerId = httpContext.User.FindFirstValue(ClaimTypes.NameIdentifier);
        // Unlike the other failures, a rejected caller leaves the cookie in place, so the rightful
        // session can still end it.
        if (callerId != impersonationInfo.ImpersonatedUserId && callerId != impersonationInfo.OriginalUserId)
        {
            return (false, null);
        }

        // Get the admin user
        var adminUser = await _userManager.FindByIdAsync(impersonationInfo.OriginalUserId);
        // The administrator may have been deleted since impersonation began; the stale cookie is
        // cleared.
        if (adminUser == null)
        {
            httpContext.Response.Cookies.Delete(ImpersonationCookieName);
            return (false, null);
        }

        // Get or create ZallelorUser
        var zallelorUser = adminUser is ZallelorUser existingZallelorUser
            ? existingZallelorUser
            : new ZallelorUser
            {
                Id = adminUser.Id,
                UserName = adminUser.UserName,
                Email = adminUser.Email,
            };

        // Copy any common properties
        if (adminUser is not ZallelorUser)
        {
            CopyCommonProperties(adminUser, zallelorUser);
        }

        // Generate token for admin
        var token = await _authService.GenerateTokenAsync(zallelorUser);

        httpContext.Response.Cookies.Delete(ImpersonationCookieName);

        return (true, token);
    }

    public virtual bool IsImpersonating()
    {
        var httpContext = _httpContextAccessor.HttpContext;
        // Presence of the cookie is enough; its contents are not unprotected, so an unreadable
        // cookie still counts as impersonating until EndImpersonationAsync deletes it or it
        // expires.
        return httpContext?.Request.Cookies.ContainsKey(ImpersonationCookieName) ?? false;
    }

    public virtual async Task<ZallelorUser?> GetImpersonatedUserAsync()
    {
        var user = await GetTypedImpersonatedUserAsync();
        // A user whose type does not derive from ZallelorUser comes back as null.
        return user as ZallelorUser;
    }

    public virtual async Task<ZallelorUser?> GetOriginalUserAsync()
    {
        var user = await GetTypedOriginalUserAsync();
        return user as ZallelorUser;
    }

    // Helper methods to get typed user instances
    protected virtual async Task<TUser?> GetTypedImpersonatedUserAsync()
    {
        // Each call reads and unprotects the cookie afresh; callers that need both users, such as
        // the middleware and the status route, do this twice per request.
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext == null) return null;

        if (!httpContext.Request.Cookies.TryGetValue(ImpersonationCookieName, out var impersonationCookie) ||
            string.IsNullOrEmpty(impersonationCookie))
        {
            return null;
        }

        try
        {
            var impersonationInfo = ReadImpersonationInfo(httpContext, impersonationCookie);
            if (impersonationInfo == null) return null;
            
            return await _userManager.FindByIdAsync(impersonationInfo.ImpersonatedUserId);
        }
        catch
        {
            // Any failure, from unprotecting, deserializing or the user lookup, is reported as
            // null rather than thrown.
            return null;
        }
    }

    protected virtual async Task<TUser?> GetTypedOriginalUserAsync()
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext == null) return null;

        if (!httpContext.Request.Cookies.TryGetValue(ImpersonationCookieName, out var impersonationCookie) ||
            string.IsNullOrEmpty(impersonationCookie))
        {
            return null;
        }

        try
        {
            var impersonationInfo = ReadImpersonationInfo(httpContext, impersonationCookie);
            if (impersonationInfo == null) return null;
            
            return await _userManager.FindByIdAsync(impersonationInfo.OriginalUserId);
        }
        catch
        {
            return null;
        }
    }

    private static IDataProtector GetProtector(HttpContext httpContext)
    {
        // The provider comes from the request's service container; Protect and Unprotect must use
        // the same purpose, and here both use the cookie name.
        return httpContext.RequestServices.GetDataProtectionProvider().CreateProtector(ImpersonationCookieName);
    }

    private static ImpersonationInfo? ReadImpersonationInfo(HttpContext httpContext, string cookieValue)
    {
        var json = GetProtector(httpContext).Unprotect(cookieValue);
        return JsonSerializer.Deserialize<ImpersonationInfo>(json);
    }

    // Helper method to copy common properties between user types
    protected virtual void CopyCommonProperties(TUser source, ZallelorUser destination)
    {
        // Uses the runtime type of source, so properties declared on a derived user type are
        // included.
        var sourceProps = source.GetType().GetProperties();
        var destProps = typeof(ZallelorUser).GetProperties();

        // Copy all common properties that exist in both objects
        foreach (var sourceProp in sourceProps)
        {
            // A property is copied only when ZallelorUser has a writable one with the same name
            // and exactly the same type, so for example an int is not copied into an int?
            // property.
            var destProp = destProps.FirstOrDefault(p => 
                p.Name == sourceProp.Name && 
                p.PropertyType == sourceProp.PropertyType &&
                p.CanWrite);
                
            if (destProp != null)
            {
                var value = sourceProp.GetValue(source);
                // Values are assigned as they are, so reference-type values such as collections
                // end up shared between the two objects.
                destProp.SetValue(destination, value);
            }
        }
    }
}

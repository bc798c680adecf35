/*
 * Lets a signed-in user act as another user and later switch back, keeping both user ids in a
 * data-protected cookie between requests. ImpersonateUserAsync checks that the caller and the
 * target exist, writes the cookie and returns a token for the target. EndImpersonationAsync reads
 * the cookie back, checks that the caller is one of the two recorded users, returns a token for
 * the original user and deletes the cookie. The query methods decode the same cookie to look up
 * either user. Tokens come from IAuthService, which takes a ZallelorUser, so any other user type
 * is first copied into one by reflection.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using System.Security.Claims;
using System.Text.Json;
using Zallelor.Auth.Core.Interfaces;

namespace Zallelor.Auth.Core.Services;

/// <summary>
/// Only TUser is used by the members; the other type parameters add constraints only.
/// </summary>
public class ImpersonationService<TContext, TUser, TRole, TPermission, TApiKey>
    where TContext : Microsoft.EntityFrameworkCore.DbContext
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
    /// Also used as the data-protection purpose string, so renaming it makes every cookie already
    /// issued fail to unprotect.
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
    /// Returns (false, null) if there is no current request, the caller has no NameIdentifier
    /// claim, or either id does not resolve to a user; otherwise it sets the cookie and returns the
    /// target's token.
    /// </summary>
    public async Task<(bool Success, string Token)> ImpersonateUserAsync(string targetUserId)
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext == null)
            return (false, null);

        var adminId = httpContext.User?.FindFirstValue(ClaimTypes.NameIdentifier);
        if (string.IsNullOrEmpty(adminId))
            return (false, null);
        
        var adminUser = await _userManager.FindByIdAsync(adminId);
        if (adminUser == null)
            return (false, null);
        
        var targetUser = await _userManager.FindByIdAsync(targetUserId);
        if (targetUser == null)
            return (false, null);
        
        // The start time is stored with the ids, but how long the cookie lasts is governed by
        // MaxAge below.
        var impersonationInfo = new ImpersonationInfo(adminId, targetUserId, DateTimeOffset.UtcNow);
        
        // The JSON is encrypted and signed before it is sent, so the browser cannot read or alter
        // the ids. Secure limits the cookie to HTTPS, Strict SameSite keeps it off cross-site
        // requests, and IsEssential lets it be written even when a cookie-consent policy is
        // active. A second call replaces the earlier cookie with the current caller's id.
        httpContext.Response.Cookies.Append(
            ImpersonationCookieName,
            GetImpersonationProtector(httpContext).Protect(JsonSerializer.Serialize(impersonationInfo)),
            new CookieOptions
            {
                HttpOnly = true,
                Secure = true,
                SameSite = SameSiteMode.Strict,
                IsEssential = true,
                Path = "/",
                MaxAge = TimeSpan.FromHours(8)
            });
        
        // GenerateTokenAsync takes a ZallelorUser, so any other TUser is mapped into a new, unsaved
        // ZallelorUser that is used only for the token.
        var zallelorUser = targetUser as Entities.ZallelorUser ?? new Entities.ZallelorUser
        {
            Id = targetUser.Id,
            UserName = targetUser.UserName,
            Email = targetUser.Email,
        };
        
        // Copy common properties if the target user is not already a ZallelorUser
        if (targetUser is not Entities.ZallelorUser)
        {
            // The reflection copy runs after the initializer, so Id, UserName and Email are set
            // again from the same source.
            CopyCommonProperties(targetUser, zallelorUser);
        }
        
        // Get the target user's token
        var token = await _authService.GenerateTokenAsync(zallelorUser);
        
        return (true, token);
    }
    
    /// <summary>
    /// Every failure path but a caller who is neither user deletes the cookie, so an
    /// unreadable or orphaned cookie cannot keep IsImpersonating true on later requests. On
    /// success the cookie is removed only after the token is built. If token generation throws,
    /// the cookie survives and the call can be repeated.
    /// </summary>
    public async Task<(bool Success, string Token)> EndImpersonationAsync()
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext == null)
            return (false, null);
        
        // With no cookie there is nothing to clear, so this returns without touching the response.
        if (!httpContext.Request.Cookies.TryGetValue(ImpersonationCookieName, out var impersonationCookie) || 
            string.IsNullOrEmpty(impersonationCookie))
        {
            return (false, null);
        }
        
        ImpersonationInfo impersonationInfo;
        try
        {
            // Unprotect throws on a tampered cookie or one written under keys the app no longer
            // holds, and a bad payload makes deserialization throw.
            impersonationInfo = ReadImpersonationInfo(httpContext, impersonationCookie);
        }
        catch
        {
            httpContext.Response.Cookies.Delete(ImpersonationCookieName);
            return (false, null);
        }
        
        // A payload of the JSON literal null deserializes to a null record, which is handled here.
        if (impersonationInfo == null || string.IsNullOrEmpty(impersonationInfo.OriginalUserId))
        {
            httpContext.Response.Cookies.Delete(ImpersonationCookieName);
            return (false, null);
        }
        
        // Only the impersonated user's session, or the caller's own, ends it and gets the caller's
        // token back.
        var callerId = httpContext.User?.FindFirstValue(ClaimTypes.NameIdentifier);
        // For example, with a cookie for original user A and impersonated user B, a caller with id
        // A or B goes on, while an anonymous caller (null id) or user C gets (false, null).
        if (callerId != impersonationInfo.ImpersonatedUserId && callerId != impersonationInfo.OriginalUserId)
            return (false, null);
        
        var adminUser = await _userManager.FindByIdAsync(impersonationInfo.OriginalUserId);
        if (adminUser == null)
        {
            httpContext.Response.Cookies.Delete(ImpersonationCookieName);
            return (false, null);
        }
        
        var zallelorUser = adminUser as Entities.ZallelorUser ?? new Entities.ZallelorUser
        {
            Id = adminUser.Id,
            UserName = adminUser.UserName,
            Email = adminUser.Email,
        };
        
        // Copy common properties if the admin user is not already a ZallelorUser
        if (adminUser is not Entities.ZallelorUser)
        {
            CopyCommonProperties(adminUser, zallelorUser);
        }
        
        // Generate a new token for the admin user
        var token = await _authService.GenerateTokenAsync(zallelorUser);
        
        // Remove the impersonation cookie
        httpContext.Response.Cookies.Delete(ImpersonationCookieName);
        
        return (true, token);
    }
    
    /// <summary>
    /// Checks only that the cookie is present, not that it decrypts or names real users.
    /// </summary>
    public bool IsImpersonating()
    {
        var httpContext = _httpContextAccessor.HttpContext;
        return httpContext?.Request.Cookies.ContainsKey(ImpersonationCookieName) ?? false;
    }
    
    /// <summary>
    /// Any failure, including a cookie that cannot be decrypted or parsed, gives null rather than
    /// an exception, and the caller's identity is not compared with the cookie.
    /// </summary>
    public async Task<TUser> GetImpersonatedUserAsync()
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext == null)
            return null;
        
        if (!httpContext.Request.Cookies.TryGetValue(ImpersonationCookieName, out var impersonationCookie) || 
            string.IsNullOrEmpty(impersonationCookie))
        {
            return null;
        }
        
        try
        {
            var impersonationInfo = ReadImpersonationInfo(httpContext, impersonationCookie);
            if (impersonationInfo == null)
                return null;
            
            var targetUser = await _userManager.FindByIdAsync(impersonationInfo.ImpersonatedUserId);
            return targetUser;
        }
        catch
        {
            return null;
        }
    }
    
    /// <summary>
    /// Same flow as GetImpersonatedUserAsync, but looks up the id of the user who began the
    /// impersonation.
    /// </summary>
    public async Task<TUser> GetOriginalUserAsync()
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext == null)
            return null;
        
        if (!httpContext.Request.Cookies.TryGetValue(ImpersonationCookieName, out var impersonationCookie) || 
            string.IsNullOrEmpty(impersonationCookie))
        {
            return null;
        }
        
        try
        {
            var impersonationInfo = ReadImpersonationInfo(httpContext, impersonationCookie);
            if (impersonationInfo == null)
                return null;
            
            var adminUser = await _userManager.FindByIdAsync(impersonationInfo.OriginalUserId);
            return adminUser;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Protectors created with the same purpose on the same key ring can unprotect each other's
    /// output, which is how the read helpers open cookies written by ImpersonateUserAsync.
    /// </summary>
    private static IDataProtector GetImpersonationProtector(HttpContext httpContext)
    {
        return httpContext.RequestServices.GetDataProtector(ImpersonationCookieName);
    }

    /// <summary>
    /// Throws on a bad cookie; every caller wraps this call in a catch.
    /// </summary>
    private static ImpersonationInfo ReadImpersonationInfo(HttpContext httpContext, string impersonationCookie)
    {
        var json = GetImpersonationProtector(httpContext).Unprotect(impersonationCookie);
        return JsonSerializer.Deserialize<ImpersonationInfo>(json);
    }

    /// <summary>
    /// Copies every public property of the runtime type whose name and exact type match a writable
    /// ZallelorUser property, Identity fields such as PasswordHash included.
    /// </summary>
    private void CopyCommonProperties(TUser source, Entities.ZallelorUser destination)
    {
        // Uses the runtime type, so properties declared on a subclass of TUser are considered too.
        var sourceProperties = source.GetType().GetProperties();
        var destinationProperties = typeof(Entities.ZallelorUser).GetProperties();
        
        foreach (var sourceProp in sourceProperties)
        {
            // Types must be identical, so an int source property is not copied into an int?
            // destination of the same name.
            var destProp = destinationProperties.FirstOrDefault(p => 
                p.Name == sourceProp.Name && 
                p.PropertyType == sourceProp.PropertyType &&
                p.CanWrite);
                
            if (destProp != null)
            {
                var value = sourceProp.GetValue(source);
                destProp.SetValue(destination, value);
            }
        }
    }
}

/// <summary>
/// Fixes every type parameter to the library's default entities except the user type.
/// </summary>
public class ImpersonationService<TUser> : ImpersonationService<
    Data.Context.ZallelorAuthDbContext, 
    TUser, 
    Entities.ZallelorRole, 
    Entities.ZallelorPermission, 
    Entities.ZallelorApiKey>
    where TUser : IdentityUser, new()
{
    public ImpersonationService(
        SignInManager<TUser> signInManager,
        UserManager<TUser> userManager,
        IHttpContextAccessor httpContextAccessor,
        IAuthService authService,
        IUserService userService)
        : base(signInManager, userManager, httpContextAccessor, authService, userService)
    {
    }
}

// Non-generic implementation using default entity types
public class ImpersonationService : ImpersonationService<
    Data.Context.ZallelorAuthDbContext, 
    Entities.ZallelorUser, 
    Entities.ZallelorRole, 
    Entities.ZallelorPermission, 
    Entities.ZallelorApiKey>
{
    public ImpersonationService(
        SignInManager<Entities.ZallelorUser> signInManager,
        UserManager<Entities.ZallelorUser> userManager,
        IHttpContextAccessor httpContextAccessor,
        IAuthService authService,
        IUserService userService)
        : base(signInManager, userManager, httpContextAccessor, authService, userService)
    {
    }
}

/// <summary>
/// Serialized into the cookie and read back through its constructor, so renaming a parameter
/// changes the JSON name, and cookies written before the rename then read that member as null.
/// </summary>
public record ImpersonationInfo(
    string OriginalUserId,
    string ImpersonatedUserId,
    DateTimeOffset ImpersonationStartTime);

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Features.Auth.Interfaces;
using Zallelor.Auth.Core.Features.Users;
using Zallelor.Auth.Data.Context;
using System.Security.Claims;

namespace Zallelor.Auth.Core.Features.Auth;

/// <summary>
/// Signs users in through an external OpenID provider. Accounts are found by their Identity id or
/// created on first login, and disabled accounts are refused. The claims it builds carry profile
/// names, stored user claims, roles and effective permissions.
/// </summary>
public class OpenIdAuthService<TContext, TUser, TRole, TPermission, TApiKey> : IAuthService
        where TContext : DbContext
        where TUser : IdentityUser, new()
        where TRole : IdentityRole, new()
        where TPermission : class, new()
        where TApiKey : class, new()
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly UserManager<TUser> _userManager;
    private readonly IUserService _userService;
    private readonly OpenIDOptions _options;

    public OpenIdAuthService(
        IHttpContextAccessor httpContextAccessor,
        UserManager<TUser> userManager,
        IUserService userService,
        IOptions<OpenIDOptions> options)
    {
        _httpContextAccessor = httpContextAccessor;
        _userManager = userManager;
        _userService = userService;
        _options = options.Value;
    }

    public async Task<AuthResult> AuthenticateAsync(string username, string password)
    {
        // The provider's handler must already have authenticated the request. The username and
        // password arguments are never read, and the current principal is the only input.
        if (_httpContextAccessor.HttpContext == null ||
            !_httpContextAccessor.HttpContext.User.Identity!.IsAuthenticated)
        {
            return new AuthResult { Succeeded = false, ErrorMessage = "Not authenticated" };
        }

        // Extract user identifier from claims
        string? userId = _httpContextAccessor.HttpContext.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // Whatever the provider put in NameIdentifier is used directly as the local Identity user
        // id, so the two must agree for returning users to be found.
        if (string.IsNullOrEmpty(userId))
        {
            return new AuthResult { Succeeded = false, ErrorMessage = "User ID not found in claims" };
        }

        // Find or create user based on OpenID identifier
        TUser? user = await _userManager.FindByIdAsync(userId);
        // A missing id does not fail at once. Provisioning gets a second chance to match by the
        // "sub" login link before a new account is made.
        if (user == null)
        {
            // Auto-provision user if that's your preferred behavior
            user = await ProvisionUserFromClaimsAsync(_httpContextAccessor.HttpContext.User);
            if (user == null)
            {
                return new AuthResult { Succeeded = false, ErrorMessage = "Failed to provision user" };
            }
        }

        // Check if user is active
        bool isActive = true;
        // A user type without an IsActive property, or with a non-bool one, counts as active.
        var zallelorUser = user as ZallelorUser;
        if (zallelorUser != null)
        {
            isActive = zallelorUser.IsActive;
        }
        else
        {
            // For non-ZallelorUser types, try to access the IsActive property via reflection
            var property = user.GetType().GetProperty("IsActive");
            if (property != null)
            {
                object? value = property.GetValue(user);
                if (value is bool boolValue)
                {
                    isActive = boolValue;
                }
            }
        }

        // The disabled check comes before the login timestamp update, so refused logins leave
        // LastLoginAt unchanged.
        if (!isActive)
        {
            return new AuthResult { Succeeded = false, ErrorMessage = "Account is disabled" };
        }

        // Update last login timestamp
        var zallelorUserForLogin = user as ZallelorUser;
        if (zallelorUserForLogin != null)
        {
            zallelorUserForLogin.LastLoginAt = DateTimeOffset.UtcNow;
            // The result of UpdateAsync is not checked. A failed save still returns success.
            await _userManager.UpdateAsync(user);
        }
        else
        {
            // Try to update via reflection
            var property = user.GetType().GetProperty("LastLoginAt");
            // The property must be exactly DateTimeOffset, so a DateTimeOffset? property is
            // skipped.
            if (property != null && property.PropertyType == typeof(DateTimeOffset) && property.CanWrite)
            {
                property.SetValue(user, DateTimeOffset.UtcNow);
                await _userManager.UpdateAsync(user);
            }
        }

        // Create result with ZallelorUser
        ZallelorUser? resultUser = user as ZallelorUser;
        // Callers always get a ZallelorUser. Other user types are copied into a new detached
        // instance with the same Id, so later lookups can find the stored row again.
        if (resultUser == null)
        {
            // Create a new ZallelorUser and copy properties
            resultUser = new ZallelorUser
            {
                Id = user.Id,
                UserName = user.UserName,
                Email = user.Email,
                IsActive = true
            };

            // Try to copy other known properties
            CopyCommonProperties(user, resultUser);
        }

        return new AuthResult
        {
            Succeeded = true,
            User = resultUser,
            AdditionalData = new Dictionary<string, string>
            {
                { "auth_type", "OpenID" }
            }
        };
    }

    /// <summary>
    /// Returns the user to sign in, or null when claims are missing, creation fails, or the email
    /// already belongs to an account not linked to this "sub".
    /// </summary>
    private async Task<TUser?> ProvisionUserFromClaimsAsync(ClaimsPrincipal principal)
    {
        // Extract user information from claims
        // The OpenID handler keeps an ID token's "name", and the userinfo "email", under their own types.
        string? email = principal.FindFirstValue(ClaimTypes.Email) ?? principal.FindFirstValue("email");
        string? name = principal.FindFirstValue(ClaimTypes.Name) ?? principal.FindFirstValue("name");
        string? givenName = principal.FindFirstValue(ClaimTypes.GivenName);
        string? surname = principal.FindFirstValue(ClaimTypes.Surname);
        string? sub = principal.FindFirstValue("sub") ?? principal.FindFirstValue(ClaimTypes.NameIdentifier);

        // Both email and name are required, even though name is never stored. An empty string
        // counts as missing.
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(name))
        {
            return null;
        }

        // Return the user already linked to this external login, if any
        if (!string.IsNullOrEmpty(sub))
        {
            TUser? linkedUser = await _userManager.FindByLoginAsync("OpenID", sub);
            if (linkedUser != null)
            {
                return linkedUser;
            }
        }

        // An existing account with this email is only reached through its own linked login
        TUser? existingUser = await _userManager.FindByEmailAsync(email);
        // An account with the same email is never linked automatically. Returning null here makes
        // the sign-in fail instead of taking over that account.
        if (existingUser != null)
        {
            return null;
        }

        // Create new user
        TUser newUser = new TUser
        {
            UserName = email,
            Email = email,
            EmailConfirmed = true,
        };

        // Add additional information if ZallelorUser type
        if (newUser is ZallelorUser zallelorUser)
        {
            zallelorUser.FirstName = givenName ?? string.Empty;
            zallelorUser.LastName = surname ?? string.Empty;
            zallelorUser.CreatedAt = DateTimeOffset.UtcNow;
            zallelorUser.IsActive = true;
        }
        else
        {
            // Try to set properties via reflection
            SetPropertyIfExists(newUser, "FirstName", givenName ?? string.Empty);
            SetPropertyIfExists(newUser, "LastName", surname ?? string.Empty);
            SetPropertyIfExists(newUser, "CreatedAt", DateTimeOffset.UtcNow);
            SetPropertyIfExists(newUser, "IsActive", true);
        }

        // Save the new user
        var result = await _userManager.CreateAsync(newUser);
        // Creation can fail on validation rules such as a duplicate user name. In that case
        // nothing is created and null is returned.
        if (!result.Succeeded)
        {
            return null;
        }

        // Add external login
        if (!string.IsNullOrEmpty(sub))
        {
            // Without a "sub", the account has no login link. Its only way to be found next time
            // is a NameIdentifier equal to its generated Id.
            await _userManager.AddLoginAsync(newUser, new UserLoginInfo(
                "OpenID",
                sub,
                "OpenID Connect"));
        }

        // Add to default role if needed
        try
        {
            // Any exception here is swallowed, so a missing "User" role leaves the new account
            // with no roles while it is still returned.
            await _userManager.AddToRoleAsync(newUser, "User");
        }
        catch
        {
            // Role might not exist, ignore
        }

        return newUser;
    }

    /// <summary>
    /// Always an empty string. Tokens come from the provider.
    /// </summary>
    public Task<string> GenerateTokenAsync(ZallelorUser user)
    {
        // OpenID Connect typically doesn't need to generate its own tokens
        // as it relies on the OpenID Provider to issue tokens
        // We'll return an empty string since it's not applicable
        return Task.FromResult(string.Empty);
    }

    public async Task<ClaimsPrincipal> CreateClaimsPrincipalAsync(ZallelorUser user)
    {
        // Try to convert ZallelorUser to TUser if that's the actual type
        TUser? tUser = user as TUser;
        if (tUser == null)
        {
            // Look up the user using UserManager
            tUser = await _userManager.FindByIdAsync(user.Id);
        }

        // The fallback principal has only identity and name claims, with no roles or permissions,
        // so it grants nothing that needs a role or permission.
        if (tUser == null)
        {
            // If we can't find the user, create a claims principal from the user data we have
            return CreateDefaultClaimsPrincipal(user);
        }

        // Create claims for the user using the actual TUser instance
        return await CreateClaimsPrincipalForUserAsync(tUser);
    }

    private async Task<ClaimsPrincipal> CreateClaimsPrincipalForUserAsync(TUser user)
    {
        // Empty strings stand in for a null user name or email, because Claim rejects a null
        // value.
        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.NameIdentifier, user.Id),
            new Claim(ClaimTypes.Name, user.UserName ?? string.Empty),
            new Claim(ClaimTypes.Email, user.Email ?? string.Empty),
        };

        // Add ZallelorUser-specific claims if applicable
        ZallelorUser? zallelorUser = user as ZallelorUser;
        if (zallelorUser != null)
        {
            claims.Add(new Claim("firstName", zallelorUser.FirstName ?? string.Empty));
            claims.Add(new Claim("lastName", zallelorUser.LastName ?? string.Empty));
        }
        else
        {
            string firstName = GetPropertyValueOrDefault(user, "FirstName", string.Empty);
            string lastName = GetPropertyValueOrDefault(user, "LastName", string.Empty);

            claims.Add(new Claim("firstName", firstName));
            claims.Add(new Claim("lastName", lastName));
        }

        // Add custom claims using UserManager
        IList<Claim> userClaims = await _userManager.GetClaimsAsync(user);
        // Stored claims come after the built-in ones. A stored claim with the same type adds a
        // second value and does not replace the first.
        claims.AddRange(userClaims);

        // Add roles
        IList<string> roles = await _userManager.GetRolesAsync(user);
        foreach (string role in roles)
        {
            claims.Add(new Claim(ClaimTypes.Role, role));
        }

        // Add permissions
        List<ZallelorPermission> permissions = await _userService.GetEffectivePermissionsAsync(user.Id);
        foreach (ZallelorPermission permission in permissions)
        {
            claims.Add(new Claim("permission", permission.Name));
        }

        // The authentication type must be non-empty for IsAuthenticated to be true on the
        // identity.
        ClaimsIdentity identity = new ClaimsIdentity(claims, "OpenIdConnect");
        return new ClaimsPrincipal(identity);
    }

    private ClaimsPrincipal CreateDefaultClaimsPrincipal(ZallelorUser user)
    {
        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.NameIdentifier, user.Id),
            new Claim(ClaimTypes.Name, user.UserName ?? string.Empty),
            new Claim(ClaimTypes.Email, user.Email ?? string.Empty),
            new Claim("firstName", user.FirstName ?? string.Empty),
            new Claim("lastName", user.LastName ?? string.Empty)
        };

        ClaimsIdentity identity = new ClaimsIdentity(claims, "OpenIdConnect");
        return new ClaimsPrincipal(identity);
    }

    /// <summary>
    /// Throws if there is no request context or the user cannot be resolved, because signing in
    /// needs a stored TUser to load roles and permissions.
    /// </summary>
    public async Task SignInAsync(ZallelorUser user, bool isPersistent = false)
    {
        if (_httpContextAccessor.HttpContext == null)
        {
            throw new InvalidOperationException("HttpContext is not available");
        }

        // Ensure user exists in the database and convert to TUser if needed
        TUser? tUser = user as TUser;
        if (tUser == null)
        {
            tUser = await _userManager.FindByIdAsync(user.Id);
        }

        if (tUser == null)
        {
            throw new InvalidOperationException($"Could not find user of type {typeof(TUser).Name} with ID {user.Id}");
        }

        ClaimsPrincipal principal = await CreateClaimsPrincipalForUserAsync(tUser);

        // Sign in the user with the OpenID Connect scheme
        await _httpContextAccessor.HttpContext.SignInAsync("OpenIdConnect", principal);

        // Update last login time appropriately
        var zallelorUser = tUser as ZallelorUser;
        if (zallelorUser != null)
        {
            zallelorUser.LastLoginAt = DateTimeOffset.UtcNow;
            await _userManager.UpdateAsync(tUser);
        }
        else
        {
            // Use reflection for non-ZallelorUser types
            SetPropertyIfExists(tUser, "LastLoginAt", DateTimeOffset.UtcNow);
            await _userManager.UpdateAsync(tUser);
        }
    }

    public async Task SignOutAsync()
    {
        if (_httpContextAccessor.HttpContext == null)
        {
            throw new InvalidOperationException("HttpContext is not available");
        }

        await _httpContextAccessor.HttpContext.SignOutAsync("OpenIdConnect");
    }

    /// <summary>
    /// Always false. This service never validates tokens itself.
    /// </summary>
    public Task<bool> ValidateTokenAsync(string token)
    {
        // OpenID tokens are typically validated by the authentication handler
        // Return false since we're relying on the standard OpenID flow
        return Task.FromResult(false);
    }

    private void SetPropertyIfExists(object obj, string propertyName, object value)
    {
        var property = obj.GetType().GetProperty(propertyName);
        // The value's runtime type must be assignable to the property's type. For example, a bool
        // fits a bool property but not a string one, and a mismatch is skipped silently.
        if (property != null && property.CanWrite && property.PropertyType.IsAssignableFrom(value.GetType()))
        {
            property.SetValue(obj, value);
        }
    }

    private T GetPropertyValueOrDefault<T>(object obj, string propertyName, T defaultValue)
    {
        var property = obj.GetType().GetProperty(propertyName);
        if (property != null && property.CanRead)
        {
            if (typeof(T).IsAssignableFrom(property.PropertyType))
            {
                object? value = property.GetValue(obj);
                // A null property value, such as an unset name, falls back to the default.
                return value != null ? (T)value : defaultValue;
            }
        }
        return defaultValue;
    }

    // Helper method to copy common properties between user objects
    private void CopyCommonProperties(TUser source, ZallelorUser destination)
    {
        // Get all properties from source
        System.Reflection.PropertyInfo[] sourceProperties = source.GetType().GetProperties();
        System.Reflection.PropertyInfo[] destProperties = typeof(ZallelorUser).GetProperties();

        foreach (System.Reflection.PropertyInfo sourceProp in sourceProperties)
        {
            // Find matching property in destination
            System.Reflection.PropertyInfo? destProp = destProperties.FirstOrDefault(p =>
                p.Name == sourceProp.Name &&
                p.PropertyType == sourceProp.PropertyType &&
                p.CanWrite);

            if (destProp != null)
            {
                object? value = sourceProp.GetValue(source);
                // Only properties with the same name, the same exact type and a setter are copied.
                // This can overwrite Id, UserName, Email and IsActive set just before.
                destProp.SetValue(destination, value);
            }
        }
    }
}

public class OpenIdAuthService : OpenIdAuthService<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>
{
    public OpenIdAuthService(
        IHttpContextAccessor httpContextAccessor,
        UserManager<ZallelorUser> userManager,
        IUserService userService,
        IOptions<OpenIDOptions> options)
        : base(httpContextAccessor, userManager, userService, options)
    {
    }
}

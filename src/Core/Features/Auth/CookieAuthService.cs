using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Features.Auth.Interfaces;
using Zallelor.Auth.Core.Features.Users;
using Zallelor.Auth.Data.Context;

namespace Zallelor.Auth.Core.Features.Auth;

/// <summary>
/// Cookie-based authentication service implementation
/// </summary>
/// <typeparam name="TContext">The database context type</typeparam>
/// <typeparam name="TUser">The user entity type (derived from ZallelorUser)</typeparam>
/// <typeparam name="TRole">The role entity type</typeparam>
/// <typeparam name="TPermission">The permission entity type</typeparam>
/// <typeparam name="TApiKey">The API key entity type</typeparam>
public class CookieAuthService<TContext, TUser, TRole, TPermission, TApiKey>
    : IAuthService
    where TContext : DbContext
    where TUser : IdentityUser, new()
    where TRole : IdentityRole, new()
    where TPermission : class, new()
    where TApiKey : class, new()
{
    private readonly UserManager<TUser> _userManager;
    private readonly SignInManager<TUser> _signInManager;
    private readonly IUserService _userService;
    private readonly CookieAuthOptions _options;

    /// <summary>
    /// Initializes a new instance of the see cref="CookieAuthService" class.
    /// </summary>
    public CookieAuthService(
        UserManager<TUser> userManager,
        SignInManager<TUser> signInManager,
        IUserService userService,
        IOptions<CookieAuthOptions> options)
    {
        _userManager = userManager;
        _signInManager = signInManager;
        _userService = userService;
        _options = options.Value;
    }

    /// <inheritdoc />
    public async Task<AuthResult> AuthenticateAsync(string username, string password)
    {
        // Find user by username or email
        var user = await _userManager.FindByNameAsync(username);
        // The same input is tried as an email only when no user has that user name, so a user name
        // that equals another account's email resolves to the user-name owner.
        if (user == null)
            user = await _userManager.FindByEmailAsync(username);

        if (user == null)
        {
            // Unknown users and wrong passwords get the same message, so the result does not tell
            // the caller whether the account exists.
            return new AuthResult
            {
                Succeeded = false,
                ErrorMessage = "Invalid username or password"
            };
        }

        // Check password; a locked-out account is refused and each wrong password counts
        // towards Identity's lockout
        var passwordValid = (await _signInManager.CheckPasswordSignInAsync(user, password, lockoutOnFailure: true)).Succeeded;
        // A locked-out account also fails here and gets the same message. The disabled check below
        // runs only after a correct password, so "Account is disabled" is returned only to someone
        // who knew the password.
        if (!passwordValid)
        {
            return new AuthResult
            {
                Succeeded = false,
                ErrorMessage = "Invalid username or password"
            };
        }

        // Check if user is active
        var isActive = true;

        switch (user)
        {
            case ZallelorUser zallelorUser:
                isActive = zallelorUser.IsActive;
                break;
            default:
            {
                // If the type has no IsActive property, or it is not a bool, the user stays active
                // by default.
                var prop = user.GetType().GetProperty("IsActive");
                if (prop?.GetValue(user) is bool boolValue)
                {
                    isActive = boolValue;
                }

                break;
            }
        }

        if (!isActive)
        {
            return new AuthResult
            {
                Succeeded = false,
                ErrorMessage = "Account is disabled"
            };
        }

        // Update last login time
        switch (user)
        {
            case ZallelorUser zallelorUserForLogin:
                zallelorUserForLogin.LastLoginAt = DateTimeOffset.UtcNow;
                await _userManager.UpdateAsync(user);
                break;
            default:
            {
                var prop = user.GetType().GetProperty("LastLoginAt");
                // Only a writable DateTimeOffset LastLoginAt is set. A property of any other type
                // is left alone and no update is saved.
                if (prop != null && prop.PropertyType == typeof(DateTimeOffset) && prop.CanWrite)
                {
                    prop.SetValue(user, DateTimeOffset.UtcNow);
                    await _userManager.UpdateAsync(user);
                }

                break;
            }
        }

        // Create claims principal with permissions
        var principal = await CreateClaimsPrincipalForUserAsync(user);

        // Sign in the user with enhanced claims
        await _signInManager.SignInWithClaimsAsync(user, isPersistent: true, principal.Claims);

        // This is only reported in the result and is not passed to the sign-in. For example,
        // ExpirationMinutes = 60 gives one hour after this moment, in UTC.
        var expiration = DateTime.UtcNow.AddMinutes(_options.ExpirationMinutes);

        // Create a ZallelorUser to return from the result
        ZallelorUser? resultUser = user as ZallelorUser;
        // IsActive = true holds here because inactive users have already returned.
        if (resultUser == null)
        {
            // Create a ZallelorUser and copy the properties
            resultUser = new ZallelorUser
            {
                Id = user.Id,
                UserName = user.UserName,
                Email = user.Email,
                IsActive = true
            };

            // Copy additional properties if TUser has them
            CopyCommonProperties(user, resultUser);
        }

        return new AuthResult
        {
            Succeeded = true,
            User = resultUser,
            Expiration = expiration,
            AdditionalData = new Dictionary<string, string>
            {
                { "auth_type", "Cookie" }
            }
        };
    }

    /// <inheritdoc />
    public async Task<string> GenerateTokenAsync(ZallelorUser user)
    {
        // For cookie authentication, we don't actually generate a token string
        // This is just to satisfy the interface, returning a random GUID
        return await Task.FromResult(Guid.NewGuid().ToString());
    }

    /// <inheritdoc />
    public async Task<ClaimsPrincipal> CreateClaimsPrincipalAsync(ZallelorUser user)
    {
        // If the instance already is a TUser, no database lookup is made. Otherwise the user is
        // reloaded by Id.
        var identityUser = user as TUser ?? await _userManager.FindByIdAsync(user.Id);

        if (identityUser == null)
        {
            // This fallback principal carries no stored claims, roles or permissions.
            return CreateDefaultClaimsPrincipal(user);
        }

        return await CreateClaimsPrincipalForUserAsync(identityUser);
    }

    private async Task<ClaimsPrincipal> CreateClaimsPrincipalForUserAsync(TUser user)
    {
        // Create standard claims
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id),
            new(ClaimTypes.Name, user.UserName ?? string.Empty),
            new(ClaimTypes.Email, user.Email ?? string.Empty)
        };

        // Add custom user properties as claims if available
        switch (user)
        {
            case ZallelorUser zallelorUser:
                // For ZallelorUser, both name claims are always present, as empty strings when
                // null.
                claims.Add(new Claim("firstName", zallelorUser.FirstName ?? string.Empty));
                claims.Add(new Claim("lastName", zallelorUser.LastName ?? string.Empty));
                break;

            default:
            {
                var firstNameProperty = user.GetType().GetProperty("FirstName");
                // On the reflection path, a claim is added only when the property exists. A
                // non-string value becomes an empty string.
                if (firstNameProperty != null)
                {
                    var value = firstNameProperty.GetValue(user) as string;
                    claims.Add(new Claim("firstName", value ?? string.Empty));
                }

                var lastNameProperty = user.GetType().GetProperty("LastName");
                if (lastNameProperty != null)
                {
                    var value = lastNameProperty.GetValue(user) as string;
                    claims.Add(new Claim("lastName", value ?? string.Empty));
                }

                break;
            }
        }

        // Add user-specific claims from the database
        var userClaims = await _userManager.GetClaimsAsync(user);
        // Stored claims are appended as they are, so they can repeat the types added above.
        claims.AddRange(userClaims);

        // Add role claims
        var roles = await _userManager.GetRolesAsync(user);
        foreach (var role in roles)
        {
            claims.Add(new Claim(ClaimTypes.Role, role));
        }

        // Add effective permission claims
        var permissions = await _userService.GetEffectivePermissionsAsync(user.Id);
        // Each effective permission becomes one "permission" claim. Duplicate names from the
        // service give duplicate claims.
        foreach (var permission in permissions)
        {
            // Use a custom claim type for permissions
            claims.Add(new Claim("permission", permission.Name));
        }

        // Create identity and principal
        var identity = new ClaimsIdentity(claims, IdentityConstants.ApplicationScheme);
        // Giving the identity an authentication type makes IsAuthenticated true.
        var principal = new ClaimsPrincipal(identity);

        return principal;
    }

    /// <summary>
    /// Creates a default claims principal for a ZallelorUser when the specific type cannot be determined
    /// </summary>
    private ClaimsPrincipal CreateDefaultClaimsPrincipal(ZallelorUser user)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id),
            new(ClaimTypes.Name, user.UserName ?? string.Empty),
            new(ClaimTypes.Email, user.Email ?? string.Empty),
            new("firstName", user.FirstName ?? string.Empty),
            new("lastName", user.LastName ?? string.Empty)
        };

        var identity = new ClaimsIdentity(claims, IdentityConstants.ApplicationScheme);
        var principal = new ClaimsPrincipal(identity);

        return principal;
    }

    /// <summary>
    /// Signs in a user with the provided claims
    /// </summary>
    /// <param name="user">The user to sign in</param>
    /// <param name="isPersistent">Whether to persist the cookie after browser close</param>
    /// <returns>A task representing the sign-in operation</returns>
    public async Task SignInAsync(ZallelorUser user, bool isPersistent = false)
    {
        // Unlike CreateClaimsPrincipalAsync, there is no fallback principal here. A user who
        // cannot be found cannot be signed in.
        var identityUser = user as TUser ?? await _userManager.FindByIdAsync(user.Id);

        if (identityUser == null)
        {
            throw new InvalidOperationException(
                $"Could not find user of type {typeof(TUser).Name} with ID {user.Id}");
        }

        var principal = await CreateClaimsPrincipalForUserAsync(identityUser);
        // The cookie is issued before the last-login update, so the user stays signed in even if
        // that update throws.
        await _signInManager.SignInWithClaimsAsync(identityUser, isPersistent, principal.Claims);

        // Update last login time
        switch (identityUser)
        {
            case ZallelorUser zallelorUser:
                zallelorUser.LastLoginAt = DateTimeOffset.UtcNow;
                await _userManager.UpdateAsync(identityUser);
                break;

            default:
            {
                var prop = identityUser.GetType().GetProperty("LastLoginAt");
                if (prop != null && prop.PropertyType == typeof(DateTimeOffset) && prop.CanWrite)
                {
                    prop.SetValue(identityUser, DateTimeOffset.UtcNow);
                    await _userManager.UpdateAsync(identityUser);
                }

                break;
            }
        }
    }

    /// <summary>
    /// Signs out the current user
    /// </summary>
    /// <returns>A task representing the sign-out operation</returns>
    public async Task SignOutAsync()
    {
        await _signInManager.SignOutAsync();
    }

    /// <inheritdoc />
    public Task<bool> ValidateTokenAsync(string token)
    {
        // Cookie sign-in has no token to check, so every string, including GUIDs from
        // GenerateTokenAsync, is reported invalid.
        return Task.FromResult(false);
    }

    /// <summary>
    /// Copies common properties from the source user to the destination user
    /// </summary>
    private void CopyCommonProperties(TUser source, ZallelorUser destination)
    {
        // Get common properties using reflection
        var sourceProps = source.GetType().GetProperties();
        var destProps = typeof(ZallelorUser).GetProperties();

        foreach (var sourceProp in sourceProps)
        {
            // A property is copied only when a writable ZallelorUser property has the same name
            // and exactly the same type. Source-only properties are ignored.
            var destProp = destProps.FirstOrDefault(p =>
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
/// Non-generic version of CookieAuthService that uses the default entity types
/// </summary>
public class CookieAuthService : CookieAuthService<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>
{
    /// <summary>
    /// Closes the generic service over the default Zallelor entity and context types.
    /// </summary>
    public CookieAuthService(
        UserManager<ZallelorUser> userManager,
        SignInManager<ZallelorUser> signInManager,
        IUserService userService,
        IOptions<CookieAuthOptions> options)
        : base(userManager, signInManager, userService, options)
    {
    }
}

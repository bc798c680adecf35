using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Interfaces;
using Zallelor.Auth.Core.Models;
using Zallelor.Auth.Core.Options;
using Zallelor.Auth.Core.Services;
using Zallelor.Auth.Data.Context;
using System.Reflection;

namespace Zallelor.Auth.Providers.Cookie
{
    /// <summary>
    /// Cookie authentication service implementation with complete type abstraction support
    /// </summary>
    /// <typeparam name="TContext">Type of the DbContext</typeparam>
    /// <typeparam name="TUser">Type of the user entity (must inherit from IdentityUser)</typeparam>
    /// <typeparam name="TRole">Type of the role entity (must inherit from IdentityRole)</typeparam>
    /// <typeparam name="TPermission">Type of the permission entity</typeparam>
    /// <typeparam name="TApiKey">Type of the API key entity</typeparam>
    public class CookieAuthService<TContext, TUser, TRole, TPermission, TApiKey> : IAuthService
        where TContext : Microsoft.EntityFrameworkCore.DbContext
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
        /// Initializes a new instance of the <see cref="CookieAuthService{TContext, TUser, TRole, TPermission, TApiKey}"/> class.
        /// </summary>
        /// <param name="userManager">ASP.NET Core Identity UserManager for the user type</param>
        /// <param name="signInManager">ASP.NET Core Identity SignInManager for the user type</param>
        /// <param name="userService">Service for user management operations</param>
        /// <param name="options">Cookie authentication options</param>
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

        /// <summary>
        /// Authenticate a user with username and password
        /// </summary>
        /// <param name="username">Username or email</param>
        /// <param name="password">User password</param>
        /// <returns>AuthResult containing success status and user information</returns>
        public async Task<AuthResult> AuthenticateAsync(string username, string password)
        {
            // The same input is tried first as a user name and then as an email, so a user name
            // that equals another account's email resolves to the user name match.
            var user = await _userManager.FindByNameAsync(username);

            // If not found by username, try by email
            if (user == null)
            {
                user = await _userManager.FindByEmailAsync(username);
            }

            if (user == null)
            {
                // Unknown accounts get the same message as a wrong password, so callers cannot
                // tell which part failed.
                return new AuthResult { Succeeded = false, ErrorMessage = "Invalid username or password" };
            }

            var lockoutSupported = _userManager.SupportsUserLockout;
            // Lockout is checked before the password, so a locked account is refused even with the
            // correct password and no further failures are counted.
            if (lockoutSupported && await _userManager.IsLockedOutAsync(user))
            {
                return new AuthResult { Succeeded = false, ErrorMessage = "Account is locked out" };
            }

            var passwordValid = await _userManager.CheckPasswordAsync(user, password);
            if (!passwordValid)
            {
                if (lockoutSupported)
                {
                    // Each wrong password adds to the failed-access count, which can lock the
                    // account once the Identity lockout threshold is reached.
                    await _userManager.AccessFailedAsync(user);
                }
                return new AuthResult { Succeeded = false, ErrorMessage = "Invalid username or password" };
            }

            if (lockoutSupported)
            {
                // The failure count is cleared only after a correct password, so earlier failures
                // do not carry over into later attempts.
                await _userManager.ResetAccessFailedCountAsync(user);
            }

            // Check if user is ZallelorUser and active
            bool isActive = true;
            // ZallelorUser is read directly; any other user type is checked by reflection for a bool
            // IsActive, and a type without one is treated as active.
            if (user is ZallelorUser zallelorUser)
            {
                isActive = zallelorUser.IsActive;
            }
            else
            {
                // Try to get IsActive property via reflection
                var isActiveProperty = user.GetType().GetProperty("IsActive");
                if (isActiveProperty != null)
                {
                    var propValue = isActiveProperty.GetValue(user);
                    // A property named IsActive that is not a bool, or a nullable one holding
                    // null, leaves the account active.
                    if (propValue is bool boolValue)
                    {
                        isActive = boolValue;
                    }
                }
            }

            // The disabled check comes after the password check and the failure reset, so a
            // disabled account still has its failure count cleared when the right password is
            // given.
            if (!isActive)
            {
                return new AuthResult { Succeeded = false, ErrorMessage = "Account is disabled" };
            }

            // Set LastLoginAt for ZallelorUser or try to set via reflection
            if (user is ZallelorUser zallelorUserForLogin)
            {
                zallelorUserForLogin.LastLoginAt = DateTimeOffset.UtcNow;
                // LastLoginAt is written before the cookie is issued, so a disabled or failed
                // login never changes it.
                await _userManager.UpdateAsync(user);
            }
            else
            {
                // Try to set LastLoginAt via reflection
                var lastLoginProperty = user.GetType().GetProperty("LastLoginAt");
                // Only a writable DateTimeOffset property is set; a nullable DateTimeOffset or
                // DateTime property is skipped without error.
                if (lastLoginProperty != null && lastLoginProperty.PropertyType == typeof(DateTimeOffset) && lastLoginProperty.CanWrite)
                {
                    lastLoginProperty.SetValue(user, DateTimeOffset.UtcNow);
                    await _userManager.UpdateAsync(user);
                }
            }

            // Sign in the user
            var principal = await CreateClaimsPrincipalForUserAsync(user);
            // Sign-in here is always persistent, unlike SignInAsync, which defaults to a session
            // cookie.
            await _signInManager.SignInWithClaimsAsync(user, true, principal.Claims);

            // This expiration is computed from the options for the result only; the cookie's own
            // lifetime is set by the Identity cookie configuration.
            var expiration = DateTime.UtcNow.AddMinutes(_options.ExpirationMinutes);

            // Only set User if TUser is ZallelorUser, otherwise create a ZallelorUser from available properties
            ZallelorUser? resultUser = user as ZallelorUser;
            // Callers always get a ZallelorUser; for other user types a copy is built from matching
            // properties.
            if (resultUser == null)
            {
                // IsActive is set to true here because the disabled check above has already
                // passed.
                resultUser = new ZallelorUser
                {
                    Id = user.Id,
                    UserName = user.UserName,
                    Email = user.Email,
                    IsActive = true // Default to active
                };
                // Copy any additional properties available in IdentityUser
                CopyCommonProperties(user, resultUser);
            }

            return new AuthResult
            {
                Succeeded = true,
                User = resultUser,
                Expiration = expiration,
                AdditionalData = new Dictionary<string, string>
                {
                    ["auth_type"] = "Cookie"
                }
            };
        }

        /// <summary>
        /// Generate a token for the user (not used in cookie auth, but required by interface)
        /// </summary>
        /// <param name="user">User to generate token for</param>
        /// <returns>A random GUID string since cookie auth doesn't use tokens</returns>
        public async Task<string> GenerateTokenAsync(ZallelorUser user)
        {
            // Cookie authentication doesn't use tokens
            return await Task.FromResult(Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Creates a ClaimsPrincipal for the specified ZallelorUser
        /// </summary>
        /// <param name="user">The user to create claims for</param>
        /// <returns>A ClaimsPrincipal with user claims and roles</returns>
        public async Task<ClaimsPrincipal> CreateClaimsPrincipalAsync(ZallelorUser user)
        {
            // Convert to TUser type if possible
            var userOfTType = user as TUser;
            // The lookup by Id is needed when the given ZallelorUser is not itself a TUser, so roles,
            // stored claims and permissions can be read through the typed UserManager.
            TUser tUser;
            
            if (userOfTType != null)
            {
                tUser = userOfTType;
            }
            else
            {
                // Try to find the user by ID
                var foundUser = await _userManager.FindByIdAsync(user.Id);
                if (foundUser == null)
                {
                    // When no stored user matches, the principal has only the identity and name
                    // claims, with no roles or permissions.
                    return CreateDefaultClaimsPrincipal(user);
                }
                tUser = foundUser;
            }
            return await CreateClaimsPrincipalForUserAsync(tUser);
        }

        /// <summary>
        /// Creates claims principal for a specific user type
        /// </summary>
        /// <param name="user">The user entity</param>
        /// <returns>ClaimsPrincipal with all user claims</returns>
        private async Task<ClaimsPrincipal> CreateClaimsPrincipalForUserAsync(TUser user)
        {
            // Null user names and emails become empty strings so every principal carries these
            // three claims.
            var claims = new List<System.Security.Claims.Claim>
            {
                new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.NameIdentifier, user.Id),
                new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Name, user.UserName ?? string.Empty),
                new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Email, user.Email ?? string.Empty)
            };

            // Add claims for FirstName and LastName if available
            if (user is ZallelorUser zallelorUser)
            {
                claims.Add(new System.Security.Claims.Claim("firstName", zallelorUser.FirstName ?? string.Empty));
                claims.Add(new System.Security.Claims.Claim("lastName", zallelorUser.LastName ?? string.Empty));
            }
            else
            {
                // Try to get these properties via reflection
                var firstNameProperty = user.GetType().GetProperty("FirstName");
                // Name claims are added only when the property exists, so users without FirstName
                // or LastName get no such claims rather than empty ones.
                if (firstNameProperty != null)
                {
                    var firstNameValue = firstNameProperty.GetValue(user) as string;
                    claims.Add(new System.Security.Claims.Claim("firstName", firstNameValue ?? string.Empty));
                }

                var lastNameProperty = user.GetType().GetProperty("LastName");
                if (lastNameProperty != null)
                {
                    var lastNameValue = lastNameProperty.GetValue(user) as string;
                    claims.Add(new System.Security.Claims.Claim("lastName", lastNameValue ?? string.Empty));
                }
            }

            // Get user claims from UserManager
            var userClaims = await _userManager.GetClaimsAsync(user);
            // Stored claims are appended after the built-in ones, so a stored claim of the same
            // type appears as a second value rather than replacing it.
            claims.AddRange(userClaims);

            // Get user roles
            var roles = await _userManager.GetRolesAsync(user);
            foreach (var role in roles)
            {
                claims.Add(new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Role, role));
            }

            // Get user permissions
            var permissions = await _userService.GetEffectivePermissionsAsync(user.Id);
            foreach (var permission in permissions)
            {
                // One claim is added per effective permission, keyed "permission" with the
                // permission's name.
                claims.Add(new System.Security.Claims.Claim("permission", permission.Name));
            }

            // The identity uses the Identity application scheme so it matches the cookie that
            // SignInWithClaimsAsync writes.
            var identity = new System.Security.Claims.ClaimsIdentity(claims, Microsoft.AspNetCore.Identity.IdentityConstants.ApplicationScheme);
            return new ClaimsPrincipal(identity);
        }

        /// <summary>
        /// Creates a default ClaimsPrincipal when concrete user type is not available
        /// </summary>
        /// <param name="user">ZallelorUser base type</param>
        /// <returns>Basic ClaimsPrincipal with user claims</returns>
        private System.Security.Claims.ClaimsPrincipal CreateDefaultClaimsPrincipal(ZallelorUser user)
        {
            var claims = new List<System.Security.Claims.Claim>
            {
                new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.NameIdentifier, user.Id),
                new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Name, user.UserName ?? string.Empty),
                new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Email, user.Email ?? string.Empty),
                new System.Security.Claims.Claim("firstName", user.FirstName ?? string.Empty),
                new System.Security.Claims.Claim("lastName", user.LastName ?? string.Empty)
            };

            var identity = new System.Security.Claims.ClaimsIdentity(claims, Microsoft.AspNetCore.Identity.IdentityConstants.ApplicationScheme);
            return new System.Security.Claims.ClaimsPrincipal(identity);
        }

        /// <summary>
        /// Sign in a user to create an authentication cookie using ASP.NET Core Identity
        /// </summary>
        /// <param name="user">User to sign in (must be of type TUser)</param>
        /// <param name="isPersistent">Whether the cookie should be persistent</param>
        /// <returns>Task representing the asynchronous operation</returns>
        public async Task SignInAsync(ZallelorUser user, bool isPersistent = false)
        {
            // Convert ZallelorUser to TUser if needed
            var userOfTType = user as TUser;
            TUser tUser;
            
            if (userOfTType != null)
            {
                tUser = userOfTType;
            }
            else
            {
                var foundUser = await _userManager.FindByIdAsync(user.Id);
                if (foundUser == null)
                {
                    // Unlike CreateClaimsPrincipalAsync, signing in needs a stored user, so a
                    // missing one throws instead of falling back.
                    throw new InvalidOperationException($"Could not find user of type {typeof(TUser).Name} with ID {user.Id}");
                }
                tUser = foundUser;
            }

            var principal = await CreateClaimsPrincipalForUserAsync(tUser);
            // Here the cookie is written before LastLoginAt is updated, the reverse of
            // AuthenticateAsync, so a failed update still leaves the user signed in.
            await _signInManager.SignInWithClaimsAsync(tUser, isPersistent, principal.Claims);
            
            // Update last login time
            if (tUser is ZallelorUser zallelorUser)
            {
                zallelorUser.LastLoginAt = DateTimeOffset.UtcNow;
                await _userManager.UpdateAsync(tUser);
            }
            else
            {
                var lastLoginProperty = tUser.GetType().GetProperty("LastLoginAt");
                if (lastLoginProperty != null && lastLoginProperty.PropertyType == typeof(DateTimeOffset) && lastLoginProperty.CanWrite)
                {
                    lastLoginProperty.SetValue(tUser, DateTimeOffset.UtcNow);
                    await _userManager.UpdateAsync(tUser);
                }
            }
        }

        /// <summary>
        /// Sign out the current user using ASP.NET Core Identity
        /// </summary>
        /// <returns>Task representing the asynchronous operation</returns>
        public async Task SignOutAsync()
        {
            await _signInManager.SignOutAsync();
        }

        /// <summary>
        /// Validate a token (not used in cookie auth, but required by interface)
        /// </summary>
        /// <param name="token">Token to validate</param>
        /// <returns>False since cookie auth doesn't use tokens</returns>
        public Task<bool> ValidateTokenAsync(string token)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Copies common properties between user types using reflection
        /// </summary>
        /// <param name="source">Source user object</param>
        /// <param name="destination">Destination ZallelorUser object</param>
        private void CopyCommonProperties(TUser source, ZallelorUser destination)
        {
            var sourceProperties = source.GetType().GetProperties();
            var destProperties = typeof(ZallelorUser).GetProperties();

            foreach (var sourceProp in sourceProperties)
            {
                // A property is copied only when a writable ZallelorUser property has the same name
                // and exactly the same type.
                var destProp = destProperties.FirstOrDefault(p => 
                    p.Name == sourceProp.Name && 
                    p.PropertyType == sourceProp.PropertyType && 
                    p.CanWrite);

                if (destProp != null)
                {
                    var value = sourceProp.GetValue(source);
                    // Values are copied as they stand, so reference-type properties end up shared
                    // between the source and the ZallelorUser.
                    destProp.SetValue(destination, value);
                }
            }
        }
    }

    /// <summary>
    /// Cookie authentication service implementation with default Zallelor types
    /// </summary>
    public class CookieAuthService : CookieAuthService<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CookieAuthService"/> class
        /// </summary>
        /// <param name="userManager">ASP.NET Core Identity UserManager</param>
        /// <param name="signInManager">ASP.NET Core Identity SignInManager</param>
        /// <param name="userService">Service for user management operations</param>
        /// <param name="options">Cookie authentication options</param>
        public CookieAuthService(
            UserManager<ZallelorUser> userManager,
            SignInManager<ZallelorUser> signInManager,
            IUserService userService,
            IOptions<CookieAuthOptions> options)
            : base(userManager, signInManager, userService, options)
        {
        }
    }
}

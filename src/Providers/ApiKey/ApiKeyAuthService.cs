using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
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

namespace Zallelor.Auth.Providers.ApiKey
{
    /// <summary>
    /// API key authentication service implementation with complete type abstraction support
    /// </summary>
    /// <typeparam name="TContext">Type of the DbContext</typeparam>
    /// <typeparam name="TUser">Type of the user entity (must inherit from IdentityUser)</typeparam>
    /// <typeparam name="TRole">Type of the role entity (must inherit from IdentityRole)</typeparam>
    /// <typeparam name="TPermission">Type of the permission entity</typeparam>
    /// <typeparam name="TApiKey">Type of the API key entity</typeparam>
    public class ApiKeyAuthService<TContext, TUser, TRole, TPermission, TApiKey> : IAuthService
        where TContext : Microsoft.EntityFrameworkCore.DbContext
        where TUser : IdentityUser, new()
        where TRole : IdentityRole, new()
        where TPermission : class, new()
        where TApiKey : class, new()
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly UserManager<TUser> _userManager;
        private readonly IUserService _userService;
        private readonly ApiKeyOptions _options;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApiKeyAuthService{TContext, TUser, TRole, TPermission, TApiKey}"/> class.
        /// </summary>
        /// <param name="httpContextAccessor">HTTP context accessor for accessing current request</param>
        /// <param name="userManager">ASP.NET Core Identity UserManager for the user type</param>
        /// <param name="userService">Service for user management operations</param>
        /// <param name="options">API key options</param>
        public ApiKeyAuthService(
            IHttpContextAccessor httpContextAccessor,
            UserManager<TUser> userManager,
            IUserService userService,
            IOptions<ApiKeyOptions> options)
        {
            _httpContextAccessor = httpContextAccessor;
            _userManager = userManager;
            _userService = userService;
            _options = options.Value;
        }

        /// <summary>
        /// Authenticate a user with an API key
        /// </summary>
        /// <param name="apiKey">The API key to validate</param>
        /// <param name="_">Unused parameter (required by interface)</param>
        /// <returns>AuthResult containing success status and user information</returns>
        public async Task<AuthResult> AuthenticateAsync(string apiKey, string _)
        {
            // The key entity is returned only when the user service accepts the key; a null result
            // covers both unknown and rejected keys.
            var apiKeyEntity = await _userService.ValidateApiKeyAsync(apiKey);
            if (apiKeyEntity == null)
            {
                return new AuthResult { Succeeded = false, ErrorMessage = "Invalid API key" };
            }

            var user = apiKeyEntity.User;
            // A key whose user is missing is reported as a disabled account, not as an invalid
            // key.
            if (user == null || !user.IsActive)
            {
                return new AuthResult { Succeeded = false, ErrorMessage = "Account is disabled" };
            }

            // Update last used time
            apiKeyEntity.LastUsedAt = DateTimeOffset.UtcNow;

            // Set identity for API key authentication
            if (_httpContextAccessor.HttpContext != null)
            {
                // The principal is attached only when there is a current request; outside a
                // request the result succeeds but no identity is set.
                var principal = await CreateClaimsPrincipalAsync(user);
                // Replacing HttpContext.User makes the key's user the current user for the rest of
                // this request only; nothing is persisted between requests.
                _httpContextAccessor.HttpContext.User = principal;
            }

            // No expiration is set because an API key result does not describe a session.
            return new AuthResult
            {
                Succeeded = true,
                User = user,
                AdditionalData = new Dictionary<string, string>
                {
                    ["auth_type"] = "ApiKey",
                    ["api_key_name"] = apiKeyEntity.Name
                }
            };
        }

        /// <summary>
        /// Generate a token for the user (not used in API key auth, but required by interface)
        /// </summary>
        /// <param name="user">User to generate token for</param>
        /// <returns>Empty string since API key auth doesn't generate tokens</returns>
        public Task<string> GenerateTokenAsync(ZallelorUser user)
        {
            // An empty string, not a token, tells callers that this service issues none.
            return Task.FromResult(string.Empty);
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
                    // Without a stored user the principal has only identity, name and auth_type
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
            var claims = new List<System.Security.Claims.Claim>
            {
                new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.NameIdentifier, user.Id),
                new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Name, user.UserName ?? string.Empty),
                new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Email, user.Email ?? string.Empty),
                new System.Security.Claims.Claim("auth_type", "ApiKey")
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
            // type adds a second value.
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

            // A non-empty authentication type makes the identity count as authenticated.
            var identity = new System.Security.Claims.ClaimsIdentity(claims, "ApiKey"); // Using ApiKey scheme instead of Cookies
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
                new System.Security.Claims.Claim("lastName", user.LastName ?? string.Empty),
                new System.Security.Claims.Claim("auth_type", "ApiKey")
            };

            var identity = new System.Security.Claims.ClaimsIdentity(claims, "ApiKey");
            return new System.Security.Claims.ClaimsPrincipal(identity);
        }

        /// <summary>
        /// API key authentication doesn't use sign in (no-op for interface compatibility)
        /// </summary>
        /// <param name="user">User (unused)</param>
        /// <param name="isPersistent">Persistence flag (unused)</param>
        /// <returns>Completed task</returns>
        public Task SignInAsync(ZallelorUser user, bool isPersistent = false)
        {
            // API key authentication doesn't use sign in
            return Task.CompletedTask;
        }

        /// <summary>
        /// API key authentication doesn't use sign out (no-op for interface compatibility)
        /// </summary>
        /// <returns>Completed task</returns>
        public Task SignOutAsync()
        {
            // API key authentication doesn't use sign out
            return Task.CompletedTask;
        }

        /// <summary>
        /// Validate an API key
        /// </summary>
        /// <param name="apiKey">The API key to validate</param>
        /// <returns>True if API key is valid, false otherwise</returns>
        public async Task<bool> ValidateTokenAsync(string apiKey)
        {
            // This checks the key alone; unlike AuthenticateAsync it does not require the key's
            // user to exist or be active.
            return await _userService.ValidateApiKeyAsync(apiKey) != null;
        }
    }

    /// <summary>
    /// API key authentication service implementation with default Zallelor types
    /// </summary>
    public class ApiKeyAuthService : ApiKeyAuthService<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ApiKeyAuthService"/> class
        /// </summary>
        /// <param name="httpContextAccessor">HTTP context accessor</param>
        /// <param name="userManager">ASP.NET Core Identity UserManager</param>
        /// <param name="userService">Service for user management operations</param>
        /// <param name="options">API key options</param>
        public ApiKeyAuthService(
            IHttpContextAccessor httpContextAccessor,
            UserManager<ZallelorUser> userManager,
            IUserService userService,
            IOptions<ApiKeyOptions> options)
            : base(httpContextAccessor, userManager, userService, options)
        {
        }
    }

    /// <summary>
    /// Generic version of API key authentication service with custom user type
    /// </summary>
    /// <typeparam name="TUser">Custom user type that inherits from IdentityUser</typeparam>
    public class ApiKeyAuthService<TUser> : ApiKeyAuthService<ZallelorAuthDbContext, TUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>
        where TUser : IdentityUser, new()
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ApiKeyAuthService{TUser}"/> class
        /// </summary>
        /// <param name="httpContextAccessor">HTTP context accessor</param>
        /// <param name="userManager">ASP.NET Core Identity UserManager</param>
        /// <param name="userService">Service for user management operations</param>
        /// <param name="options">API key options</param>
        public ApiKeyAuthService(
            IHttpContextAccessor httpContextAccessor,
            UserManager<TUser> userManager,
            IUserService userService,
            IOptions<ApiKeyOptions> options)
            : base(httpContextAccessor, userManager, userService, options)
        {
        }
    }
}

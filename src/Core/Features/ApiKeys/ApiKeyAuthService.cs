using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Features.Auth;
using Zallelor.Auth.Core.Features.Auth.Interfaces;
using Zallelor.Auth.Core.Features.Users;
using Zallelor.Auth.Data.Context;
using System.Security.Claims;

namespace Zallelor.Auth.Core.Features.ApiKeys;

/// <summary>
/// Authenticates machine clients by API key. On success it puts a claims principal for the key's
/// owner on the current request.
/// </summary>
public class ApiKeyAuthService<TContext, TUser, TRole, TPermission, TApiKey> : IAuthService
        where TContext : DbContext
        where TUser : IdentityUser, new()
        where TRole : IdentityRole, new()
        where TPermission : class, new()
        where TApiKey : class, new()
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly UserManager<TUser> _userManager;
    private readonly IUserService _userService;
    private readonly ApiKeyOptions _options;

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
    /// The second parameter is ignored, and the key is the only credential.
    /// </summary>
    public async Task<Auth.AuthResult> AuthenticateAsync(string apiKey, string _)
    {
        // Validate the API key
        ZallelorApiKey? apiKeyEntity = await _userService.ValidateApiKeyAsync(apiKey);
        if (apiKeyEntity == null)
        {
            return new Auth.AuthResult { Succeeded = false, ErrorMessage = "Invalid API key" };
        }

        // Get the user associated with the API key
        ZallelorUser? user = apiKeyEntity.User ?? (apiKeyEntity.UserId == null ? null : await _userService.FindByIdAsync(apiKeyEntity.UserId));
        // A key without an owner is treated the same as a disabled account.
        if (user == null || !user.IsActive)
        {
            return new Auth.AuthResult { Succeeded = false, ErrorMessage = "Account is disabled" };
        }

        // Update last used timestamp
        apiKeyEntity.LastUsedAt = DateTimeOffset.UtcNow;

        // Create a claims principal for the user and store it in the HttpContext
        // This is important for API key auth to work correctly with other authorization mechanisms
        if (_httpContextAccessor.HttpContext != null)
        {
            ClaimsPrincipal principal = await CreateClaimsPrincipalAsync(user);
            // Replacing HttpContext.User makes role and permission checks later in the request see
            // the key owner's claims.
            _httpContextAccessor.HttpContext.User = principal;
        }

        return new Auth.AuthResult
        {
            Succeeded = true,
            User = user,
            AdditionalData = new Dictionary<string, string>
            {
                { "auth_type", "ApiKey" },
                { "api_key_name", apiKeyEntity.Name }
            }
        };
    }

    public Task<string> GenerateTokenAsync(ZallelorUser user)
    {
        // API keys don't use session tokens, they authenticate directly with each request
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
        // The "auth_type" claim lets later code tell API-key principals from interactive ones.
        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.NameIdentifier, user.Id),
            new Claim(ClaimTypes.Name, user.UserName ?? string.Empty),
            new Claim(ClaimTypes.Email, user.Email ?? string.Empty),
            new Claim("auth_type", "ApiKey")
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
            // Try to get properties via reflection for non-ZallelorUser types
            System.Reflection.PropertyInfo? firstNameProperty = user.GetType().GetProperty("FirstName");
            // Unlike the OpenID service, a missing name property adds no claim at all, not an
            // empty one.
            if (firstNameProperty != null)
            {
                string? value = firstNameProperty.GetValue(user) as string;
                claims.Add(new Claim("firstName", value ?? string.Empty));
            }

            System.Reflection.PropertyInfo? lastNameProperty = user.GetType().GetProperty("LastName");
            if (lastNameProperty != null)
            {
                string? value = lastNameProperty.GetValue(user) as string;
                claims.Add(new Claim("lastName", value ?? string.Empty));
            }
        }

        // Add custom claims using UserManager
        IList<Claim> userClaims = await _userManager.GetClaimsAsync(user);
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

        // The "ApiKey" authentication type makes IsAuthenticated true for the identity.
        ClaimsIdentity identity = new ClaimsIdentity(claims, "ApiKey");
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
            new Claim("lastName", user.LastName ?? string.Empty),
            new Claim("auth_type", "ApiKey")
        };

        ClaimsIdentity identity = new ClaimsIdentity(claims, "ApiKey");
        return new ClaimsPrincipal(identity);
    }

    public Task SignInAsync(ZallelorUser user, bool isPersistent = false)
    {
        // API keys don't have an interactive sign-in flow
        // We just validate the key and set the user on the context
        return Task.CompletedTask;
    }

    public Task SignOutAsync()
    {
        // There's no session to sign out from with API key authentication
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks only that the key exists. The owner's active state is not looked at here.
    /// </summary>
    public async Task<bool> ValidateTokenAsync(string apiKey)
    {
        return await _userService.ValidateApiKeyAsync(apiKey) != null;
    }
}

public class ApiKeyAuthService<TUser> : ApiKeyAuthService<ZallelorAuthDbContext, TUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>
    where TUser : IdentityUser, new()
{
    public ApiKeyAuthService(
        IHttpContextAccessor httpContextAccessor,
        UserManager<TUser> userManager,
        IUserService userService,
        IOptions<ApiKeyOptions> options)
        : base(httpContextAccessor, userManager, userService, options)
    {
    }
}

public class ApiKeyAuthService : ApiKeyAuthService<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>
{
    public ApiKeyAuthService(
        IHttpContextAccessor httpContextAccessor,
        UserManager<ZallelorUser> userManager,
        IUserService userService,
        IOptions<ApiKeyOptions> options)
        : base(httpContextAccessor, userManager, userService, options)
    {
    }
}

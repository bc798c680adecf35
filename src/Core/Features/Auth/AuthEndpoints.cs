/*
 * Maps five HTTP endpoints under the given route prefix: login, token refresh, logout,
 * registration and the current-user lookup. Login checks the password through SignInManager,
 * rejects inactive accounts, stores the login time and then asks IAuthService for the tokens it
 * returns. Refresh works only when that same service also implements IJwtAuthService. Fields that
 * exist only on ZallelorUser (names, IsActive, timestamps) are read or set only when TUser is or
 * derives from ZallelorUser, and are empty strings otherwise.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Features.Auth.Interfaces;
using Zallelor.Auth.Core.Features.Permissions;
using Zallelor.Auth.Core.Features.Roles;
using Zallelor.Auth.Core.Features.Users;
using Zallelor.Auth.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Zallelor.Auth.Core.Endpoints;
using Zallelor.Auth.Core.Features.Auth.Models;

namespace Zallelor.Auth.Core.Features.Auth;

/// <summary>
/// Extension methods for configuring authentication and user management endpoints.
/// </summary>
public static class AuthEndpoints
{
    /// <summary>
    /// Maps authentication and user management endpoints to the application router.
    /// </summary>
    /// <typeparam name="TUser">The user type that extends IdentityUser.</typeparam>
    /// <param name="builder">The endpoint route builder.</param>
    /// <param name="routePrefix">The route prefix for the endpoints.</param>
    /// <param name="options">Configuration options for endpoints.</param>
    public static void MapAuthEndpoints<TUser>(
        this IEndpointRouteBuilder builder, 
        string routePrefix, 
        ZallelorEndpointOptions options) 
        where TUser : IdentityUser, new()
    {
        // The Username field is tried first as a user name and then as an email, so either one
        // logs in. A wrong password counts towards Identity lockout, and a locked account fails
        // the same check.
        builder.MapPost($"{routePrefix}/login", async (
                [FromBody] LoginRequest request,
                [FromServices] SignInManager<TUser> signInManager,
                [FromServices] UserManager<TUser> userManager,
                [FromServices] IAuthService authService) =>
            {
                // Check if user exists
                var user = await userManager.FindByNameAsync(request.Username)
                           ?? await userManager.FindByEmailAsync(request.Username);

                // if user is not found, is locked out or password is incorrect return unauthorized;
                // each wrong password counts towards Identity's lockout
                if (user == null || !(await signInManager.CheckPasswordSignInAsync(user, request.Password, lockoutOnFailure: true)).Succeeded)
                {
                    // Unknown user, wrong password and lockout all give the same bare 401, so the
                    // response does not show which one happened.
                    return Results.Unauthorized();
                }

                // For ZallelorUser, check if account is active
                if (user is ZallelorUser zallelorUser && !zallelorUser.IsActive)
                {
                    // This runs only after the password check passes, so a correct password for a
                    // deactivated ZallelorUser still gets 401. Other TUser types skip this check.
                    return Results.Unauthorized();
                }

                // Track user login activity (need to access ZallelorUser properties)
                var activeUser = user as ZallelorUser;
                // Only ZallelorUser has LastLoginAt, so other user types skip the update.
                if (activeUser != null)
                {
                    activeUser.LastLoginAt = DateTimeOffset.UtcNow;
                    // The timestamp is saved before tokens are requested, so it stays updated even
                    // if the token step below returns 401.
                    await userManager.UpdateAsync(user);
                }

                // Authenticate with JWT if available
                var result = await authService.AuthenticateAsync(request.Username, request.Password);
                // IAuthService authenticates again with the same username and password to produce
                // the token pair, and login fails if it does not succeed.
                if (!result.Succeeded)
                {
                    return Results.Unauthorized();
                }

                // Id, UserName and Email come from the auth service result, while the names come
                // from the user found above. Any missing value becomes an empty string.
                var response = new LoginResponse
                {
                    Token = result.Token,
                    Expiration = result.Expiration,
                    RefreshToken = result.RefreshToken,
                    RefreshTokenExpiration = result.RefreshTokenExpiration,
                    User = new UserResponse
                    {
                        Id = result.User?.Id ?? string.Empty,
                        UserName = result.User?.UserName ?? string.Empty,
                        Email = result.User?.Email ?? string.Empty,
                        FirstName = (user as ZallelorUser)?.FirstName ?? string.Empty,
                        LastName = (user as ZallelorUser)?.LastName ?? string.Empty
                    }
                };

                return Results.Ok(response);
            })
            .WithName("ZallelorLogin")
            .WithTags("Authentication");

        // Refresh token endpoint
        builder.MapPost($"{routePrefix}/refresh-token", async (
                [FromBody] RefreshTokenRequest request,
                [FromServices] IAuthService authService) =>
            {
                // An IAuthService without the JWT interface gets 400 rather than 401, because this
                // is a server setup problem and not bad credentials.
                if (authService is not IJwtAuthService jwtAuthService)
                {
                    return Results.BadRequest(new { Message = "JWT authentication is not configured" });
                }

                // The request holds only the refresh token, and the JWT service finds the user and
                // issues a new pair from it.
                var result = await jwtAuthService.RefreshTokenAsync(request.RefreshToken);
                if (!result.Succeeded)
                {
                    return Results.Unauthorized();
                }

                // Unlike login, every user field here, names included, comes from the refresh
                // result.
                var response = new LoginResponse
                {
                    Token = result.Token,
                    Expiration = result.Expiration,
                    RefreshToken = result.RefreshToken,
                    RefreshTokenExpiration = result.RefreshTokenExpiration,
                    User = new UserResponse
                    {
                        Id = result.User?.Id ?? string.Empty,
                        UserName = result.User?.UserName ?? string.Empty,
                        Email = result.User?.Email ?? string.Empty,
                        FirstName = result.User?.FirstName ?? string.Empty,
                        LastName = result.User?.LastName ?? string.Empty
                    }
                };

                return Results.Ok(response);
            })
            .WithName("ZallelorRefreshToken")
            .WithTags("Authentication");

        // Logout endpoint
        builder.MapPost($"{routePrefix}/logout", async (SignInManager<TUser> signInManager) =>
            {
                // Only the SignInManager sign-out runs, and no token service is called. The
                // endpoint has no authorization requirement, so an anonymous call also returns
                // 200.
                await signInManager.SignOutAsync();
                return Results.Ok(new { Message = "Logged out successfully" });
            })
            .WithName("ZallelorLogout")
            .WithTags("Authentication");

        // Register endpoint
        builder.MapPost($"{routePrefix}/register", async ([FromBody] RegisterRequest request,
                [FromServices] UserManager<TUser> userManager,
                [FromServices] IRoleService roleService) =>
            {
                // Check if user already exists
                var existingUser = await userManager.FindByNameAsync(request.Username) ??
                                   await userManager.FindByEmailAsync(request.Email);

                // A match on either the username or the email blocks registration. For example, a
                // new username with an email already in use still gets this 400.
                if (existingUser != null)
                {
                    return Results.BadRequest(new { Message = "Username or Email already exists" });
                }

                // Create new user
                var user = new TUser
                {
                    UserName = request.Username,
                    Email = request.Email,
                };

                // Set additional properties for ZallelorUser
                if (user is ZallelorUser zallelorUser)
                {
                    // Null names from the request are stored as empty strings.
                    zallelorUser.FirstName = request.FirstName ?? string.Empty;
                    zallelorUser.LastName = request.LastName ?? string.Empty;
                    // The account starts confirmed when confirmation is not required. For example,
                    // RequireEmailConfirmation = false gives EmailConfirmed = true.
                    zallelorUser.EmailConfirmed = !options.RequireEmailConfirmation;
                    zallelorUser.CreatedAt = DateTimeOffset.UtcNow;
                    // New accounts start active, so the login IsActive check lets them in straight
                    // away.
                    zallelorUser.IsActive = true;
                }

                // CreateAsync applies Identity's user and password validators and stores the
                // hashed password. Any validation failures go back to the caller as the Errors
                // list in a 400.
                var result = await userManager.CreateAsync(user, request.Password);
                if (!result.Succeeded)
                {
                    return Results.BadRequest(new { result.Errors });
                }

                // Add to default role if specified
                if (!string.IsNullOrEmpty(options.DefaultUserRole))
                {
                    try
                    {
                        // Only InvalidOperationException is caught, for example when the role does
                        // not exist. The user stays created and the endpoint still returns 201.
                        await userManager.AddToRoleAsync(user, options.DefaultUserRole);
                    }
                    catch (InvalidOperationException)
                    {
                        // Role might not exist, ignore
                    }
                }

                // The Location header combines routePrefix with the new Id. For example, prefix
                // "/api/auth" and Id "abc" give "/api/auth/users/abc". The password is not part of
                // the body.
                return Results.Created($"{routePrefix}/users/{user.Id}", new
                {
                    user.Id,
                    user.UserName,
                    user.Email,
                    FirstName = (user as ZallelorUser)?.FirstName ?? string.Empty,
                    LastName = (user as ZallelorUser)?.LastName ?? string.Empty
                });
            })
            .WithName("ZallelorRegister")
            .WithTags("Authentication");

        // Current user endpoint with permissions
        builder.MapGet($"{routePrefix}/me", async (HttpContext context,
                [FromServices] UserManager<TUser> userManager,
                [FromServices] IUserService userService) =>
            {
                // The route also requires authorization, and this check still turns a principal
                // with no authenticated identity into 401.
                if (context.User.Identity?.IsAuthenticated != true)
                {
                    return Results.Unauthorized();
                }

                // The user id comes from the NameIdentifier claim. A token without that claim gets
                // 401 and is not looked up.
                var userId = context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
                if (string.IsNullOrEmpty(userId))
                {
                    return Results.Unauthorized();
                }

                // A valid claim whose user no longer exists in the store gives 404 rather than
                // 401.
                var user = await userManager.FindByIdAsync(userId);
                if (user == null)
                {
                    // From here the roles come from UserManager and the effective permissions from
                    // IUserService by the same id. Only Id, Name, Description and Category are
                    // returned for each permission.
                    return Results.NotFound();
                }

                // Get roles
                var roles = await userManager.GetRolesAsync(user);

                // Get effective permissions
                var permissions = await userService.GetEffectivePermissionsAsync(userId);

                // Return user information with permissions
                return Results.Ok(new
                {
                    Id = user.Id,
                    Username = user.UserName,
                    Email = user.Email,
                    FirstName = (user as ZallelorUser)?.FirstName ?? string.Empty,
                    LastName = (user as ZallelorUser)?.LastName ?? string.Empty,
                    Roles = roles,
                    Permissions = permissions.Select(p => new
                    {
                        p.Id,
                        p.Name,
                        p.Description,
                        p.Category
                    })
                });
            })
            .WithName("ZallelorGetCurrentUser")
            .WithTags("Authentication")
            .RequireAuthorization();
    }
}

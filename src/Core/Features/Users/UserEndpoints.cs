/*
 * Exposes HTTP endpoints for administering Identity users: listing, viewing, creating, updating
 * and deleting accounts, and managing their roles and permissions. Reads go through IUserService,
 * while writes go through the Identity UserManager for the host's TUser type. Profile and activity
 * fields are only read or written when TUser is a ZallelorUser. Every route is guarded by the
 * private policy helper at the end, which passes callers in the Admin role or holding one of the
 * listed "permission" claims.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using System.Security.Claims;
using Zallelor.Auth.Core.Endpoints;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Models;

namespace Zallelor.Auth.Core.Features.Users;

public static class UserEndpoints
{
    /// <summary>
    /// Registers all routes under "{routePrefix}/users". TUser needs a parameterless constructor
    /// because the create endpoint builds the user with new TUser.
    /// </summary>
    public static void MapUserEndpoints<TUser>(this IEndpointRouteBuilder builder, string routePrefix, ZallelorEndpointOptions options) where TUser : IdentityUser, new()
    {
        var group = builder.MapGroup($"{routePrefix}/users")
            .WithTags("User Management");

        // When this option is set, the group policy is applied on top of each endpoint's own
        // policy, and a caller must satisfy both. For example, a caller holding only Users:Create
        // passes the group check but gets 403 on GET /, which needs Users:View.
        if (options.RequireAuthorizationForUserEndpoints)
        {
            group.RequireAuthorization(policy => policy.RequireAdminRoleOrPermissions("Users:View", "Users:Create", "Users:Edit", "Users:Delete"));
        }

        // Get all users
        group.MapGet("/", async (
            [FromServices] IUserService userService,
            int limit = 100,
            int offset = 0) =>
        {
            // The limit and offset come from the query string and default to 100 and 0. They are
            // passed to the service without any bounds check here.
            var users = await userService.GetAllUsersAsync(limit, offset);
            // Null first and last names are sent as empty strings, so clients always get a string
            // for those fields.
            return Results.Ok(users.Select(u => new
            {
                u.Id,
                u.UserName,
                u.Email,
                FirstName = u.FirstName ?? string.Empty,
                LastName = u.LastName ?? string.Empty,
                IsActive = u.IsActive,
                CreatedAt = u.CreatedAt,
                LastLoginAt = u.LastLoginAt
            }));
        })
        .WithName("ZallelorGetAllUsers")
        .RequireAuthorization(policy => policy.RequireAdminRoleOrPermissions("Users:View"));

        // Get user by id
        group.MapGet("/{id}", async (
            string id,
            [FromServices] IUserService userService) =>
        {
            // The existence check comes first, so an unknown id returns 404 and the role and
            // permission lookups are never run for it.
            var user = await userService.FindByIdAsync(id);
            if (user == null)
                return Results.NotFound();

            var roles = await userService.GetRolesAsync(id);
            // These are effective permissions as computed by the service. Each one is reduced to
            // its id, name, description and category in the response.
            var permissions = await userService.GetEffectivePermissionsAsync(id);

            return Results.Ok(new
            {
                user.Id,
                user.UserName,
                user.Email,
                FirstName = user.FirstName ?? string.Empty,
                LastName = user.LastName ?? string.Empty,
                IsActive = user.IsActive,
                CreatedAt = user.CreatedAt,
                LastLoginAt = user.LastLoginAt,
                Roles = roles,
                Permissions = permissions.Select(p => new { p.Id, Name = p.Name, p.Description, p.Category })
            });
        })
        .WithName("ZallelorGetUserById")
        .RequireAuthorization(policy => policy.RequireAdminRoleOrPermissions("Users:View"));

        // Create user
        group.MapPost("/", async (
            [FromBody] CreateUserRequest request,
            [FromServices] UserManager<TUser> userManager,
            [FromServices] IUserService userService,
            ClaimsPrincipal caller) =>
        {
            // Giving roles takes what the role endpoint asks for (Admin or Users:Edit), so the
            // create permission alone cannot hand out roles such as Admin.
            if (request.Roles is { Count: > 0 } && !caller.IsInRole("Admin") && !caller.HasClaim("permission", "Users:Edit"))
            {
                // This rule uses the same "permission" claim type and Users:Edit value that the
                // role endpoints check through the policy helper.
                return Results.Forbid();
            }

            // The email lookup runs only when no user has the requested username. A match on
            // either one rejects the request.
            var existingUser = await userManager.FindByNameAsync(request.Username) ?? 
                              await userManager.FindByEmailAsync(request.Email);
            
            if (existingUser != null)
            {
                return Results.BadRequest(new { Message = "Username or Email already exists" });
            }

            var user = new TUser
            {
                UserName = request.Username,
                Email = request.Email
            };

            // Profile fields, confirmation and active state exist only on ZallelorUser; any other
            // TUser is created with just the Identity username and email.
            if (user is ZallelorUser zallelorUser)
            {
                zallelorUser.FirstName = request.FirstName ?? string.Empty;
                zallelorUser.LastName = request.LastName ?? string.Empty;
                // Accounts created here are marked as email-confirmed and active straight away,
                // with a UTC creation time.
                zallelorUser.EmailConfirmed = true;
                zallelorUser.CreatedAt = DateTimeOffset.UtcNow;
                zallelorUser.IsActive = true;
            }

            // The password is checked and hashed by Identity here. A failure returns Identity's
            // error list, and nothing has been saved at that point.
            var result = await userManager.CreateAsync(user, request.Password);
            if (!result.Succeeded)
                return Results.BadRequest(new { Errors = result.Errors });

            // Roles are added only after the user exists. A role that cannot be added does not
            // undo the creation. The result of AddToRoleAsync is not inspected, so the 201
            // response does not say which roles were actually applied.
            if (request.Roles is { Count: > 0 })
            {
                foreach (var role in request.Roles)
                {
                    try
                    {
                        await userManager.AddToRoleAsync(user, role);
                    }
                    catch (InvalidOperationException)
                    {
                        // Role might not exist, ignore
                    }
                }
            }

            // The Location header is built from routePrefix and the new id, which matches the GET
            // "/{id}" route in this group.
            return Results.Created($"{routePrefix}/users/{user.Id}", new
            {
                user.Id,
                user.UserName,
                user.Email,
                FirstName = (user as ZallelorUser)?.FirstName ?? string.Empty,
                LastName = (user as ZallelorUser)?.LastName ?? string.Empty
            });
        })
        .WithName("ZallelorCreateUser")
        .RequireAuthorization(policy => policy.RequireAdminRoleOrPermissions("Users:Create"));

        // Update user
        group.MapPut("/{id}", async (
            string id,
            [FromBody] UpdateUserRequest request,
            [FromServices] UserManager<TUser> userManager) =>
        {
            var user = await userManager.FindByIdAsync(id);
            if (user == null)
                return Results.NotFound();

            // The uniqueness check only runs when the email actually changes. Skipping the same id
            // covers a lookup that returns the user being edited.
            if (!string.IsNullOrEmpty(request.Email) && user.Email != request.Email)
            {
                var existingUser = await userManager.FindByEmailAsync(request.Email);
                if (existingUser != null && existingUser.Id != id)
                {
                    return Results.BadRequest(new { Message = "Email already exists" });
                }
                user.Email = request.Email;
            }

            if (user is ZallelorUser updatedUser)
            {
                // Null or empty values mean "leave unchanged", so this endpoint cannot clear a
                // first or last name to empty. IsActive is only changed when the request carries a
                // value.
                if (!string.IsNullOrEmpty(request.FirstName))
                    updatedUser.FirstName = request.FirstName;
                
                if (!string.IsNullOrEmpty(request.LastName))
                    updatedUser.LastName = request.LastName;

                if (request.IsActive.HasValue)
                    updatedUser.IsActive = request.IsActive.Value;
            }

            // Profile and email changes are saved before the password step. If the password reset
            // then fails, these changes stay stored, yet the response is still 400.
            var result = await userManager.UpdateAsync(user);
            if (!result.Succeeded)
                return Results.BadRequest(new { Errors = result.Errors });

            if (!string.IsNullOrEmpty(request.Password))
            {
                // Issuing a reset token and using it straight away sets the new password without
                // needing the current one. The password rules still apply, and breaking them gives
                // a 400.
                var token = await userManager.GeneratePasswordResetTokenAsync(user);
                result = await userManager.ResetPasswordAsync(user, token, request.Password);
                if (!result.Succeeded)
                    return Results.BadRequest(new { Errors = result.Errors });
            }

            // A TUser that is not a ZallelorUser has no active flag, so IsActive is reported as
            // true for it.
            return Results.Ok(new
            {
                user.Id,
                user.UserName,
                user.Email,
                FirstName = (user as ZallelorUser)?.FirstName ?? string.Empty,
                LastName = (user as ZallelorUser)?.LastName ?? string.Empty,
                IsActive = (user as ZallelorUser)?.IsActive ?? true
            });
        })
        .WithName("ZallelorUpdateUser")
        .RequireAuthorization(policy => policy.RequireAdminRoleOrPermissions("Users:Edit"));

        // Delete user
        group.MapDelete("/{id}", async (
            string id,
            [FromServices] UserManager<TUser> userManager) =>
        {
            // A missing user gives 404. If Identity reports a failure during deletion, its error
            // list is returned as 400.
            var user = await userManager.FindByIdAsync(id);
            if (user == null)
                return Results.NotFound();

            var result = await userManager.DeleteAsync(user);
            if (!result.Succeeded)
                return Results.BadRequest(new { Errors = result.Errors });

            return Results.Ok(new { Message = "User deleted successfully" });
        })
        .WithName("ZallelorDeleteUser")
        .RequireAuthorization(policy => policy.RequireAdminRoleOrPermissions("Users:Delete"));

        // Add role to user
        group.MapPost("/{userId}/roles/{roleName}", async (
            string userId,
            string roleName,
            [FromServices] UserManager<TUser> userManager) =>
        {
            var user = await userManager.FindByIdAsync(userId);
            if (user == null)
                return Results.NotFound();

            // Identity returns a failed result when the user already has the role, and that
            // failure comes back as a 400 with its errors.
            var result = await userManager.AddToRoleAsync(user, roleName);
            if (!result.Succeeded)
                return Results.BadRequest(new { Errors = result.Errors });

            return Results.Ok(new { Message = $"Role {roleName} added to user successfully" });
        })
        .WithName("ZallelorAddUserToRole")
        .RequireAuthorization(policy => policy.RequireAdminRoleOrPermissions("Users:Edit"));

        // Remove role from user
        group.MapDelete("/{userId}/roles/{roleName}", async (
            string userId,
            string roleName,
            [FromServices] UserManager<TUser> userManager) =>
        {
            var user = await userManager.FindByIdAsync(userId);
            if (user == null)
                return Results.NotFound();

            // Removing a role the user does not hold gives a failed result, which is returned as
            // 400.
            var result = await userManager.RemoveFromRoleAsync(user, roleName);
            if (!result.Succeeded)
                return Results.BadRequest(new { Errors = result.Errors });

            return Results.Ok(new { Message = $"Role {roleName} removed from user successfully" });
        })
        .WithName("ZallelorRemoveUserFromRole")
        .RequireAuthorization(policy => policy.RequireAdminRoleOrPermissions("Users:Edit"));

        // Get user roles
        group.MapGet("/{userId}/roles", async (
            string userId,
            [FromServices] IUserService userService) =>
        {
            // Looking the user up first separates an unknown user (404) from a known user who
            // simply has no roles (an empty list).
            var user = await userService.FindByIdAsync(userId);
            if (user == null)
                return Results.NotFound();

            var roles = await userService.GetRolesAsync(userId);
            return Results.Ok(roles);
        })
        .WithName("ZallelorGetUserRoles")
        .RequireAuthorization(policy => policy.RequireAdminRoleOrPermissions("Users:View"));

        // Get user permissions
        group.MapGet("/{userId}/permissions", async (
            string userId,
            [FromServices] IUserService userService) =>
        {
            // As with roles, the user lookup lets a missing user give 404 rather than an empty
            // permission list.
            var user = await userService.FindByIdAsync(userId);
            if (user == null)
                return Results.NotFound();

            var permissions = await userService.GetEffectivePermissionsAsync(userId);
            return Results.Ok(permissions.Select(p => new { p.Id, Name = p.Name, p.Description, p.Category }));
        })
        .WithName("ZallelorGetUserPermissions")
        .RequireAuthorization(policy => policy.RequireAdminRoleOrPermissions("Users:View"));
    }

    /// <summary>
    /// Builds an OR rule: membership in the "Admin" role passes, and otherwise holding any one of
    /// the given names as a claim of type "permission" passes. Claim values are matched by exact,
    /// case-sensitive string equality, so "users:view" would not satisfy "Users:View".
    /// </summary>
    private static AuthorizationPolicyBuilder RequireAdminRoleOrPermissions(this AuthorizationPolicyBuilder builder, params string[] permissionNames)
    {
        return builder.RequireAssertion(context => 
            context.User.IsInRole("Admin") || 
            permissionNames.Any(perm => context.User.HasClaim(c => c.Type == "permission" && c.Value == perm))
        );
    }
}

/*
 * Registers a minimal-API route group for role management under the given prefix: listing,
 * reading, creating, updating and deleting roles, plus adding, removing and listing a role's
 * permissions and listing a role's users. Reads, deletes and permission changes go through
 * IRoleService, while create and update use Identity's RoleManager directly. Every endpoint
 * attaches its own "permission" claim policy, and the options flag can add a group-wide policy as
 * well. Roles flagged IsSystem are refused for update, delete and permission changes, but can
 * still be read.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Endpoints;
using Zallelor.Auth.Core.Models;

namespace Zallelor.Auth.Core.Features.Roles;

public static class RoleEndpoints
{
    public static void MapRoleEndpoints(this IEndpointRouteBuilder builder, string routePrefix, ZallelorEndpointOptions options)
    {
        // With a prefix of "/api/auth", every route below sits under "/api/auth/roles", and the
        // same prefix is reused to build the Location header on create.
        var group = builder.MapGroup($"{routePrefix}/roles")
            .WithTags("Role Management");

        // When the flag is off, only the per-endpoint policies apply; they are attached
        // unconditionally, so the endpoints are never anonymous either way.
        if (options.RequireAuthorizationForRoleEndpoints)
        {
            // RequireClaim with several values passes if the caller has a "permission" claim equal
            // to any one of them. When this group policy is present, it and the endpoint's policy
            // must both pass: a caller holding only "Roles:Create" clears this check but is still
            // rejected by the GET endpoints, which need "Roles:View" or "Admin".
            group.RequireAuthorization(policy =>
                policy.RequireClaim("permission", "Roles:View", "Roles:Create", "Roles:Edit", "Roles:Delete", "Admin"));
        }

        // GET {routePrefix}/roles - Get all roles
        group.MapGet("/", async (IRoleService roleService) =>
        {
            var roles = await roleService.GetAllAsync();
            // The projection limits the JSON to these six fields rather than serialising the whole
            // role entity.
            var roleList = roles.Select(r => new
            {
                r.Id,
                r.Name,
                r.Description,
                r.IsDefault,
                r.IsSystem,
                r.CreatedAt
            });
            return Results.Ok(roleList);
        })
        .WithName("ZallelorGetAllRoles")
        .RequireAuthorization(policy => policy.RequireClaim("permission", "Roles:View", "Admin"));

        // GET {routePrefix}/roles/{id} - Get role by ID
        group.MapGet("/{id}", async (string id, [FromServices] IRoleService roleService) =>
        {
            var role = await roleService.FindByIdAsync(id);
            // Returning 404 first avoids querying permissions for a role that does not exist.
            if (role == null)
            {
                return Results.NotFound();
            }

            var permissions = await roleService.GetPermissionsAsync(id);
            return Results.Ok(new
            {
                role.Id,
                role.Name,
                role.Description,
                role.IsDefault,
                role.IsSystem,
                role.CreatedAt,
                Permissions = permissions.Select(p => new { p.Id, p.Name, p.Description, p.Category })
            });
        })
        .WithName("ZallelorGetRoleById")
        .RequireAuthorization(policy => policy.RequireClaim("permission", "Roles:View", "Admin"));

        // POST {routePrefix}/roles - Create role
        group.MapPost("/", async ([FromBody] CreateRoleRequest request,
            [FromServices] RoleManager<ZallelorRole> roleManager,
            [FromServices] IRoleService roleService) =>
        {
            // Check if role already exists
            var existingRole = await roleManager.FindByNameAsync(request.Name);
            // A name that is already taken is rejected with 400 before any entity is built.
            if (existingRole != null)
            {
                return Results.BadRequest(new { error = "Role already exists" });
            }

            // IsSystem is forced to false, so this endpoint can never create a protected role; a
            // missing description becomes an empty string and a missing IsDefault becomes false.
            var role = new ZallelorRole
            {
                Name = request.Name,
                NormalizedName = request.Name.ToUpper(),
                Description = request.Description ?? string.Empty,
                CreatedAt = DateTimeOffset.UtcNow,
                IsDefault = request.IsDefault ?? false,
                IsSystem = false
            };

            // Identity validation or store errors are returned as the IdentityError list; no
            // permissions are attached in that case.
            var result = await roleManager.CreateAsync(role);
            if (!result.Succeeded)
            {
                return Results.BadRequest(new { errors = result.Errors });
            }

            // Add permissions if specified
            if (request.Permissions is { Count: > 0 })
            {
                // Names are added one by one in list order and the boolean result of each call is
                // not checked, so the response is still 201 when a name fails to attach.
                foreach (var permissionName in request.Permissions)
                {
                    await roleService.AddPermissionByNameAsync(role.Id, permissionName);
                }
            }

            // Only the role itself is echoed back; the body carries no permission list.
            return Results.Created($"{routePrefix}/roles/{role.Id}", new
            {
                role.Id,
                role.Name,
                role.Description,
                role.IsDefault,
                role.IsSystem
            });
        })
        .WithName("ZallelorCreateRole")
        .RequireAuthorization(policy => policy.RequireClaim("permission", "Roles:Create", "Admin"));

        // PUT {routePrefix}/roles/{id} - Update role
        group.MapPut("/{id}", async (
            string id,
            [FromBody] UpdateRoleRequest request,
            [FromServices] RoleManager<ZallelorRole> roleManager) =>
        {
            var role = await roleManager.FindByIdAsync(id);
            if (role == null)
            {
                return Results.NotFound();
            }

            // The system check runs after the lookup, so an unknown id gives 404 and a known
            // system role gives 400.
            if (role.IsSystem)
            {
                return Results.BadRequest(new { error = "System roles cannot be modified" });
            }

            // A null or empty description leaves the stored one unchanged, so this endpoint cannot
            // clear a description; the role's name is never changed here.
            if (!string.IsNullOrEmpty(request.Description))
                role.Description = request.Description;
            // Only a supplied IsDefault overwrites the current value; omitting it keeps the
            // existing flag.
            if (request.IsDefault.HasValue)
                role.IsDefault = request.IsDefault.Value;

            var result = await roleManager.UpdateAsync(role);
            if (!result.Succeeded)
            {
                return Results.BadRequest(new { errors = result.Errors });
            }

            return Results.Ok(new
            {
                role.Id,
                role.Name,
                role.Description,
                role.IsDefault,
                role.IsSystem
            });
        })
        .WithName("ZallelorUpdateRole")
        .RequireAuthorization(policy => policy.RequireClaim("permission", "Roles:Edit", "Admin"));

        // DELETE {routePrefix}/roles/{id} - Delete role
        group.MapDelete("/{id}", async (string id, [FromServices] IRoleService roleService) =>
        {
            var role = await roleService.FindByIdAsync(id);
            if (role == null)
            {
                return Results.NotFound();
            }

            // System roles are refused before DeleteAsync is called, so the service only ever
            // receives deletes for non-system roles from this endpoint.
            if (role.IsSystem)
            {
                return Results.BadRequest(new { error = "System roles cannot be deleted" });
            }

            var result = await roleService.DeleteAsync(id);
            // DeleteAsync reports only success or failure, so every failure maps to the same
            // generic 400 message.
            if (!result)
            {
                return Results.BadRequest(new { error = "Failed to delete role" });
            }

            return Results.Ok(new { message = "Role deleted successfully" });
        })
        .WithName("ZallelorDeleteRole")
        .RequireAuthorization(policy => policy.RequireClaim("permission", "Roles:Delete", "Admin"));

        // POST {routePrefix}/roles/{roleId}/permissions/{permissionName} - Add permission to role
        group.MapPost("/{roleId}/permissions/{permissionName}", async (string roleId, string permissionName, [FromServices] IRoleService roleService) =>
        {
            var role = await roleService.FindByIdAsync(roleId);
            if (role == null)
            {
                return Results.NotFound();
            }

            // Adding permissions follows the same order as update: existence check, then the
            // system-role refusal, then the service call.
            if (role.IsSystem)
            {
                return Results.BadRequest(new { error = "System roles cannot be modified" });
            }

            var result = await roleService.AddPermissionByNameAsync(roleId, permissionName);
            // A false result covers any failure inside the service, such as an unknown permission
            // name, and is reported with the requested name echoed back.
            if (!result)
            {
                return Results.BadRequest(new { error = $"Failed to add permission {permissionName} to role" });
            }

            return Results.Ok(new { message = $"Permission {permissionName} added to role successfully" });
        })
        .WithName("ZallelorAddPermissionToRole")
        .RequireAuthorization(policy => policy.RequireClaim("permission", "Roles:Edit", "Admin"));

        // DELETE {routePrefix}/roles/{roleId}/permissions/{permissionName} - Remove permission from role
        group.MapDelete("/{roleId}/permissions/{permissionName}", async (string roleId, string permissionName, [FromServices] IRoleService roleService) =>
        {
            var role = await roleService.FindByIdAsync(roleId);
            if (role == null)
            {
                return Results.NotFound();
            }

            // Removing permissions is blocked for system roles in the same way as adding them.
            if (role.IsSystem)
            {
                return Results.BadRequest(new { error = "System roles cannot be modified" });
            }

            var result = await roleService.RemovePermissionByNameAsync(roleId, permissionName);
            if (!result)
            {
                return Results.BadRequest(new { error = $"Failed to remove permission {permissionName} from role" });
            }

            return Results.Ok(new { message = $"Permission {permissionName} removed from role successfully" });
        })
        .WithName("ZallelorRemovePermissionFromRole")
        .RequireAuthorization(policy => policy.RequireClaim("permission", "Roles:Edit", "Admin"));

        // GET {routePrefix}/roles/{roleId}/permissions - Get role permissions
        group.MapGet("/{roleId}/permissions", async (string roleId, [FromServices] IRoleService roleService) =>
        {
            var role = await roleService.FindByIdAsync(roleId);
            // Checking the role first lets an unknown id return 404 instead of an empty permission
            // list.
            if (role == null)
            {
                return Results.NotFound();
            }

            var permissions = await roleService.GetPermissionsAsync(roleId);
            return Results.Ok(permissions.Select(p => new { p.Id, p.Name, p.Description, p.Category }));
        })
        .WithName("ZallelorGetRolePermissions")
        .RequireAuthorization(policy => policy.RequireClaim("permission", "Roles:View", "Admin"));

        // GET {routePrefix}/roles/{roleName}/users - Get users in role
        group.MapGet("/{roleName}/users", async (string roleName, [FromServices] IRoleService roleService) =>
        {
            // This route is keyed by role name, not id, and has no existence check, so an unknown
            // name yields whatever collection the service returns with status 200. Its two
            // segments after "roles" keep it distinct from "/{id}".
            var users = await roleService.GetUsersInRoleAsync(roleName);
            // Only basic profile and status fields of each user are projected into the response.
            return Results.Ok(users.Select(u => new
            {
                u.Id,
                u.UserName,
                u.Email,
                u.FirstName,
                u.LastName,
                u.IsActive
            }));
        })
        .WithName("ZallelorGetUsersInRole")
        .RequireAuthorization(policy => policy.RequireClaim("permission", "Roles:View", "Admin"));
    }
}

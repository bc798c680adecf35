/*
 * Maps the permission management REST endpoints under a route group and turns each request into
 * calls on IPermissionService. The list, category and single-permission reads need the view
 * permissions. Create, update and delete need the assign permissions. When the option is set, the
 * group also carries a policy built from both lists, and that policy is checked as well as the
 * endpoint's own. Each response returns only Id, Name, Description and Category rather than the
 * whole entity. Failures from lookups become 404, and false results from the service become 400
 * with a short message.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Models;
using Zallelor.Auth.Core.Endpoints;
using Zallelor.Auth.Core.Features.Permissions;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

namespace Zallelor.Auth.Core.Features.Permissions
{
	/// <summary>
	/// Extension methods for permission endpoints
	/// </summary>
	public static class PermissionEndpoints
	{
		/// <summary>
		/// Map permission management endpoints to the application
		/// </summary>
		/// <param name="builder">The endpoint route builder</param>
		/// <param name="routePrefix">The route prefix for endpoints</param>
		/// <param name="options">The endpoint configuration options</param>
		public static void MapPermissionEndpoints(
			this IEndpointRouteBuilder builder,
			string routePrefix,
			ZallelorEndpointOptions options)
		{
			// With a routePrefix of "/api/auth" every route below sits under
			// "/api/auth/permissions".
			var group = builder.MapGroup($"{routePrefix}/permissions")
				.WithTags("Permission Management");

			// Apply authorization based on options
			if (options.RequireAuthorizationForPermissionEndpoints)
			{
				// Union merges the view and assign lists and drops names that appear in both
				// before they go to the policy. ASP.NET Core combines this group policy with each
				// endpoint's policy, so a caller must satisfy both.
				group.RequireAuthorization(policy => {
					Auth.AuthorizationHelpers.RequireAdminRoleOrPermissions(
						policy,
						options.Permissions.ViewPermissionPermissions.Union(
							options.Permissions.AssignPermissionPermissions).ToArray());
				});
			}

			// GET /api/auth/permissions - Get all permissions
			group.MapGet("/", async (
				IPermissionService permissionService) =>
			{
				// The anonymous projection below fixes the JSON shape to four members, so other
				// members of the permission entity never reach the client.
				var permissions = await permissionService.GetAllAsync();

				return Results.Ok(permissions.Select(p => new
				{
					p.Id,
					p.Name,
					p.Description,
					p.Category
				}));
			})
			.WithName("ZallelorGetAllPermissions")
			.RequireAuthorization(policy => {
				// The endpoint policies are attached whatever the group option says, so turning
				// the option off still leaves every endpoint protected by its own list.
				Auth.AuthorizationHelpers.RequireAdminRoleOrPermissions(
					policy,
					options.Permissions.ViewPermissionPermissions);
			});

			// GET /api/auth/permissions/category/{category} - Get permissions by category
			group.MapGet("/category/{category}", async (
				string category,
				[FromServices] IPermissionService permissionService) =>
			{
				// The literal "category" segment outranks the "{id}" route, so "/category/x"
				// always reaches this handler. The category text is passed to the service exactly
				// as it came in.
				var permissions = await permissionService.GetByCategory(category);

				return Results.Ok(permissions.Select(p => new
				{
					p.Id,
					p.Name,
					p.Description,
					p.Category
				}));
			})
			.WithName("ZallelorGetPermissionsByCategory")
			.RequireAuthorization(policy => {
				Auth.AuthorizationHelpers.RequireAdminRoleOrPermissions(
					policy,
					options.Permissions.ViewPermissionPermissions);
			});

			// GET /api/auth/permissions/{id} - Get permission by ID
			group.MapGet("/{id}", async (
				int id,
				[FromServices] IPermissionService permissionService) =>
			{
				// The id is bound from the route as an int. A non-numeric segment fails binding
				// with 400 before this handler runs.
				var permission = await permissionService.FindByIdAsync(id);
				if (permission == null)
				{
					return Results.NotFound();
				}

				return Results.Ok(new
				{
					permission.Id,
					permission.Name,
					permission.Description,
					permission.Category
				});
			})
			.WithName("ZallelorGetPermissionById")
			.RequireAuthorization(policy => {
				Auth.AuthorizationHelpers.RequireAdminRoleOrPermissions(
					policy,
					options.Permissions.ViewPermissionPermissions);
			});

			// POST /api/auth/permissions - Create a new permission
			group.MapPost("/", async (
				[FromBody] CreatePermissionRequest request,
				[FromServices] IPermissionService permissionService) =>
			{
				// Check if permission already exists
				var existingPermission = await permissionService.FindByNameAsync(request.Name);
				// A duplicate name is rejected with 400 before anything is created.
				if (existingPermission != null)
				{
					return Results.BadRequest(new { message = "Permission already exists" });
				}

				// A missing Description becomes an empty string and a missing Category becomes
				// "Other". Name is taken as sent.
				var permission = new ZallelorPermission
				{
					Name = request.Name,
					Description = request.Description ?? string.Empty,
					Category = request.Category ?? "Other"
				};

				// A false result from the service ends the request with 400, and no Location is
				// produced.
				var result = await permissionService.CreateAsync(permission);
				if (!result)
				{
					return Results.BadRequest(new { message = "Failed to create permission" });
				}

				var responseData = new
				{
					permission.Id,
					permission.Name,
					permission.Description,
					permission.Category
				};
				// The Location reads permission.Id after CreateAsync, so it holds whatever Id this
				// instance carries once the service returns. For example, prefix "/api/auth" and
				// Id 7 give "/api/auth/permissions/7".
				var locationUrl = $"{routePrefix}/permissions/{permission.Id}";
				return Results.Created(locationUrl, responseData);
			})
			.WithName("ZallelorCreatePermission")
			.RequireAuthorization(policy => {
				Auth.AuthorizationHelpers.RequireAdminRoleOrPermissions(
					policy,
					options.Permissions.AssignPermissionPermissions);
			});

			// PUT /api/auth/permissions/{id} - Update a permission
			group.MapPut("/{id}", async (
				int id,
				[FromBody] UpdatePermissionRequest request,
				[FromServices] IPermissionService permissionService) =>
			{
				var permission = await permissionService.FindByIdAsync(id);
				if (permission == null)
				{
					return Results.NotFound();
				}

				// Update properties if provided
				if (!string.IsNullOrEmpty(request.Description))
				{
					permission.Description = request.Description;
				}

				if (!string.IsNullOrEmpty(request.Category))
				{
					permission.Category = request.Category;
				}

				// Only the entity just loaded and edited is sent back, so fields not touched above
				// keep their stored values.
				var result = await permissionService.UpdateAsync(permission);
				if (!result)
				{
					return Results.BadRequest(new { message = "Failed to update permission" });
				}

				return Results.Ok(new
				{
					permission.Id,
					permission.Name,
					permission.Description,
					permission.Category
				});
			})
			.WithName("ZallelorUpdatePermission")
			.RequireAuthorization(policy => {
				Auth.AuthorizationHelpers.RequireAdminRoleOrPermissions(
					policy,
					options.Permissions.AssignPermissionPermissions);
			});

			// DELETE /api/auth/permissions/{id} - Delete a permission
			group.MapDelete("/{id}", async (
				int id,
				[FromServices] IPermissionService permissionService) =>
			{
				// Looking the permission up first gives 404 for an unknown id, instead of the 400
				// a failed DeleteAsync would produce.
				var permission = await permissionService.FindByIdAsync(id);
				if (permission == null)
				{
					return Results.NotFound();
				}

				var result = await permissionService.DeleteAsync(id);
				if (!result)
				{
					return Results.BadRequest(new { message = "Failed to delete permission" });
				}

				return Results.Ok(new { message = "Permission deleted successfully" });
			})
			.WithName("ZallelorDeletePermission")
			.RequireAuthorization(policy => {
				Auth.AuthorizationHelpers.RequireAdminRoleOrPermissions(
					policy,
					options.Permissions.AssignPermissionPermissions);
			});
		}
	}
}

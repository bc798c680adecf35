using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;

namespace Zallelor.Auth.Core.Features.Permissions
{
	/// <summary>
	/// Authorization handler for permission requirements
	/// </summary>
	public class PermissionAuthorizationHandler : AuthorizationHandler<PermissionRequirement>
	{
		private readonly IPermissionService _permissionService;

		public PermissionAuthorizationHandler(IPermissionService permissionService)
		{
			_permissionService = permissionService;
		}

		protected override async Task HandleRequirementAsync(
			AuthorizationHandlerContext context, PermissionRequirement requirement)
		{
			// Returning without calling Succeed or Fail leaves the decision to other handlers; the
			// requirement stays unmet unless one of them succeeds.
			if (context.User == null || !context.User.Identity.IsAuthenticated)
			{
				return;
			}

			// The service checks need the user id claim, so a signed-in principal without one
			// cannot pass this handler.
			var userId = context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
			if (string.IsNullOrEmpty(userId))
			{
				return;
			}

			bool hasPermission = false;

			// Check if it's a single permission requirement
			if (!string.IsNullOrEmpty(requirement.Permission))
			{
				// First check claims
				if (context.User.HasClaim(c => c.Type == "permission" && c.Value == requirement.Permission))
				{
					hasPermission = true;
				}
				// Then check if user has Admin permission which grants all permissions
				else if (context.User.HasClaim(c => c != null && c.Type == "permission" && c.Value == "Admin"))
				{
					hasPermission = true;
				}
				// Finally check via permission service
				else
				{
					hasPermission = await _permissionService.CheckPermissionAsync(userId, requirement.Permission);
				}
			}
			// Check if it's multiple permissions requirement
			else if (requirement.Permissions != null && requirement.Permissions.Count > 0)
			{
				// Check if user has any of the permissions in claims
				if (context.User.HasClaim(c => c != null && c.Type == "permission" && c.Value == "Admin"))
				{
					hasPermission = true;
				}
				else if (requirement.Permissions.Any(p =>
					context.User.HasClaim(c => c.Type == "permission" && c.Value == p)))
				{
					hasPermission = true;
				}
				else
				{
					// Check if user has any of the permissions in the service
					hasPermission = await _permissionService.HasAnyPermissionAsync(userId, requirement.Permissions);
				}
			}

			// When neither Permission nor Permissions is set, hasPermission stays false and the
			// requirement never succeeds here.
			if (hasPermission)
			{
				context.Succeed(requirement);
			}
		}
	}
}

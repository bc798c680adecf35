using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Zallelor.Auth.Core.Services;
using Microsoft.Extensions.Logging;
using Zallelor.Auth.Core.Interfaces;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Zallelor.Auth.Core.Extensions
{
    /// <summary>
    /// Represents a requirement for checking user permissions in authorization policies.
    /// </summary>
    public class PermissionRequirement : IAuthorizationRequirement
    {
        /// <summary>
        /// Gets or sets the permission name required to authorize the request.
        /// </summary>
        /// <remarks>
        /// This property specifies the permission that the authenticated user must have
        /// to pass the authorization requirement. It is used in conjunction with the
        /// <see cref="PermissionAuthorizationHandler"/> to verify user access rights
        /// based on claims or ZallelorPermission entities.
        /// </remarks>
        public string Permission { get; set; }

        /// <summary>
        /// Gets or sets a list of permission names, any of which will satisfy the requirement.
        /// </summary>
        /// <value>
        /// A <see cref="System.Collections.Generic.List{String}"/> containing permission names.
        /// If this list is provided, any user who has at least one of these permissions will satisfy the requirement.
        /// </value>
        public System.Collections.Generic.List<string> Permissions { get; set; }
    }
    
    /// <summary>
    /// Handles authorization requirements for permission-based access control.
    /// </summary>
    /// <remarks>
    /// This handler processes <see cref="PermissionRequirement"/> instances and evaluates whether
    /// a user has the required permissions. It supports two methods of checking permissions:
    /// <list type="number">
    /// <item><description>First, it checks if the user has permission claims added by the <see cref="AuthService"/></description></item>
    /// <item><description>If not, it retrieves ZallelorPermission entities from the database via the <see cref="IPermissionService"/></description></item>
    /// </list>
    /// </remarks>
    public class PermissionAuthorizationHandler : AuthorizationHandler<PermissionRequirement>
    {
        private readonly IPermissionService _permissionService;

        /// <summary>
        /// Initializes a new instance of the <see cref="PermissionAuthorizationHandler"/> class.
        /// </summary>
        /// <param name="permissionService">The permission service used for checking user permissions.</param>
        public PermissionAuthorizationHandler(IPermissionService permissionService)
        {
            _permissionService = permissionService;
        }

        /// <summary>
        /// Handles authorization requirements by evaluating if the user has the required permissions.
        /// </summary>
        /// <param name="context">The authorization handler context containing the user's claims and identity.</param>
        /// <param name="requirement">The permission requirement to be evaluated.</param>
        /// <returns>A task representing the asynchronous authorization evaluation.</returns>
        /// <remarks>
        /// This method performs the following checks in sequence:
        /// <list type="number">
        /// <item><description>Checks if the user is authenticated</description></item>
        /// <item><description>Retrieves the user ID from claims</description></item>
        /// <item><description>Checks if the user has the required permission claim(s) that were added by AuthService</description></item>
        /// <item><description>Checks if the user has any of the required permissions through the permission service</description></item>
        /// </list>
        /// If any check succeeds, the requirement is considered satisfied.
        /// </remarks>
        protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
        {
            // Returning without calling Fail leaves the requirement unmet, so other handlers for
            // the same requirement can still succeed; a missing or unauthenticated user never
            // passes here.
            if (context.User == null || !context.User.Identity.IsAuthenticated)
            {
                return;
            }

            // Get the user ID from claims
            var userId = context.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
            // The permission service is keyed by this ID, so without a NameIdentifier claim the
            // database lookup is skipped and the request is not granted.
            if (string.IsNullOrEmpty(userId))
            {
                return;
            }

            // Check for single permission requirement
            bool hasPermission = false;
            
            // A set Permission takes priority; when it is non-empty the Permissions list is
            // ignored, even if both are filled.
            if (!string.IsNullOrEmpty(requirement.Permission))
            {
                // First check claims (includes direct and role permissions)
                if (context.User.HasClaim(c => c.Type == "permission" && c.Value == requirement.Permission))
                {
                    // Claims are checked first so that most requests need no lookup; the service
                    // call runs only when no matching claim is found.
                    hasPermission = true;
                }
                else if (context.User.HasClaim(c => c.Type == "permission" && c.Value == "Admin"))
                {
                    // Admin has all permissions
                    hasPermission = true;
                }
                else
                {
                    // As fallback, check directly with permission service
                    hasPermission = await _permissionService.CheckPermissionAsync(userId, requirement.Permission);
                }
            }
            // Check for multiple permissions (any of them)
            else if (requirement.Permissions != null && requirement.Permissions.Count > 0)
            {
                // First check all permissions in claims
                if (context.User.HasClaim(c => c.Type == "permission" && c.Value == "Admin"))
                {
                    // Admin has all permissions
                    hasPermission = true;
                }
                else if (requirement.Permissions.Any(p => context.User.HasClaim(c => c.Type == "permission" && c.Value == p)))
                {
                    // Any single match is enough, e.g. Permissions ["Read", "Write"] and a "Write"
                    // claim grant the request without calling the service.
                    hasPermission = true;
                }
                else
                {
                    // As fallback, check directly with permission service
                    hasPermission = await _permissionService.HasAnyPermissionAsync(userId, requirement.Permissions);
                }
            }

            // If neither Permission nor a non-empty Permissions list is set, hasPermission stays
            // false and this handler never succeeds.
            if (hasPermission)
            {
                // Success is only ever marked here; a denied check leaves the context untouched
                // rather than failing it.
                context.Succeed(requirement);
            }
        }
    }
}

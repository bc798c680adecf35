/*
 * Extends policy building with a check admitting Admin-role users or holders of a listed
 * permission claim.
 */
using Microsoft.AspNetCore.Authorization;
using System.Linq;
using System.Security.Claims;

namespace Zallelor.Auth.Core.Features.Auth;

public static class AuthorizationHelpers
{
    public static AuthorizationPolicyBuilder RequireAdminRoleOrPermissions(
        this AuthorizationPolicyBuilder builder, params string[] permissionNames)
    {
        // Claim values compare case-sensitively; with no names given, only Admins pass.
        return builder.RequireAssertion(context =>
            context.User.IsInRole("Admin") ||
            permissionNames.Any(perm => context.User.HasClaim(c => c.Type == "permission" && c.Value == perm))
        );
    }
}

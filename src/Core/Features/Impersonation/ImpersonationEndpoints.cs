/*
 * Maps three minimal-API routes under "{routePrefix}/impersonation" and hands each request to an
 * IImpersonationService resolved from the request's services. POST /start/{userId} returns a token
 * for the target user, POST /end returns a token for the administrator recorded when impersonation
 * began, and GET /status reports both users. Start sits in one route group that can carry an extra
 * admin policy, while end and status sit in a second group with the same prefix that only asks for
 * an authenticated caller.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Zallelor.Auth.Core.Endpoints;
using Zallelor.Auth.Core.Features.Auth;

namespace Zallelor.Auth.Core.Features.Impersonation
{
    public static class ImpersonationEndpoints
    {
        /// <summary>
        /// The flag on options is checked once, when the routes are mapped, not on each request.
        /// </summary>
        public static void MapImpersonationEndpoints(this IEndpointRouteBuilder builder, string routePrefix, ZallelorEndpointOptions options)
        {
            var groupBuilder = builder.MapGroup($"{routePrefix}/impersonation");
            groupBuilder.WithTags("User Impersonation");

            // This option only adds a policy to the group of /start, which also sets its own; /end
            // and /status, in their own group, serve the impersonated session.
            if (options.RequireAuthorizationForImpersonationEndpoints)
            {
                groupBuilder.RequireAuthorization(policy =>
                    AuthorizationHelpers.RequireAdminRoleOrPermissions(
                        policy,
                        options.Permissions.ImpersonateUserPermissions
                    )
                );
            }

            // Start impersonation
            groupBuilder.MapPost("/start/{userId}", async (
                string userId,
                [FromServices] IImpersonationService impersonationService) =>
            {
                // A false flag and a null token are both treated as failure; the service returns
                // (false, null) when there is no caller id or either user cannot be found.
                var (success, token) = await impersonationService.ImpersonateUserAsync(userId);

                if (!success || token == null)
                {
                    return Results.BadRequest(new { Message = "Failed to impersonate user" });
                }

                // The token goes back in the body, and on success the service has also set the
                // impersonation cookie on this same response, which /end and /status read later.
                return Results.Ok(new {
                    Message = "Successfully impersonating user",
                    Token = token
                });
            })
            .WithName("ZallelorStartImpersonation")
            .RequireAuthorization(policy =>
                AuthorizationHelpers.RequireAdminRoleOrPermissions(
                    policy,
                    options.Permissions.ImpersonateUserPermissions
                )
            );

            // A second group with the same prefix shares the URL path but none of the first
            // group's conventions, so the optional admin policy above does not reach these routes.
            var sessionGroupBuilder = builder.MapGroup($"{routePrefix}/impersonation");
            sessionGroupBuilder.WithTags("User Impersonation");

            // End impersonation
            sessionGroupBuilder.MapPost("/end", async ([FromServices] IImpersonationService impersonationService) =>
            {
                // The service also rejects callers who are neither the impersonated user nor the
                // original administrator, so that case gives this same "Not currently
                // impersonating" response.
                var (success, token) = await impersonationService.EndImpersonationAsync();

                if (!success || token == null)
                {
                    return Results.BadRequest(new { Message = "Not currently impersonating" });
                }

                return Results.Ok(new {
                    Message = "Successfully ended impersonation",
                    Token = token
                });
            })
            .WithName("ZallelorEndImpersonation")
            .RequireAuthorization();

            // Get impersonation status
            sessionGroupBuilder.MapGet("/status", async ([FromServices] IImpersonationService impersonationService, HttpContext httpContext) =>
            {
                var isImpersonating = impersonationService.IsImpersonating();

                if (!isImpersonating)
                {
                    return Results.Ok(new { IsImpersonating = false });
                }

                // Either user can come back null when the cookie cannot be unprotected or the user
                // no longer exists, so the response may say IsImpersonating true with a null user.
                var originalUser = await impersonationService.GetOriginalUserAsync();
                var impersonatedUser = await impersonationService.GetImpersonatedUserAsync();

                return Results.Ok(new
                {
                    IsImpersonating = true,
                    OriginalUser = originalUser != null ? new
                    {
                        originalUser.Id,
                        originalUser.UserName,
                        originalUser.Email
                    } : null,
                    ImpersonatedUser = impersonatedUser != null ? new
                    {
                        impersonatedUser.Id,
                        impersonatedUser.UserName,
                        impersonatedUser.Email
                    } : null
                });
            })
            .WithName("ZallelorImpersonationStatus")
            .RequireAuthorization();
            
        }
    }
}

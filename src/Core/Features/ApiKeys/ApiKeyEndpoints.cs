/*
 * Registers six minimal-API routes under "{routePrefix}/api-keys". A signed-in caller can list,
 * create and delete their own API keys, and an administrator can do the same for any user id. Each
 * handler gets IUserService per request and works out whose keys are meant: the NameIdentifier
 * claim for "/my" routes, the route value for "/users" routes. It then calls GetApiKeysAsync,
 * CreateApiKeyAsync or DeleteApiKeyAsync. Access rests on the Admin role or a "permission" claim,
 * and the accepted permission values differ per route.
 */
using Zallelor.Auth.Core.Endpoints;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Models;
using Zallelor.Auth.Core.Features.Users;

namespace Zallelor.Auth.Core.Features.ApiKeys;

public static class ApiKeyEndpoints
{
    /// <summary>
    /// Maps API key management endpoints.
    /// 
    /// API Key Management Endpoints:
    /// - GET /api-keys/my - Get my API keys (requires authentication)
    /// - POST /api-keys/my - Create my API key (requires authentication)
    /// - DELETE /api-keys/my/{id} - Delete my API key (requires authentication)
    /// - GET /api-keys/users/{userId} - Get user API keys (requires authentication + ApiKeys:Manage permission)
    /// - POST /api-keys/users/{userId} - Create user API key (requires authentication + ApiKeys:Manage permission)
    /// - DELETE /api-keys/users/{userId}/{id} - Delete user API key (requires authentication + ApiKeys:Manage permission)
    /// </summary>
    public static void MapApiKeyEndpoints(this IEndpointRouteBuilder builder, string routePrefix, ZallelorEndpointOptions options)
    {
        // The route prefix is joined as given, so a prefix of "/api" yields "/api/api-keys". The
        // same prefix is reused when building Location headers below.
        var group = builder.MapGroup($"{routePrefix}/api-keys")
            .WithTags("API Key Management");

        // Apply authorization (configurable)
        if (options.RequireAuthorizationForApiKeyEndpoints)
        {
            // Group requirements combine with each endpoint's own RequireAuthorization, and
            // ASP.NET Core requires all of them to pass. With this flag on, a caller holding only
            // MyProfile:View or MyProfile:Edit is refused even on the "/my" routes.
            group.RequireAuthorization(policy =>
            {
                // Require Admin role or ApiKeys:Manage permission
                policy.RequireAssertion(context =>
                    context.User.IsInRole("Admin") ||
                    context.User.HasClaim(c => c.Type == "permission" && c.Value == "ApiKeys:Manage"));
            });
        }

        // GET /api-keys/my - Get my API keys
        group.MapGet("/my", async (
            HttpContext context,
            [FromServices] IUserService userService) =>
        {
            // The caller's id comes from the NameIdentifier claim. An authenticated principal
            // without that claim, or with an empty value, gets 401 rather than an empty list.
            var userId = context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            if (string.IsNullOrEmpty(userId))
            {
                return Results.Unauthorized();
            }
            var apiKeys = await userService.GetApiKeysAsync(userId);
            // Listings project each key to these six fields, so no key material is serialized in a
            // listing.
            return Results.Ok(apiKeys.Select(k => new
            {
                k.Id,
                k.Name,
                k.CreatedAt,
                k.ExpiresAt,
                k.LastUsedAt,
                k.IsActive
            }));
        })
        .WithName("ZallelorGetMyApiKeys")
        .RequireAuthorization(policy =>
        {
            // Reading one's own keys accepts MyProfile:View, while the create and delete routes
            // below ask for MyProfile:Edit. ApiKeys:Manage and the Admin role pass all three.
            policy.RequireAssertion(context =>
                context.User.IsInRole("Admin") ||
                context.User.HasClaim(c => c.Type == "permission" && 
                    (c.Value == "MyProfile:View" || c.Value == "ApiKeys:Manage")));
        });

        // POST /api-keys/my - Create my API key
        group.MapPost("/my", async (
            [FromBody] CreateApiKeyRequest request,
            HttpContext context,
            [FromServices] IUserService userService) =>
        {
            var userId = context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            if (string.IsNullOrEmpty(userId))
            {
                return Results.Unauthorized();
            }
            // request.Name and request.ExpiresAt are passed through unchanged, so any checks on
            // them, including a null ExpiresAt, rest with CreateApiKeyAsync.
            var apiKey = await userService.CreateApiKeyAsync(userId, request.Name, request.ExpiresAt);
            // This and the per-user create route are the only responses that include PlainTextKey,
            // returned as "Key" in a 201. Location is built from routePrefix and the new id, for
            // example "/auth/api-keys/my/42" with prefix "/auth".
            return Results.Created($"{routePrefix}/api-keys/my/{apiKey.Id}", new
            {
                apiKey.Id,
                apiKey.Name,
                Key = apiKey.PlainTextKey,
                apiKey.CreatedAt,
                apiKey.ExpiresAt,
                apiKey.IsActive
            });
        })
        .WithName("ZallelorCreateMyApiKey")
        .RequireAuthorization(policy =>
        {
            policy.RequireAssertion(context =>
                context.User.IsInRole("Admin") ||
                context.User.HasClaim(c => c.Type == "permission" && 
                    (c.Value == "MyProfile:Edit" || c.Value == "ApiKeys:Manage")));
        });

        // DELETE /api-keys/my/{id} - Delete my API key
        group.MapDelete("/my/{id}", async (
            HttpContext context,
            [FromServices] IUserService userService,
            int id) =>
        {
            // By this point id has already been bound as an int, so a non-numeric segment was
            // rejected with 400 before the handler ran.
            var userId = context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            if (string.IsNullOrEmpty(userId))
            {
                return Results.Unauthorized();
            }

            // Verify the API key belongs to the current user
            var apiKeys = await userService.GetApiKeysAsync(userId);
            // DeleteApiKeyAsync takes only a key id, so ownership is checked first by finding the
            // id among the caller's own keys. An id that exists but belongs to another user yields
            // 404, the same as one that does not exist.
            var apiKey = apiKeys.FirstOrDefault(k => k.Id == id);
            if (apiKey == null)
            {
                return Results.NotFound();
            }

            var result = await userService.DeleteApiKeyAsync(id);
            if (!result)
            {
                // A false result from DeleteApiKeyAsync after the ownership check passed becomes
                // 400 with an error body, not 404.
                return Results.BadRequest(new { Error = "Failed to delete API key" });
            }
            return Results.Ok(new { Message = "API key deleted successfully" });
        })
        .WithName("ZallelorDeleteMyApiKey")
        .RequireAuthorization(policy =>
        {
            policy.RequireAssertion(context =>
                context.User.IsInRole("Admin") ||
                context.User.HasClaim(c => c.Type == "permission" && 
                    (c.Value == "MyProfile:Edit" || c.Value == "ApiKeys:Manage")));
        });

        // GET /api-keys/users/{userId} - Get user API keys (Admin only)
        group.MapGet("/users/{userId}", async (
            string userId,
            [FromServices] IUserService userService) =>
        {
            // The user is looked up first so an unknown userId gives 404 instead of reaching
            // GetApiKeysAsync.
            var user = await userService.FindByIdAsync(userId);
            if (user == null)
            {
                return Results.NotFound();
            }
            var apiKeys = await userService.GetApiKeysAsync(userId);
            return Results.Ok(apiKeys.Select(k => new
            {
                k.Id,
                k.Name,
                k.CreatedAt,
                k.ExpiresAt,
                k.LastUsedAt,
                k.IsActive
            }));
        })
        .WithName("ZallelorGetUserApiKeys")
        .RequireAuthorization(policy =>
        {
            // The per-user routes accept only the Admin role or ApiKeys:Manage. MyProfile
            // permissions do not open them.
            policy.RequireAssertion(context =>
                context.User.IsInRole("Admin") ||
                context.User.HasClaim(c => c.Type == "permission" && c.Value == "ApiKeys:Manage"));
        });

        // POST /api-keys/users/{userId} - Create user API key (Admin only)
        group.MapPost("/users/{userId}", async (
            string userId,
            [FromBody] CreateApiKeyRequest request,
            [FromServices] IUserService userService) =>
        {
            var user = await userService.FindByIdAsync(userId);
            if (user == null)
            {
                return Results.NotFound();
            }
            var apiKey = await userService.CreateApiKeyAsync(userId, request.Name, request.ExpiresAt);
            // Location nests the key id under the user id, e.g.
            // "{routePrefix}/api-keys/users/abc/7" for user "abc" and key 7.
            return Results.Created($"{routePrefix}/api-keys/users/{userId}/{apiKey.Id}", new
            {
                apiKey.Id,
                apiKey.Name,
                Key = apiKey.PlainTextKey,
                apiKey.CreatedAt,
                apiKey.ExpiresAt,
                apiKey.IsActive
            });
        })
        .WithName("ZallelorCreateUserApiKey")
        .RequireAuthorization(policy =>
        {
            policy.RequireAssertion(context =>
                context.User.IsInRole("Admin") ||
                context.User.HasClaim(c => c.Type == "permission" && c.Value == "ApiKeys:Manage"));
        });

        // DELETE /api-keys/users/{userId}/{id} - Delete user API key (Admin only)
        group.MapDelete("/users/{userId}/{id}", async (
            string userId,
            int id,
            [FromServices] IUserService userService) =>
        {
            // Unknown users are rejected before the ownership check. As a result, both a missing
            // user and a key not owned by that user end as 404.
            var user = await userService.FindByIdAsync(userId);
            if (user == null)
            {
                return Results.NotFound();
            }

            // Verify the API key belongs to the user
            var apiKeys = await userService.GetApiKeysAsync(userId);
            var apiKey = apiKeys.FirstOrDefault(k => k.Id == id);
            if (apiKey == null)
            {
                return Results.NotFound();
            }

            // Deletion is by key id alone and relies on the lookup above to have tied the id to
            // userId.
            var result = await userService.DeleteApiKeyAsync(id);
            if (!result)
            {
                return Results.BadRequest(new { Error = "Failed to delete API key" });
            }
            return Results.Ok(new { Message = "API key deleted successfully" });
        })
        .WithName("ZallelorDeleteUserApiKey")
        .RequireAuthorization(policy =>
        {
            policy.RequireAssertion(context =>
                context.User.IsInRole("Admin") ||
                context.User.HasClaim(c => c.Type == "permission" && c.Value == "ApiKeys:Manage"));
        });
    }
}

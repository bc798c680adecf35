using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Identity;
using Zallelor.Auth.Core.Features.Auth;
using Zallelor.Auth.Core.Features.Users;
using Zallelor.Auth.Core.Features.Roles;
using Zallelor.Auth.Core.Features.Permissions;
using Zallelor.Auth.Core.Features.ApiKeys;
using Zallelor.Auth.Core.Features.Impersonation;

namespace Zallelor.Auth.Core.Extensions;

public static class EndpointExtensions
{
    /// <summary>
    /// Maps all default Zallelor.Auth endpoints
    /// </summary>
    public static IEndpointRouteBuilder MapZallelorDefaultEndpoints(
        this IEndpointRouteBuilder builder,
        Action<Zallelor.Auth.Core.Endpoints.ZallelorEndpointOptions>? configureOptions = null)
    {
        // This is the default entry point, which fixes the user type to ZallelorUser.
        return builder.MapZallelorDefaultEndpoints<Zallelor.Auth.Core.Entities.ZallelorUser>(configureOptions);
    }

    /// <summary>
    /// Maps all default Zallelor.Auth endpoints for a custom user type
    /// </summary>
    public static IEndpointRouteBuilder MapZallelorDefaultEndpoints<TUser>(
        this IEndpointRouteBuilder builder,
        Action<Zallelor.Auth.Core.Endpoints.ZallelorEndpointOptions>? configureOptions = null)
        where TUser : IdentityUser, new()
    {
        // A fresh options object is built on every call, so settings from one call never carry
        // over to another. With no delegate, all defaults apply.
        var options = new Zallelor.Auth.Core.Endpoints.ZallelorEndpointOptions();
        configureOptions?.Invoke(options);

        // The prefix is read once, after configuration, so every feature group shares the same
        // root.
        var routePrefix = options.RoutePrefix;

        // Map authentication endpoints
        if (options.EnableAuthEndpoints)
        {
            // The auth and user groups are generic so they can work with a custom TUser. The role,
            // permission, API key and impersonation groups do not depend on the user type.
            builder.MapAuthEndpoints<TUser>(routePrefix, options);
        }

        // Map user management endpoints
        if (options.EnableUserEndpoints)
        {
            builder.MapUserEndpoints<TUser>(routePrefix, options);
        }

        // Map role management endpoints
        if (options.EnableRoleEndpoints)
        {
            builder.MapRoleEndpoints(routePrefix, options);
        }

        // Map permission management endpoints
        if (options.EnablePermissionEndpoints)
        {
            builder.MapPermissionEndpoints(routePrefix, options);
        }

        // Map API key management endpoints
        if (options.EnableApiKeyEndpoints)
        {
            // Turning this off removes every API key route, both the self-service routes and the
            // administrator routes.
            builder.MapApiKeyEndpoints(routePrefix, options);
        }

        // Map impersonation endpoints
        if (options.EnableImpersonationEndpoints)
        {
            builder.MapImpersonationEndpoints(routePrefix, options);
        }

        // The same builder is returned so the calls can be chained in application startup.
        return builder;
    }
}

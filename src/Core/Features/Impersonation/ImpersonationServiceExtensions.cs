using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Data.Context;

namespace Zallelor.Auth.Core.Features.Impersonation;

/// <summary>
/// Extension methods for registering the Impersonation service in the dependency injection container.
/// </summary>
public static class ImpersonationServiceExtensions
{
    /// <summary>
    /// Adds the ImpersonationService to the service collection.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>The service collection.</returns>
    public static IServiceCollection AddImpersonationService(this IServiceCollection services)
    {
        // Register the service
        services.AddScoped<ImpersonationService>();
        
        // Register the interface with a delegate
        services.AddScoped<IImpersonationService>(sp => sp.GetRequiredService<ImpersonationService>());
        
        // The interface resolves through the concrete registration, so within one scope
        // IImpersonationService and ImpersonationService are the same instance. Calling more than
        // one AddImpersonationService overload adds several IImpersonationService registrations,
        // and a single resolve returns the last one added.
        return services;
    }
    
    /// <summary>
    /// Adds the ImpersonationService with a custom user type to the service collection.
    /// </summary>
    /// <typeparam name="TUser">The user type.</typeparam>
    /// <param name="services">The service collection.</param>
    /// <returns>The service collection.</returns>
    public static IServiceCollection AddImpersonationService<TUser>(this IServiceCollection services) 
        where TUser : ZallelorUser, new()
    {
        // Register the service
        services.AddScoped<ImpersonationService<TUser>>();
        
        // Register the interface with a delegate
        services.AddScoped<IImpersonationService>(sp => sp.GetRequiredService<ImpersonationService<TUser>>());
        
        // Same pattern as the non-generic overload: one scoped instance serves both the concrete
        // type and the interface. TUser must match the user type registered with Identity, or
        // SignInManager<TUser> and UserManager<TUser> cannot be resolved.
        return services;
    }
    
    /// <summary>
    /// Adds the ImpersonationService with a custom context and user type to the service collection.
    /// </summary>
    /// <typeparam name="TContext">The DbContext type.</typeparam>
    /// <typeparam name="TUser">The user type.</typeparam>
    /// <typeparam name="TRole">The role type.</typeparam>
    /// <typeparam name="TPermission">The permission type.</typeparam>
    /// <typeparam name="TApiKey">The API key type.</typeparam>
    /// <param name="services">The service collection.</param>
    /// <returns>The service collection.</returns>
    public static IServiceCollection AddImpersonationService<TContext, TUser, TRole, TPermission, TApiKey>(this IServiceCollection services)
        where TContext : Microsoft.EntityFrameworkCore.DbContext 
        where TUser : ZallelorUser, new() 
        where TRole : ZallelorRole, new()
        where TPermission : class, new()
        where TApiKey : class, new()
    {
        // Register the service
        services.AddScoped<ImpersonationService<TContext, TUser, TRole, TPermission, TApiKey>>();
        
        // Register the interface with a delegate
        services.AddScoped<IImpersonationService>(sp => sp.GetRequiredService<ImpersonationService<TContext, TUser, TRole, TPermission, TApiKey>>());
        
        // The constraints repeat those of the base service so the registration compiles for any
        // combination it accepts. TContext is only checked against DbContext here; it must also be
        // registered in the container for the service to resolve.
        return services;
    }
} 

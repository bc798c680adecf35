/*
 * Registers the auth repository and the user, role and permission services with scoped lifetime
 * through three overloads that differ in how many entity types the caller fixes. The non-generic
 * overload binds each interface straight to a default concrete type. For ZallelorUser, the TUser
 * overload hands off to the non-generic one. For any other user type, it registers
 * CustomUserAuthRepositoryImpl and the closed generic services, then binds each interface with a
 * factory that resolves the concrete registration. The fully generic overload does the same with
 * the base Entity Framework repository and types the caller chooses.
 */
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Features.Impersonation;
using Zallelor.Auth.Core.Features.Permissions;
using Zallelor.Auth.Core.Features.Roles;
using Zallelor.Auth.Core.Features.Users;
using Zallelor.Auth.Data;
using Zallelor.Auth.Data.Context;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Zallelor.Auth.Core.Extensions
{
    internal static class ServiceCollectionExtensions
    {
        internal static IServiceCollection AddZallelorAuthCoreServices(this IServiceCollection services)
        {
            // Default types only: the closed repository interface maps to a concrete subclass that
            // injects ZallelorAuthDbContext, UserManager<ZallelorUser> and RoleManager<ZallelorRole>.
            services.AddScoped<IZallelorAuthRepository<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>, ZallelorAuthRepositoryImpl>();
            // Only the interfaces are registered here, so under this overload the concrete service
            // classes cannot be requested by their own type.
            services.AddScoped<IUserService, UserService>();
            services.AddScoped<IRoleService, RoleService>();
            services.AddScoped<IPermissionService, PermissionService>();

            return services;
        }

        /// <summary>
        /// Fixes every type but the user; the IdentityUser and new() constraints match those of
        /// CustomUserAuthRepositoryImpl.
        /// </summary>
        internal static IServiceCollection AddZallelorAuthCoreServices<TUser>(this IServiceCollection services) where TUser : IdentityUser, new()
        {
            // ZallelorUser falls back to the default registration so the non-generic services are used
            // and the same interfaces are not registered twice for one type.
            if (typeof(TUser) == typeof(ZallelorUser))
                return AddZallelorAuthCoreServices(services);

            // Register the concrete repository implementation
            services.AddScoped<IZallelorAuthRepository<ZallelorAuthDbContext, TUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>,
                CustomUserAuthRepositoryImpl<TUser>>();

            // Register concrete services first
            services
                .AddScoped<
                    UserService<ZallelorAuthDbContext, TUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>>();
            // The IRoleService factory below resolves this registration; without it, resolving
            // IRoleService throws because GetRequiredService finds no service.
            services
                .AddScoped<RoleService<ZallelorAuthDbContext, TUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>>();
            services
                .AddScoped<PermissionService<ZallelorAuthDbContext, TUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>>();

            // Register interfaces using the concrete services
            services.AddScoped<IUserService>(provider =>
                provider.GetRequiredService<UserService<ZallelorAuthDbContext, TUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>>());
            // Both lifetimes are scoped, so within one scope, asking for IRoleService or for the
            // concrete RoleService returns the same instance.
            services.AddScoped<IRoleService>(provider =>
                provider.GetRequiredService<RoleService<ZallelorAuthDbContext, TUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>>());
            services.AddScoped<IPermissionService>(provider =>
                provider.GetRequiredService<PermissionService<ZallelorAuthDbContext, TUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>>());

            return services;
        }


        /// <summary>
        /// Lets the caller choose every entity type. The repository is the base Entity Framework
        /// class itself, so TContext and the user and role managers its constructor takes must be
        /// resolvable from the container.
        /// </summary>
        internal static IServiceCollection AddZallelorAuthCoreServices<TContext, TUser, TRole, TPermission, TApiKey>(this IServiceCollection services)
            where TContext : DbContext
            where TUser : IdentityUser, new()
            where TRole : IdentityRole, new()
            where TPermission : class, new()
            where TApiKey : class, new()
        {
            // Core services
            services.AddScoped<
                IZallelorAuthRepository<TContext, TUser, TRole, TPermission, TApiKey>,
                EntityFrameworkZallelorAuthRepository<TContext, TUser, TRole, TPermission, TApiKey>>();

            services
                .AddScoped<UserService<TContext, TUser, TRole, TPermission, TApiKey>>();
            services
                .AddScoped<RoleService<TContext, TUser, TRole, TPermission, TApiKey>>();
            services
                .AddScoped<PermissionService<TContext, TUser, TRole, TPermission, TApiKey>>();
            // If more than one overload is called on the same collection, each adds another
            // IUserService registration, and a single-service lookup returns the last one added.
            services.AddScoped<IUserService>(provider =>
                provider.GetRequiredService<UserService<TContext, TUser, TRole, TPermission, TApiKey>>());
            services.AddScoped<IRoleService>(provider =>
                provider.GetRequiredService<RoleService<TContext, TUser, TRole, TPermission, TApiKey>>());
            services.AddScoped<IPermissionService>(provider =>
                provider.GetRequiredService<PermissionService<TContext, TUser, TRole, TPermission, TApiKey>>());

        return services;
        }

    }
}

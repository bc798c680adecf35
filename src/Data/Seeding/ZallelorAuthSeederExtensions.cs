using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zallelor.Auth.Data.Seeding.Configuration;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Data.Context;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Zallelor.Auth.Data.Seeding;

/// <summary>
/// Extension methods for seeding Zallelor Auth data on the IApplicationBuilder
/// </summary>
public static class ZallelorAuthSeederExtensions
{
    #region Default seeding

    /// <summary>
    /// Seed Zallelor Auth data with default options
    /// </summary>
    /// <param name="app">The application builder</param>
    /// <returns>The application builder for chaining</returns>
    public static async Task<IApplicationBuilder> SeedZallelorAuthDataAsync(this IApplicationBuilder app)
    {
        // The scope is only used to resolve the logger. The seeder receives the root provider, so
        // anything it resolves does not come from this scope. The scope is disposed only after
        // SeedAsync has been awaited.
        using var scope = app.ApplicationServices.CreateScope();
        // GetService returns null when no logger is registered, so the seeder must accept a null
        // logger.
        var logger = scope.ServiceProvider.GetService<ILogger<ZallelorAuthSeeder>>();
        var seeder = new ZallelorAuthSeeder(app.ApplicationServices, logger);
        await seeder.SeedAsync();
        return app;
    }

    /// <summary>
    /// Seed Zallelor Auth data with custom options
    /// </summary>
    /// <param name="app">The application builder</param>
    /// <param name="options">Custom seeding options</param>
    /// <returns>The application builder for chaining</returns>
    public static async Task<IApplicationBuilder> SeedZallelorAuthDataAsync(this IApplicationBuilder app, ZallelorAuthSeederOptions options)
    {
        // The scope serves only to resolve the logger, as in the default overload. The seeder
        // works against the root provider, and the scope lives until seeding finishes.
        using var scope = app.ApplicationServices.CreateScope();
        // The logger may be null if logging is not registered.
        var logger = scope.ServiceProvider.GetService<ILogger<ZallelorAuthSeeder>>();
        var seeder = new ZallelorAuthSeeder(app.ApplicationServices, options, logger);
        await seeder.SeedAsync();
        return app;
    }

    /// <summary>
    /// Seed Zallelor Auth data using environment variable configuration
    /// </summary>
    /// <param name="app">The application builder</param>
    /// <param name="prefix">Environment variable prefix (default: ZALLELOR_AUTH_)</param>
    /// <returns>The application builder for chaining</returns>
    public static async Task<IApplicationBuilder> SeedZallelorAuthDataFromEnvironmentAsync(this IApplicationBuilder app, string prefix = "ZALLELOR_AUTH_")
    {
        // The options are built before any scope or seeder exists, so a problem in the environment
        // values surfaces here, before any data is written.
        var options = ZallelorAuthSeederOptions.FromEnvironment(prefix);
        return await app.SeedZallelorAuthDataAsync(options);
    }

    /// <summary>
    /// Seed Zallelor Auth data using JSON configuration file
    /// </summary>
    /// <param name="app">The application builder</param>
    /// <param name="jsonFilePath">Path to JSON configuration file</param>
    /// <returns>The application builder for chaining</returns>
    public static async Task<IApplicationBuilder> SeedZallelorAuthDataFromJsonAsync(this IApplicationBuilder app, string jsonFilePath)
    {
        // The file is read before seeding starts, so a missing or malformed file throws here and
        // nothing is seeded.
        var options = ZallelorAuthSeederOptions.FromJsonFile(jsonFilePath);
        return await app.SeedZallelorAuthDataAsync(options);
    }

    /// <summary>
    /// Seed Zallelor Auth data using YAML configuration file
    /// </summary>
    /// <param name="app">The application builder</param>
    /// <param name="yamlFilePath">Path to YAML configuration file</param>
    /// <returns>The application builder for chaining</returns>
    public static async Task<IApplicationBuilder> SeedZallelorAuthDataFromYamlAsync(this IApplicationBuilder app, string yamlFilePath)
    {
        // A missing or malformed file throws before any services are touched, leaving the database
        // unchanged.
        var options = ZallelorAuthSeederOptions.FromYamlFile(yamlFilePath);
        return await app.SeedZallelorAuthDataAsync(options);
    }

    /// <summary>
    /// Seed Zallelor Auth data using YAML configuration file with extended custom user
    /// </summary>
    /// <typeparam name="TUser">Custom user type</typeparam>
    /// <param name="app">The application builder</param>
    /// <param name="yamlFilePath">Path to YAML configuration file</param>
    /// <returns>The application builder for chaining</returns>
    public static async Task<IApplicationBuilder> SeedZallelorAuthDataFromYamlAsync<TUser>(this IApplicationBuilder app, string yamlFilePath)
        where TUser : ZallelorUser, new()
    {
        // This supplies the default role and context types. The YAML is then parsed by the typed
        // loader rather than by ZallelorAuthSeederOptions.FromYamlFile.
        return await app.SeedZallelorAuthDataFromYamlAsync<TUser, ZallelorRole, ZallelorAuthDbContext>(yamlFilePath);
    }

    /// <summary>
    /// Seed Zallelor Auth data using YAML configuration file with extended custom user and role
    /// </summary>
    /// <typeparam name="TUser">Custom user type</typeparam>
    /// <typeparam name="TRole">Custom role type</typeparam>
    /// <param name="app">The application builder</param>
    /// <param name="yamlFilePath">Path to YAML configuration file</param>
    /// <returns>The application builder for chaining</returns>
    public static async Task<IApplicationBuilder> SeedZallelorAuthDataFromYamlAsync<TUser, TRole>(this IApplicationBuilder app, string yamlFilePath)
        where TUser : ZallelorUser, new()
        where TRole : ZallelorRole, new()
    {
        // Only the context falls back to the default. The YAML still goes through the loader typed
        // on TUser.
        return await app.SeedZallelorAuthDataFromYamlAsync<TUser, TRole, ZallelorAuthDbContext>(yamlFilePath);
    }

    /// <summary>
    /// Seed Zallelor Auth data using YAML configuration file with extended custom user, role and context
    /// </summary>
    /// <typeparam name="TUser">Custom user type</typeparam>
    /// <typeparam name="TRole">Custom role type</typeparam>
    /// <typeparam name="TContext">Custom context type</typeparam>
    /// <param name="app">The application builder</param>
    /// <param name="yamlFilePath">Path to YAML configuration file</param>
    /// <returns>The application builder for chaining</returns>
    public static async Task<IApplicationBuilder> SeedZallelorAuthDataFromYamlAsync<TUser, TRole, TContext>(this IApplicationBuilder app, string yamlFilePath)
        where TUser : ZallelorUser, new()
        where TRole : ZallelorRole, new()
        where TContext : DbContext
    {
        // Unlike the non-generic YAML overload, this loads through CustomYamlLoader with TUser. It
        // runs before the scope is created, so a file error stops seeding before any database
        // work.
        var options = CustomYamlLoader.LoadFromYaml<TUser>(yamlFilePath);
        // The scope only resolves the logger. The seeder gets the root provider.
        using var scope = app.ApplicationServices.CreateScope();
        // The logger category is the closed generic seeder type, so each user, role and context
        // combination logs under its own name. The logger is null when logging is absent.
        var logger = scope.ServiceProvider.GetService<ILogger<GenericZallelorAuthSeeder<TUser, TRole, TContext>>>();
        var seeder = new GenericZallelorAuthSeeder<TUser, TRole, TContext>(app.ApplicationServices, options, logger);
        await seeder.SeedAsync();
        return app;
    }

    #endregion

    #region Generic seeding methods

    /// <summary>
    /// Seed Zallelor Auth data with a custom user type
    /// </summary>
    /// <typeparam name="TUser">The custom user type that extends ZallelorUser</typeparam>
    /// <param name="app">The application builder</param>
    /// <returns>The application builder for chaining</returns>
    public static async Task<IApplicationBuilder> SeedZallelorAuthDataAsync<TUser>(this IApplicationBuilder app)
        where TUser : ZallelorUser, new()
    {
        // Options are built explicitly here because the generic seeder is only constructed with an
        // options object. This call uses the same defaults that CreateDefaultOptions yields.
        var options = ZallelorAuthSeederOptions.CreateDefaultOptions();
        // All generic overloads end in the three-type method, so the behaviour of the default role
        // and context lives in one place.
        return await SeedZallelorAuthDataAsync<TUser, ZallelorRole, ZallelorAuthDbContext>(app, options);
    }

    /// <summary>
    /// Seed Zallelor Auth data with custom user type and options
    /// </summary>
    /// <typeparam name="TUser">The custom user type that extends ZallelorUser</typeparam>
    /// <param name="app">The application builder</param>
    /// <param name="options">The seeding options</param>
    /// <returns>The application builder for chaining</returns>
    public static async Task<IApplicationBuilder> SeedZallelorAuthDataAsync<TUser>(this IApplicationBuilder app, ZallelorAuthSeederOptions options)
        where TUser : ZallelorUser, new()
    {
        // This falls back to ZallelorRole and ZallelorAuthDbContext.
        return await app.SeedZallelorAuthDataAsync<TUser, ZallelorRole, ZallelorAuthDbContext>(options);
    }

    /// <summary>
    /// Seed Zallelor Auth data with custom user and role types and options
    /// </summary>
    /// <typeparam name="TUser">The custom user type that extends ZallelorUser</typeparam>
    /// <typeparam name="TRole">The custom role type that extends ZallelorRole</typeparam>
    /// <param name="app">The application builder</param>
    /// <param name="options">The seeding options</param>
    /// <returns>The application builder for chaining</returns>
    public static async Task<IApplicationBuilder> SeedZallelorAuthDataAsync<TUser, TRole>(this IApplicationBuilder app, ZallelorAuthSeederOptions options)
        where TUser : ZallelorUser, new()
        where TRole : ZallelorRole, new()
    {
        // Only the context type falls back to ZallelorAuthDbContext.
        return await app.SeedZallelorAuthDataAsync<TUser, TRole, ZallelorAuthDbContext>(options);
    }

    /// <summary>
    /// Seed Zallelor Auth data with custom user, role and context types and options
    /// </summary>
    /// <typeparam name="TUser">The custom user type that extends ZallelorUser</typeparam>
    /// <typeparam name="TRole">The custom role type that extends ZallelorRole</typeparam>
    /// <typeparam name="TContext">The custom context type that extends DbContext</typeparam>
    /// <param name="app">The application builder</param>
    /// <param name="options">The seeding options</param>
    /// <returns>The application builder for chaining</returns>
    public static async Task<IApplicationBuilder> SeedZallelorAuthDataAsync<TUser, TRole, TContext>(this IApplicationBuilder app, ZallelorAuthSeederOptions options)
        where TUser : ZallelorUser, new()
        where TRole : ZallelorRole, new()
        where TContext : DbContext
    {
        // Every generic path ends here. The scope exists only for logger resolution, and the
        // seeder is handed the root provider.
        using var scope = app.ApplicationServices.CreateScope();
        // The logger is null when no logging is registered.
        var logger = scope.ServiceProvider.GetService<ILogger<GenericZallelorAuthSeeder<TUser, TRole, TContext>>>();
        var seeder = new GenericZallelorAuthSeeder<TUser, TRole, TContext>(app.ApplicationServices, options, logger);
        await seeder.SeedAsync();
        return app;
    }

    /// <summary>
    /// Seed Zallelor Auth data with custom user type using environment configuration
    /// </summary>
    /// <typeparam name="TUser">The custom user type that extends ZallelorUser</typeparam>
    /// <param name="app">The application builder</param>
    /// <param name="prefix">The environment variable prefix</param>
    /// <returns>The application builder for chaining</returns>
    public static async Task<IApplicationBuilder> SeedZallelorAuthDataFromEnvironmentAsync<TUser>(this IApplicationBuilder app, string prefix = "ZALLELOR_AUTH_")
        where TUser : ZallelorUser, new()
    {
        var options = ZallelorAuthSeederOptions.FromEnvironment(prefix);
        // The environment path keeps the default role and context. Callers who need a custom role
        // or context must build the options and call the three-type overload themselves.
        return await app.SeedZallelorAuthDataAsync<TUser, ZallelorRole, ZallelorAuthDbContext>(options);
    }

    /// <summary>
    /// Seed Zallelor Auth data with custom user type using JSON configuration
    /// </summary>
    /// <typeparam name="TUser">The custom user type that extends ZallelorUser</typeparam>
    /// <param name="app">The application builder</param>
    /// <param name="jsonFilePath">Path to JSON configuration file</param>
    /// <returns>The application builder for chaining</returns>
    public static async Task<IApplicationBuilder> SeedZallelorAuthDataFromJsonAsync<TUser>(this IApplicationBuilder app, string jsonFilePath)
        where TUser : ZallelorUser, new()
    {
        // The file is parsed before any scope is created, so read or parse errors prevent all
        // seeding.
        var options = ZallelorAuthSeederOptions.FromJsonFile(jsonFilePath);
        // The role and context are fixed to the defaults on this path.
        return await app.SeedZallelorAuthDataAsync<TUser, ZallelorRole, ZallelorAuthDbContext>(options);
    }

    #endregion
}

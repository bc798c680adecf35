/*
 * Loads seed options from a YAML file and runs a generic seeder for the given user, role and
 * context types, returning the same builder so startup calls can chain.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zallelor.Auth.Core.Entities;

namespace Zallelor.Auth.Data.Seeding;

public static class CustomSeederExtensions
{
    public static async Task<IApplicationBuilder> SeedZallelorAuthDataFromYamlAsync<TUser, TRole, TContext>(
        this IApplicationBuilder app,
        string yamlFilePath)
        where TUser : ZallelorUser, new()
        where TRole : ZallelorRole, new()
        where TContext : DbContext
    {
        var options = CustomYamlLoader.LoadFromYaml<TUser>(yamlFilePath);
        using var scope = app.ApplicationServices.CreateScope();
        // GetService returns null when no such logger is registered, and that null is passed on to
        // the seeder.
        var logger = scope.ServiceProvider.GetService<ILogger<GenericZallelorAuthSeeder<TUser, TRole, TContext>>>();
        
        // Receives the root provider rather than the scope's provider; the scope here only
        // supplies the logger.
        var seeder = new GenericZallelorAuthSeeder<TUser, TRole, TContext>(app.ApplicationServices, options, logger);
        await seeder.SeedAsync();

        return app;
    }
}

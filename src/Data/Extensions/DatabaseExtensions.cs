/*
 * Registers an Entity Framework Core context for SQLite, PostgreSQL, MySQL or SQL Server,
 * optionally adds ASP.NET Core Identity on top of it, and applies pending migrations at startup.
 * Each public registration overload passes its type arguments to AddZallelorAuthDbContextInternal.
 * That method fills fresh DatabaseOptions and AuthOptions from the caller's callbacks and
 * registers the context through ConfigureDbContext. It then takes either the Identity path or a
 * plain context registration. The filled option objects are captured by closures that run later,
 * when the container builds context, Identity or cookie options. The UseZallelorAuthDatabase
 * methods run after the service provider is built and must name the same context type that was
 * registered.
 */
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Features.Auth;
using Zallelor.Auth.Data.Context;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Zallelor.Auth.Data.Extensions;

public static class DatabaseExtensions
{
    /// <summary>
    /// ZallelorAuth için DbContext'i kaydet (tüm varsayılan entity'lerle)
    /// </summary>
    public static IServiceCollection AddZallelorAuthDbContext(
        this IServiceCollection services,
        Action<DatabaseOptions> configureDatabaseOptions,
        Action<AuthOptions>? configureAuthOptions = null)
    {
        // Uses the built-in ZallelorAuthDbContext with the default ZallelorUser and ZallelorRole,
        // so UseZallelorAuthDatabase without a type argument migrates this registration.
        return AddZallelorAuthDbContextInternal<ZallelorUser, ZallelorRole, ZallelorAuthDbContext>(
            services, configureDatabaseOptions, configureAuthOptions);
    }

    /// <summary>
    /// Custom DbContext ile ZallelorAuth kaydet (varsayılan User/Role entity'leri)
    /// </summary>
    public static IServiceCollection AddZallelorAuthDbContext<TContext>(
        this IServiceCollection services,
        Action<DatabaseOptions> configureDatabaseOptions,
        Action<AuthOptions>? configureAuthOptions = null)
        where TContext : DbContext
    {
        // Only the context type is swapped; when Identity is enabled, the stores for ZallelorUser
        // and ZallelorRole are bound to TContext, so migrating needs
        // UseZallelorAuthDatabase<TContext>.
        return AddZallelorAuthDbContextInternal<ZallelorUser, ZallelorRole, TContext>(
            services, configureDatabaseOptions, configureAuthOptions);
    }

    /// <summary>
    /// Tam custom entity'lerle DbContext kaydet
    /// </summary>
    public static IServiceCollection AddZallelorAuthDbContext<TUser, TRole, TContext>(
        this IServiceCollection services,
        Action<DatabaseOptions> configureDatabaseOptions,
        Action<AuthOptions>? configureAuthOptions = null)
        where TUser : IdentityUser, new()
        where TRole : IdentityRole, new()
        where TContext : DbContext
    {
        // The new() constraints are repeated here because the internal method and
        // ConfigureIdentity declare them.
        return AddZallelorAuthDbContextInternal<TUser, TRole, TContext>(
            services, configureDatabaseOptions, configureAuthOptions);
    }

    public static IApplicationBuilder UseZallelorAuthDatabase(this IApplicationBuilder app, bool autoMigrate = true)
    {
        // When false the method only returns the builder, and schema changes must be applied some
        // other way.
        if (autoMigrate)
        {
            // The context is scoped, so it is resolved inside a temporary scope that disposes it
            // once migration ends; resolving it from the root provider would fail under scope
            // validation.
            using var scope = app.ApplicationServices.CreateScope();
            // This overload always resolves ZallelorAuthDbContext. A context registered through
            // the TContext overloads must be migrated with UseZallelorAuthDatabase<T>.
            var context = scope.ServiceProvider.GetRequiredService<ZallelorAuthDbContext>();
            // Migrate runs synchronously, creating the database if needed and applying each
            // pending migration; a failure throws here and stops startup.
            context.Database.Migrate();
        }

        return app;
    }

    public static IApplicationBuilder UseZallelorAuthDatabase<T>(this IApplicationBuilder app, bool autoMigrate = true)
        where T : DbContext
    {
        if (autoMigrate)
        {
            using var scope = app.ApplicationServices.CreateScope();
            // T must match the type registered through AddZallelorAuthDbContext; if nothing is
            // registered for T, GetRequiredService throws InvalidOperationException.
            var context = scope.ServiceProvider.GetRequiredService<T>();
            context.Database.Migrate();
        }

        return app;
    }
    
    /// <summary>
    /// Internal method - tüm entity configuration'ları yapar
    /// </summary>
    private static IServiceCollection AddZallelorAuthDbContextInternal<TUser, TRole, TContext>(
        IServiceCollection services,
        Action<DatabaseOptions> configureDatabaseOptions,
        Action<AuthOptions>? configureAuthOptions = null)
        where TUser : IdentityUser, new()
        where TRole : IdentityRole, new()
        where TContext : DbContext
    {
        // Database options
        var dbOptions = new DatabaseOptions();
        // The database callback is invoked without a null check, so passing null throws here
        // before anything is registered.
        configureDatabaseOptions(dbOptions);

        var authOptions = new AuthOptions();
        // With no auth callback, authOptions keeps the values AuthOptions starts with, and those
        // decide the Identity branch below.
        configureAuthOptions?.Invoke(authOptions);

        // DbContext'i kaydet
        ConfigureDbContext<TContext>(services, dbOptions);

        // Identity sistemi config
        if (authOptions.EnableIdentitySystem)
        {
            // Identity is registered after the context so AddEntityFrameworkStores can bind its
            // user and role stores to the same TContext.
            ConfigureIdentity<TUser, TRole, TContext>(services, authOptions);
        }
        else
        {
            // Identity olmadan sadece DbContext
            services.AddDbContext<TContext>();
        }

        return services;
    }

    private static void ConfigureDbContext<TContext>(IServiceCollection services, DatabaseOptions dbOptions)
        where TContext : DbContext
    {
        // The switch runs at registration time. Each provider lambda runs later, whenever the
        // container builds options for a context, and reads the captured dbOptions at that point.
        switch (dbOptions.DbType)
        {
            case DbType.SQLite:
                services.AddDbContext<TContext>(opt =>
                {
                    // SQLite gets no retry strategy, only the shared logging and error flags.
                    opt.UseSqlite(dbOptions.ConnectionString);
                    ConfigureCommonDbContextOptions(opt, dbOptions);
                });
                break;

            case DbType.PostgreSQL:
                services.AddDbContext<TContext>(opt =>
                {
                    opt.UseNpgsql(dbOptions.ConnectionString, npgsqlOptions =>
                    {
                        // A null or empty SchemaName leaves the migrations history table in the
                        // provider's default schema; otherwise the table is placed in SchemaName.
                        // Here the setting affects only the history table.
                        if (!string.IsNullOrEmpty(dbOptions.SchemaName))
                        {
                            npgsqlOptions.MigrationsHistoryTable("__EFMigrationsHistory", dbOptions.SchemaName);
                        }
                        
                        // errorCodesToAdd null retries only the errors Npgsql already treats as
                        // transient. For example, MaxRetryCount 5 and MaxRetryDelaySeconds 30
                        // allow up to five retries with each wait capped at 30 seconds. With a
                        // retrying strategy, EF Core rejects user-started transactions that are
                        // not run through the context's execution strategy.
                        npgsqlOptions.EnableRetryOnFailure(
                            maxRetryCount: dbOptions.MaxRetryCount,
                            maxRetryDelay: TimeSpan.FromSeconds(dbOptions.MaxRetryDelaySeconds),
                            errorCodesToAdd: null);
                    });
                    ConfigureCommonDbContextOptions(opt, dbOptions);
                });
                break;

            case DbType.MySQL:
                services.AddDbContext<TContext>(opt =>
                {
                    opt.UseMySQL(dbOptions.ConnectionString, mySqlOptions =>
                    {
                        // Same retry settings as PostgreSQL; no schema option is set for MySQL, so
                        // SchemaName has no effect for this provider.
                        mySqlOptions.EnableRetryOnFailure(
                            maxRetryCount: dbOptions.MaxRetryCount,
                            maxRetryDelay: TimeSpan.FromSeconds(dbOptions.MaxRetryDelaySeconds),
                            errorNumbersToAdd: null);
                    });
                    ConfigureCommonDbContextOptions(opt, dbOptions);
                });
                break;

            case DbType.SqlServer:
                services.AddDbContext<TContext>(opt =>
                {
                    opt.UseSqlServer(dbOptions.ConnectionString, sqlServerOptions =>
                    {
                        // Same retry rule for SQL Server, and SchemaName is likewise not applied.
                        sqlServerOptions.EnableRetryOnFailure(
                            maxRetryCount: dbOptions.MaxRetryCount,
                            maxRetryDelay: TimeSpan.FromSeconds(dbOptions.MaxRetryDelaySeconds),
                            errorNumbersToAdd: null);
                    });
                    ConfigureCommonDbContextOptions(opt, dbOptions);
                });
                break;

            default:
                // The exception is thrown from the registration call itself, so a bad DbType
                // surfaces during service setup rather than on first database use.
                throw new ArgumentException($"Unsupported database type: {dbOptions.DbType}");
        }
    }

    private static void ConfigureIdentity<TUser, TRole, TContext>(
        IServiceCollection services,
        AuthOptions authOptions)
        where TUser : IdentityUser, new()
        where TRole : IdentityRole, new()
        where TContext : DbContext
    {
        // Identity options
        var identityBuilder = services.AddIdentityCore<TUser>(opt =>
        {
            // This callback runs when IdentityOptions are first resolved and reads authOptions at
            // that time.
            ConfigureIdentityOptions<TUser>(opt, authOptions);
        });
        
        // Generic type'ları ayarla 
        identityBuilder = new IdentityBuilder(identityBuilder.UserType, typeof(TRole), identityBuilder.Services);

        // AddIdentityCore leaves the role type empty; the builder rebuilt above carries TRole, so
        // the role manager and the EF role store are registered for it. AddDefaultTokenProviders
        // supplies the generators for confirmation and password reset tokens.
        identityBuilder.AddRoles<TRole>()
                       .AddRoleManager<RoleManager<TRole>>()
                       .AddEntityFrameworkStores<TContext>()
                       .AddDefaultTokenProviders()
                       .AddSignInManager();
        
        // UserManager'ı da explicit olarak kaydet
        services.AddScoped<UserManager<TUser>>();
        // These use Add, so they come after the builder's own registrations, and the container
        // resolves the last registration of a service type.
        services.AddScoped<SignInManager<TUser>>();
        // SignInManager signs in and out through Identity's cookie schemes.
        services.AddAuthentication().AddIdentityCookies();

        // Cookie authentication (optional)
        if (authOptions.EnableCookie)
        {
            // Without EnableCookie, the Identity cookie schemes keep their built-in paths and
            // lifetime.
            ConfigureCookieOptions(services, authOptions);
        }
    }

    private static void ConfigureIdentityOptions<TUser>(IdentityOptions opt, AuthOptions authOptions)
        where TUser : IdentityUser
    {
        // Settings fall back at two levels. A null IdentityOptions takes every default in the else
        // branch, and a null Password, Lockout, User or SignIn section takes that section's
        // defaults. The two copies of the default values must be kept equal by hand.
        if (authOptions.IdentityOptions != null)
        {
            // Custom Identity configuration kullan
            if (authOptions.IdentityOptions.Password != null)
            {
                // A supplied Password section replaces all six fields, so a field left unset there
                // takes its type's initial value, not the defaults below.
                opt.Password.RequireDigit = authOptions.IdentityOptions.Password.RequireDigit;
                opt.Password.RequireLowercase = authOptions.IdentityOptions.Password.RequireLowercase;
                opt.Password.RequireUppercase = authOptions.IdentityOptions.Password.RequireUppercase;
                opt.Password.RequireNonAlphanumeric = authOptions.IdentityOptions.Password.RequireNonAlphanumeric;
                opt.Password.RequiredLength = authOptions.IdentityOptions.Password.RequiredLength;
                opt.Password.RequiredUniqueChars = authOptions.IdentityOptions.Password.RequiredUniqueChars;
            }
            else
            {
                // Default password settings
                opt.Password.RequireDigit = true;
                opt.Password.RequireLowercase = true;
                opt.Password.RequireUppercase = true;
                opt.Password.RequireNonAlphanumeric = true;
                opt.Password.RequiredLength = 8;
                opt.Password.RequiredUniqueChars = 1;
            }

            if (authOptions.IdentityOptions.Lockout != null)
            {
                // The minutes value becomes a TimeSpan; 15 gives a 15-minute lockout once
                // MaxFailedAccessAttempts failed sign-ins are reached.
                opt.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(authOptions.IdentityOptions.Lockout.DefaultLockoutTimeSpanMinutes);
                opt.Lockout.MaxFailedAccessAttempts = authOptions.IdentityOptions.Lockout.MaxFailedAccessAttempts;
                opt.Lockout.AllowedForNewUsers = authOptions.IdentityOptions.Lockout.AllowedForNewUsers;
            }
            else
            {
                // Default lockout settings
                opt.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(15);
                opt.Lockout.MaxFailedAccessAttempts = 5;
                // AllowedForNewUsers true lets lockout apply to accounts as soon as they are
                // created.
                opt.Lockout.AllowedForNewUsers = true;
            }

            if (authOptions.IdentityOptions.User != null)
            {
                opt.User.RequireUniqueEmail = authOptions.IdentityOptions.User.RequireUniqueEmail;
                
                // A null or empty character list keeps Identity's built-in allowed set.
                if (!string.IsNullOrEmpty(authOptions.IdentityOptions.User.AllowedUserNameCharacters))
                {
                    opt.User.AllowedUserNameCharacters = authOptions.IdentityOptions.User.AllowedUserNameCharacters;
                }
            }
            else
            {
                // With no User section, only unique emails are enforced, and the allowed user name
                // characters stay at Identity's built-in set.
                opt.User.RequireUniqueEmail = true;
            }

            if (authOptions.IdentityOptions.SignIn != null)
            {
                opt.SignIn.RequireConfirmedEmail = authOptions.IdentityOptions.SignIn.RequireConfirmedEmail;
                opt.SignIn.RequireConfirmedPhoneNumber = authOptions.IdentityOptions.SignIn.RequireConfirmedPhoneNumber;
                opt.SignIn.RequireConfirmedAccount = authOptions.IdentityOptions.SignIn.RequireConfirmedAccount;
            }
            else
            {
                // By default no confirmation is required, so users can sign in before confirming
                // email, phone or account.
                opt.SignIn.RequireConfirmedEmail = false;
                opt.SignIn.RequireConfirmedPhoneNumber = false;
                opt.SignIn.RequireConfirmedAccount = false;
            }
        }
        else
        {
            // Default Identity configuration - tüm ayarlar için defaults
            opt.Password.RequireDigit = true;
            opt.Password.RequireLowercase = true;
            opt.Password.RequireUppercase = true;
            opt.Password.RequireNonAlphanumeric = true;
            opt.Password.RequiredLength = 8;
            opt.Password.RequiredUniqueChars = 1;

            opt.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(15);
            opt.Lockout.MaxFailedAccessAttempts = 5;
            opt.Lockout.AllowedForNewUsers = true;

            opt.User.RequireUniqueEmail = true;

            opt.SignIn.RequireConfirmedEmail = false;
            opt.SignIn.RequireConfirmedPhoneNumber = false;
            opt.SignIn.RequireConfirmedAccount = false;
        }
    }

    private static void ConfigureCookieOptions(IServiceCollection services, AuthOptions authOptions)
    {
        // ConfigureApplicationCookie affects only the application cookie scheme added by
        // AddIdentityCookies, not the external or two-factor ones.
        services.ConfigureApplicationCookie(options =>
        {
            if (authOptions.CookieOptions != null)
            {
                options.LoginPath = authOptions.CookieOptions.LoginPath;
                options.LogoutPath = authOptions.CookieOptions.LogoutPath;
                options.AccessDeniedPath = authOptions.CookieOptions.AccessDeniedPath;
                options.SlidingExpiration = authOptions.CookieOptions.SlidingExpiration;
                // ExpirationMinutes becomes the ticket lifetime. With SlidingExpiration on, a
                // request made after more than half of it has passed renews the cookie, for
                // example past 15 minutes of a 30-minute ticket.
                options.ExpireTimeSpan = TimeSpan.FromMinutes(authOptions.CookieOptions.ExpirationMinutes);
            }
            else
            {
                // Default cookie settings
                options.LoginPath = "/login";
                options.LogoutPath = "/logout";
                options.AccessDeniedPath = "/access-denied";
                options.SlidingExpiration = true;
                options.ExpireTimeSpan = TimeSpan.FromMinutes(30);
            }
        });
    }

    private static void ConfigureCommonDbContextOptions(DbContextOptionsBuilder options, DatabaseOptions dbOptions)
    {
        // These flags are applied for every provider; sensitive data logging writes parameter
        // values into logs and exception messages.
        if (dbOptions.EnableSensitiveDataLogging)
        {
            options.EnableSensitiveDataLogging();
        }
        
        // Detailed errors adds extra checks so that failures while reading query results name the
        // value that failed.
        if (dbOptions.EnableDetailedErrors)
        {
            options.EnableDetailedErrors();
        }
    }
}

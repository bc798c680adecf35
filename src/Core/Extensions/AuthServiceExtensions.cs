using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Features.Auth;
using Zallelor.Auth.Core.Features.Auth.Interfaces;
using Zallelor.Auth.Core.Features.Users;
using Zallelor.Auth.Data.Context;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System.Text;
using Zallelor.Auth.Core.Features.ApiKeys;
using Zallelor.Auth.Core.Features.Permissions;
using Zallelor.Auth.Core.Features.Impersonation;
using System.IdentityModel.Tokens.Jwt;

namespace Zallelor.Auth.Core.Extensions;

/// <summary>
/// Extension methods for configuring Zallelor Auth services.
/// </summary>
public static class AuthServiceExtensions
{
    /// <summary>
    /// Adds the Zallelor Auth services to the specified <see cref="IServiceCollection" />.
    /// </summary>
    /// <param name="services">The services collection.</param>
    /// <returns>The services collection.</returns>
    public static IServiceCollection AddZallelorAuth(
        this IServiceCollection services)
    {
        // Building a provider here only to read IConfiguration creates a second container with its
        // own singletons; the configuration-taking overload avoids this.
        IConfiguration configuration = services.BuildServiceProvider().GetRequiredService<IConfiguration>();
        return AddZallelorAuth(services, configuration);
    }
    /// <summary>
    /// Adds the Zallelor Auth services to the specified <see cref="IServiceCollection" /> with a custom user type.
    /// </summary>
    /// <typeparam name="TUser">The type of the user, must derive from IdentityUser.</typeparam>
    /// <param name="services">The services collection.</param>
    /// <returns>The services collection.</returns>
    public static IServiceCollection AddZallelorAuth<TUser>(
        this IServiceCollection services) 
        where TUser : IdentityUser, new()
    {
        IConfiguration configuration = services.BuildServiceProvider().GetRequiredService<IConfiguration>();
        return AddZallelorAuth<TUser>(services, configuration);
    }
    /// <summary>
    /// Adds the Zallelor Auth services to the specified <see cref="IServiceCollection" /> with custom DbContext and User types.
    /// </summary>
    /// <typeparam name="TContext">The type of the DbContext, must derive from DbContext.</typeparam>
    /// <typeparam name="TUser">The type of the user, must derive from IdentityUser.</typeparam>
    /// <param name="services">The services collection.</param>
    /// <returns>The services collection.</returns>
    public static IServiceCollection AddZallelorAuth<TContext, TUser>(this IServiceCollection services)
        where TContext : DbContext
        where TUser : IdentityUser, new()
    {
        IConfiguration configuration = services.BuildServiceProvider().GetRequiredService<IConfiguration>();
        return AddZallelorAuth<TContext, TUser>(services, configuration);
    }

    /// <summary>
    /// Adds the Zallelor Auth services to the specified <see cref="IServiceCollection" /> with custom DbContext and User types and a specific configuration instance.
    /// </summary>
    /// <typeparam name="TContext">The type of the DbContext, must derive from DbContext.</typeparam>
    /// <typeparam name="TUser">The type of the user, must derive from IdentityUser.</typeparam>
    /// <param name="services">The services collection.</param>
    /// <param name="configuration">The configuration used for binding options.</param>
    /// <returns>The services collection.</returns>
    public static IServiceCollection AddZallelorAuth<TContext, TUser>(this IServiceCollection services, IConfiguration configuration)
        where TContext : DbContext
        where TUser : IdentityUser, new()
    {
        // Binding happens once, at registration time, into this local instance; later
        // configuration reloads do not reach the values captured by the lambdas below.
        AuthOptions authOptions = new AuthOptions();
        configuration.GetSection("Authentication").Bind(authOptions);
        // A provider section is bound only when its Enable flag is true, so a disabled provider
        // keeps whatever options object the Authentication section gave it, possibly null.
        if (authOptions.EnableJWT)
        {
            authOptions.JwtOptions ??= new JwtOptions();
            configuration.GetSection("Jwt").Bind(authOptions.JwtOptions);
        }
        if (authOptions.EnableCookie)
        {
            authOptions.CookieOptions ??= new CookieAuthOptions();
            configuration.GetSection("Cookie").Bind(authOptions.CookieOptions);
        }
        if (authOptions.EnableOpenID)
        {
            authOptions.OpenIDOptions ??= new OpenIDOptions();
            configuration.GetSection("OpenID").Bind(authOptions.OpenIDOptions);
        }
        if (authOptions.EnableApiKey)
        {
            authOptions.ApiKeyOptions ??= new ApiKeyOptions();
            configuration.GetSection("ApiKey").Bind(authOptions.ApiKeyOptions);
        }

        if (authOptions.EnableImpersonation)
        {
            // Impersonation is registered here and again in ConfigureZallelorAuthServices with the
            // same closed generic type; AddScoped appends, so the later registration is the one
            // resolved.
            services.AddScoped<ImpersonationService<TContext, TUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>>();
        }

        // The bound values are copied member by member into the options pipeline; the nested
        // option objects are shared by reference with the local authOptions.
        services.Configure<AuthOptions>(options =>
        {
            options.EnableJWT = authOptions.EnableJWT;
            options.EnableCookie = authOptions.EnableCookie;
            options.EnableOpenID = authOptions.EnableOpenID;
            options.EnableApiKey = authOptions.EnableApiKey;
            options.EnableImpersonation = authOptions.EnableImpersonation;

            options.JwtOptions = authOptions.JwtOptions;
            options.CookieOptions = authOptions.CookieOptions;
            options.OpenIDOptions = authOptions.OpenIDOptions;
            options.ApiKeyOptions = authOptions.ApiKeyOptions;
            options.EnableIdentitySystem = authOptions.EnableIdentitySystem;
            options.IdentityOptions = authOptions.IdentityOptions;
        });

        return ConfigureZallelorAuthServices<TContext, TUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>(services, authOptions);
    }

    /// <summary>
    /// Adds the Zallelor Auth services to the specified <see cref="IServiceCollection" /> using the default DbContext and User types with a custom configuration.
    /// </summary>
    /// <param name="services">The services collection.</param>
    /// <param name="configuration">The configuration used for binding options.</param>
    /// <returns>The services collection.</returns>
    public static IServiceCollection AddZallelorAuth(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        var authOptions = new AuthOptions();
        configuration.GetSection("Authentication").Bind(authOptions);
        if (authOptions.EnableJWT)
        {
            authOptions.JwtOptions ??= new JwtOptions();
            configuration.GetSection("Jwt").Bind(authOptions.JwtOptions);
        }
        if (authOptions.EnableCookie)
        {
            authOptions.CookieOptions ??= new CookieAuthOptions();
            configuration.GetSection("Cookie").Bind(authOptions.CookieOptions);
        }
        if (authOptions.EnableOpenID)
        {
            authOptions.OpenIDOptions ??= new OpenIDOptions();
            configuration.GetSection("OpenID").Bind(authOptions.OpenIDOptions);
        }
        if (authOptions.EnableApiKey)
        {
            authOptions.ApiKeyOptions ??= new ApiKeyOptions();
            configuration.GetSection("ApiKey").Bind(authOptions.ApiKeyOptions);
        }

        if (authOptions.EnableImpersonation)
        {
            services.AddScoped<ImpersonationService<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>>();
        }

        services.Configure<AuthOptions>(options =>
        {
            options.EnableJWT = authOptions.EnableJWT;
            options.EnableCookie = authOptions.EnableCookie;
            options.EnableOpenID = authOptions.EnableOpenID;
            options.EnableApiKey = authOptions.EnableApiKey;
            options.EnableImpersonation = authOptions.EnableImpersonation;

            options.JwtOptions = authOptions.JwtOptions;
            options.CookieOptions = authOptions.CookieOptions;
            options.OpenIDOptions = authOptions.OpenIDOptions;
            options.ApiKeyOptions = authOptions.ApiKeyOptions;
            options.EnableIdentitySystem = authOptions.EnableIdentitySystem;
            options.IdentityOptions = authOptions.IdentityOptions;
        });

        return ConfigureZallelorAuthServices(services, authOptions);
    }

    /// <summary>
    /// Adds the Zallelor Auth services to the specified <see cref="IServiceCollection" /> using a custom User type and a specific configuration instance.
    /// </summary>
    /// <typeparam name="TUser">The type of the user, must derive from IdentityUser.</typeparam>
    /// <param name="services">The services collection.</param>
    /// <param name="configuration">The configuration used for binding options.</param>
    /// <returns>The services collection.</returns>
    public static IServiceCollection AddZallelorAuth<TUser>(
        this IServiceCollection services,
        IConfiguration configuration)
        where TUser : IdentityUser, new()
    {
        var authOptions = new AuthOptions();
        configuration.GetSection("Authentication").Bind(authOptions);
        if (authOptions.EnableJWT)
        {
            authOptions.JwtOptions ??= new JwtOptions();
            configuration.GetSection("Jwt").Bind(authOptions.JwtOptions);
        }
        if (authOptions.EnableCookie)
        {
            authOptions.CookieOptions ??= new CookieAuthOptions();
            configuration.GetSection("Cookie").Bind(authOptions.CookieOptions);
        }
        if (authOptions.EnableOpenID)
        {
            authOptions.OpenIDOptions ??= new OpenIDOptions();
            configuration.GetSection("OpenID").Bind(authOptions.OpenIDOptions);
        }
        if (authOptions.EnableApiKey)
        {
            authOptions.ApiKeyOptions ??= new ApiKeyOptions();
            configuration.GetSection("ApiKey").Bind(authOptions.ApiKeyOptions);
        }

        if (authOptions.EnableImpersonation)
        {
            services.AddScoped<ImpersonationService<TUser>>();
        }

        services.Configure<AuthOptions>(options =>
        {
            options.EnableJWT = authOptions.EnableJWT;
            options.EnableCookie = authOptions.EnableCookie;
            options.EnableOpenID = authOptions.EnableOpenID;
            options.EnableApiKey = authOptions.EnableApiKey;
            options.EnableImpersonation = authOptions.EnableImpersonation;

            options.JwtOptions = authOptions.JwtOptions;
            options.CookieOptions = authOptions.CookieOptions;
            options.OpenIDOptions = authOptions.OpenIDOptions;
            options.ApiKeyOptions = authOptions.ApiKeyOptions;
            options.EnableIdentitySystem = authOptions.EnableIdentitySystem;
            options.IdentityOptions = authOptions.IdentityOptions;
        });

        return ConfigureZallelorAuthServices<TUser>(services, authOptions);
    }

    /// <summary>
    /// Adds the Zallelor Auth services to the specified <see cref="IServiceCollection" /> using custom authentication options.
    /// </summary>
    /// <param name="services">The services collection.</param>
    /// <param name="configureAuth">The delegate to configure the auth options.</param>
    /// <returns>The services collection.</returns>
    public static IServiceCollection AddZallelorAuth(
        this IServiceCollection services,
        Action<AuthOptions> configureAuth)
    {
        IConfiguration configuration = services.BuildServiceProvider().GetRequiredService<IConfiguration>();
        var authOptions = new AuthOptions();
        configuration.GetSection("Authentication").Bind(authOptions);
        if (authOptions.EnableJWT)
        {
            authOptions.JwtOptions ??= new JwtOptions();
            configuration.GetSection("Jwt").Bind(authOptions.JwtOptions);
        }
        if (authOptions.EnableCookie)
        {
            authOptions.CookieOptions ??= new CookieAuthOptions();
            configuration.GetSection("Cookie").Bind(authOptions.CookieOptions);
        }
        if (authOptions.EnableOpenID)
        {
            authOptions.OpenIDOptions ??= new OpenIDOptions();
            configuration.GetSection("OpenID").Bind(authOptions.OpenIDOptions);
        }
        if (authOptions.EnableApiKey)
        {
            authOptions.ApiKeyOptions ??= new ApiKeyOptions();
            configuration.GetSection("ApiKey").Bind(authOptions.ApiKeyOptions);
        }

        if (authOptions.EnableImpersonation)
        {
            services.AddScoped<ImpersonationService>();
        }

        // The delegate runs after the configuration is bound and after impersonation is
        // registered, so it can override bound values, but turning EnableImpersonation on or off
        // here does not change whether the impersonation service was added above.
        configureAuth(authOptions);

        services.Configure<AuthOptions>(options =>
        {
            options.EnableJWT = authOptions.EnableJWT;
            options.EnableCookie = authOptions.EnableCookie;
            options.EnableOpenID = authOptions.EnableOpenID;
            options.EnableApiKey = authOptions.EnableApiKey;
            options.EnableImpersonation = authOptions.EnableImpersonation;

            options.JwtOptions = authOptions.JwtOptions;
            options.CookieOptions = authOptions.CookieOptions;
            options.OpenIDOptions = authOptions.OpenIDOptions;
            options.ApiKeyOptions = authOptions.ApiKeyOptions;
            options.EnableIdentitySystem = authOptions.EnableIdentitySystem;
            options.IdentityOptions = authOptions.IdentityOptions;
        });

        return ConfigureZallelorAuthServices(services, authOptions);
    }

    /// <summary>
    /// Adds the Zallelor Auth services to the specified <see cref="IServiceCollection" /> using a custom User type with custom authentication options.
    /// </summary>
    /// <typeparam name="TUser">The type of the user, must derive from IdentityUser.</typeparam>
    /// <param name="services">The services collection.</param>
    /// <param name="configureAuth">The delegate to configure the auth options.</param>
    /// <returns>The services collection.</returns>
    public static IServiceCollection AddZallelorAuth<TUser>(
        this IServiceCollection services,
        Action<AuthOptions> configureAuth)
        where TUser : IdentityUser, new()
    {
        IConfiguration configuration = services.BuildServiceProvider().GetRequiredService<IConfiguration>();
        var authOptions = new AuthOptions();
        configuration.GetSection("Authentication").Bind(authOptions);
        if (authOptions.EnableJWT)
        {
            authOptions.JwtOptions ??= new JwtOptions();
            configuration.GetSection("Jwt").Bind(authOptions.JwtOptions);
        }
        if (authOptions.EnableCookie)
        {
            authOptions.CookieOptions ??= new CookieAuthOptions();
            configuration.GetSection("Cookie").Bind(authOptions.CookieOptions);
        }
        if (authOptions.EnableOpenID)
        {
            authOptions.OpenIDOptions ??= new OpenIDOptions();
            configuration.GetSection("OpenID").Bind(authOptions.OpenIDOptions);
        }
        if (authOptions.EnableApiKey)
        {
            authOptions.ApiKeyOptions ??= new ApiKeyOptions();
            configuration.GetSection("ApiKey").Bind(authOptions.ApiKeyOptions);
        }

        if (authOptions.EnableImpersonation)
        {
            services.AddScoped<ImpersonationService<ZallelorAuthDbContext, TUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>>();
        }

        // Same order as the non-generic delegate overload: the delegate can change bound values
        // but not the impersonation registration already made above.
        configureAuth(authOptions);

        services.Configure<AuthOptions>(options =>
        {
            options.EnableJWT = authOptions.EnableJWT;
            options.EnableCookie = authOptions.EnableCookie;
            options.EnableOpenID = authOptions.EnableOpenID;
            options.EnableApiKey = authOptions.EnableApiKey;
            options.EnableImpersonation = authOptions.EnableImpersonation;

            options.JwtOptions = authOptions.JwtOptions;
            options.CookieOptions = authOptions.CookieOptions;
            options.OpenIDOptions = authOptions.OpenIDOptions;
            options.ApiKeyOptions = authOptions.ApiKeyOptions;
            options.EnableIdentitySystem = authOptions.EnableIdentitySystem;
            options.IdentityOptions = authOptions.IdentityOptions;
        });

        return ConfigureZallelorAuthServices<TUser>(services, authOptions);
    }

    private static IServiceCollection ConfigureZallelorAuthServices(IServiceCollection services, AuthOptions authOptions)
    {
        return ConfigureZallelorAuthServices<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>(services, authOptions);
    }

    private static IServiceCollection ConfigureZallelorAuthServices<TUser>(IServiceCollection services, AuthOptions authOptions) 
        where TUser : IdentityUser, new()
    {
        return ConfigureZallelorAuthServices<ZallelorAuthDbContext, TUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>(services, authOptions);
    }

    /// <summary>
    /// Each enabled provider adds its own scoped service. A single IAuthService resolves to the
    /// first enabled one in the order JWT, cookie, OpenID, API key, so login and refresh go
    /// through a password service whenever one is on.
    /// </summary>
    private static IServiceCollection ConfigureZallelorAuthServices<TContext, TUser, TRole, TPermission, TApiKey>(IServiceCollection services, AuthOptions authOptions)
        where TContext : DbContext
        where TUser : IdentityUser, new()
        where TRole : IdentityRole, new()
        where TPermission : class, new()
        where TApiKey : class, new()
    {
        services.AddZallelorAuthCoreServices<TContext, TUser, TRole, TPermission, TApiKey>();

        // Requests authenticate with a bearer token when JWT is on, else with the Identity cookie.
        var authenticationBuilder = services.AddAuthentication(options =>
            options.DefaultScheme = authOptions.EnableJWT ? JwtBearerDefaults.AuthenticationScheme : IdentityConstants.ApplicationScheme);

        if (authOptions.EnableJWT)
        {
            // Fallbacks apply when the JWT section was null after binding: key, issuer and
            // audience become empty and expiry becomes 30 minutes.
            services.Configure<JwtOptions>(opt =>
            {
                opt.Key = authOptions.JwtOptions?.Key ?? "";
                opt.Issuer = authOptions.JwtOptions?.Issuer ?? "";
                opt.Audience = authOptions.JwtOptions?.Audience ?? "";
                opt.ExpirationMinutes = authOptions.JwtOptions?.ExpirationMinutes ?? 30;
                opt.RefreshTokenExpirationDays = authOptions.JwtOptions?.RefreshTokenExpirationDays ?? 7;
                opt.EnableRefreshTokens = authOptions.JwtOptions?.EnableRefreshTokens ?? true;
            });

            authenticationBuilder.AddJwtBearer(options =>
            {
                // Metadata over plain HTTP is accepted.
                options.RequireHttpsMetadata = false;
                options.SaveToken = true;
                // Issuer and audience checks are switched on only when a value is configured, so
                // an empty Issuer or Audience disables that check instead of requiring an empty
                // value.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(authOptions.JwtOptions?.Key ?? "")),
                    ValidateIssuer = !string.IsNullOrEmpty(authOptions.JwtOptions?.Issuer),
                    ValidIssuer = authOptions.JwtOptions?.Issuer,
                    ValidateAudience = !string.IsNullOrEmpty(authOptions.JwtOptions?.Audience),
                    ValidAudience = authOptions.JwtOptions?.Audience,
                    ClockSkew = TimeSpan.Zero
                };
            });

            services.AddScoped<IAuthService, JwtAuthService<TContext, TUser, TRole, TPermission, TApiKey>>();
        }

        if (authOptions.EnableCookie)
        {
            services.Configure<CookieAuthOptions>(opt =>
            {
                opt.LoginPath = authOptions.CookieOptions?.LoginPath ?? "/login";
                opt.LogoutPath = authOptions.CookieOptions?.LogoutPath ?? "/logout";
                opt.AccessDeniedPath = authOptions.CookieOptions?.AccessDeniedPath ?? "/access-denied";
                opt.SlidingExpiration = authOptions.CookieOptions?.SlidingExpiration ?? true;
                opt.ExpirationMinutes = authOptions.CookieOptions?.ExpirationMinutes ?? 30;
            });

            // These settings configure the Identity application cookie; no cookie scheme is added
            // to authenticationBuilder here, so this relies on Identity having registered that
            // scheme.
            services.ConfigureApplicationCookie(options =>
            {
                options.LoginPath = authOptions.CookieOptions?.LoginPath ?? "/login";
                options.LogoutPath = authOptions.CookieOptions?.LogoutPath ?? "/logout";
                options.AccessDeniedPath = authOptions.CookieOptions?.AccessDeniedPath ?? "/access-denied";
                options.SlidingExpiration = authOptions.CookieOptions?.SlidingExpiration ?? true;
                // ExpirationMinutes is converted to a TimeSpan, so 30 means a 30-minute cookie,
                // renewed on activity while SlidingExpiration is true.
                options.ExpireTimeSpan = TimeSpan.FromMinutes(authOptions.CookieOptions?.ExpirationMinutes ?? 30);
            });

            services.TryAddScoped<IAuthService, CookieAuthService<TContext, TUser, TRole, TPermission, TApiKey>>();
        }

        if (authOptions.EnableOpenID)
        {
            services.Configure<OpenIDOptions>(opt =>
            {
                opt.Authority = authOptions.OpenIDOptions?.Authority ?? "";
                opt.ClientId = authOptions.OpenIDOptions?.ClientId ?? "";
                opt.ClientSecret = authOptions.OpenIDOptions?.ClientSecret ?? "";
                opt.ResponseType = authOptions.OpenIDOptions?.ResponseType ?? "code";
                opt.GetClaimsFromUserInfoEndpoint = authOptions.OpenIDOptions?.GetClaimsFromUserInfoEndpoint ?? true;
                opt.Scopes = authOptions.OpenIDOptions?.Scopes ?? new List<string> { "openid", "profile", "email" };
            });

            authenticationBuilder.AddOpenIdConnect(options =>
            {
                // Authority, ClientId and ClientSecret have no fallback on the handler itself, so
                // a missing OpenID section leaves them null here.
                options.Authority = authOptions.OpenIDOptions?.Authority;
                options.ClientId = authOptions.OpenIDOptions?.ClientId;
                options.ClientSecret = authOptions.OpenIDOptions?.ClientSecret;
                options.ResponseType = authOptions.OpenIDOptions?.ResponseType ?? "code";
                options.SaveTokens = true;
                // The principal the provider returns is signed in to Identity's application cookie.
                options.SignInScheme = IdentityConstants.ApplicationScheme;
                options.GetClaimsFromUserInfoEndpoint = authOptions.OpenIDOptions?.GetClaimsFromUserInfoEndpoint ?? true;
                // The framework's default scopes are cleared first so that the configured list
                // replaces them instead of adding to them; an empty configured list leaves no
                // scopes at all.
                options.Scope.Clear();
                var scopes = authOptions.OpenIDOptions?.Scopes ?? new List<string> { "openid", "profile", "email" };
                foreach (var scope in scopes)
                {
                    options.Scope.Add(scope);
                }
                // OpenIdAuthService, which reads the request's principal, finds, links or provisions
                // the local user of the provider's principal and refuses a disabled one. The cookie then
                // holds the local user's principal, built by SignInManager as in the cookie setting,
                // plus the service's claims.
                options.Events.OnTokenValidated = async context =>
                {
                    var openIdAuthService = context.HttpContext.RequestServices.GetRequiredService<OpenIdAuthService<TContext, TUser, TRole, TPermission, TApiKey>>();
                    context.HttpContext.User = context.Principal!;
                    var result = await openIdAuthService.AuthenticateAsync(string.Empty, string.Empty);
                    if (!result.Succeeded)
                    {
                        context.Fail(result.ErrorMessage ?? "OpenID sign-in failed");
                        return;
                    }
                    var signInManager = context.HttpContext.RequestServices.GetRequiredService<SignInManager<TUser>>();
                    var principal = await signInManager.CreateUserPrincipalAsync((await signInManager.UserManager.FindByIdAsync(result.User!.Id))!);
                    principal.Identities.First().AddClaims((await openIdAuthService.CreateClaimsPrincipalAsync(result.User)).Claims);
                    context.Principal = principal;
                };
            });

            services.AddScoped<OpenIdAuthService<TContext, TUser, TRole, TPermission, TApiKey>>();
            services.TryAddScoped<IAuthService>(sp => sp.GetRequiredService<OpenIdAuthService<TContext, TUser, TRole, TPermission, TApiKey>>());
        }

        if (authOptions.EnableApiKey)
        {
            services.Configure<ApiKeyOptions>(opt =>
            {
                opt.HeaderName = authOptions.ApiKeyOptions?.HeaderName ?? "X-Api-Key";
            });

            services.AddScoped<ApiKeyAuthService<TContext, TUser, TRole, TPermission, TApiKey>>();
            services.TryAddScoped<IAuthService>(sp => sp.GetRequiredService<ApiKeyAuthService<TContext, TUser, TRole, TPermission, TApiKey>>());
            // UseZallelorAuth's API-key step reaches the service under this key.
            services.AddKeyedScoped<IAuthService>("ApiKey", (sp, _) => sp.GetRequiredService<ApiKeyAuthService<TContext, TUser, TRole, TPermission, TApiKey>>());
        }

        // For the Action overloads this registers the generic service in addition to the
        // non-generic one registered by the caller. IImpersonationService resolves to this one.
        if (authOptions.EnableImpersonation)
        {
            services.AddScoped<ImpersonationService<TContext, TUser, TRole, TPermission, TApiKey>>();
            services.AddScoped<IImpersonationService>(sp => sp.GetRequiredService<ImpersonationService<TContext, TUser, TRole, TPermission, TApiKey>>());
        }

        return services;
    }

    /// <summary>
    /// Adds the Zallelor Authorization system to the specified <see cref="IServiceCollection" />.
    /// </summary>
    /// <param name="services">The services collection.</param>
    /// <param name="configureAuthorization">An optional delegate to configure authorization options.</param>
    /// <returns>The services collection.</returns>
    public static IServiceCollection AddZallelorAuthorization(
        this IServiceCollection services,
        Action<AuthorizationOptions>? configureAuthorization = null)
    {
        services.AddAuthorization(options =>
        {
            // Any endpoint using the "PermissionRequired" policy depends on
            // PermissionAuthorizationHandler, registered below, to succeed the requirement;
            // without a handler the requirement always fails.
            options.AddPolicy("PermissionRequired", policy =>
                policy.Requirements.Add(new PermissionRequirement()));

            // The caller's delegate runs after the built-in policy is added, so it can replace
            // "PermissionRequired" by adding a policy with the same name.
            configureAuthorization?.Invoke(options);
        });

        services.AddScoped<IAuthorizationHandler, PermissionAuthorizationHandler>();

        return services;
    }

    /// <summary>
    /// Configures the application to use Zallelor Auth middleware pipelines.
    /// </summary>
    /// <param name="app">The application builder.</param>
    /// <param name="configuration">The configuration.</param>
    /// <returns>The application builder.</returns>
    public static IApplicationBuilder UseZallelorAuth(this IApplicationBuilder app, IConfiguration configuration)
    {
        // Authentication must come before authorization so that the user is known when policies
        // are evaluated.
        app.UseAuthentication();
        // The API-key step runs between UseAuthentication and UseAuthorization: a key it accepts
        // is stored in HttpContext.Items, and a key with an owner makes that user context.User
        // for the authorization checks that follow.
        if (configuration.GetValue<bool>("Authentication:EnableApiKey"))
        {
            // The header name is read straight from configuration here, independently of the
            // ApiKeyOptions bound during service registration; both fall back to "X-Api-Key", so
            // changing one default without the other splits them.
            string apiKeyHeaderName = configuration["ApiKey:HeaderName"] ?? "X-Api-Key";
            app.Use(async (context, next) =>
            {
                if (context.Request.Headers.TryGetValue(apiKeyHeaderName, out var extractedApiKey))
                {
                    // A new scope is made from the root provider for each request carrying the
                    // header, so the IUserService here is not the request's own scoped instance
                    // and is disposed before the next middleware runs.
                    using (var scope = app.ApplicationServices.CreateScope())
                    {
                        var userService = scope.ServiceProvider.GetRequiredService<IUserService>();
                        var apiKey = await userService.ValidateApiKeyAsync(extractedApiKey!);
                        // A missing or rejected key is not an error here: the request always
                        // continues to the next middleware, with no ApiKey or AuthMethod item set.
                        if (apiKey != null)
                        {
                            context.Items["ApiKey"] = apiKey;
                            context.Items["AuthMethod"] = "API Key";
                            // The key's active owner becomes context.User, with the principal
                            // ApiKeyAuthService builds; the key is not validated a second time.
                            var owner = apiKey.User ?? (apiKey.UserId == null ? null : await userService.FindByIdAsync(apiKey.UserId));
                            if (owner is { IsActive: true })
                            {
                                context.User = await context.RequestServices.GetRequiredKeyedService<IAuthService>("ApiKey").CreateClaimsPrincipalAsync(owner);
                            }
                        }
                    }
                }

                await next();
            });
        }
        app.UseAuthorization();
        if (configuration.GetValue<bool>("Authentication:EnableImpersonation"))
        {
            using (var scope = app.ApplicationServices.CreateScope())
            {
                // GetService returns null when no impersonation service is registered, and the
                // impersonation middleware and UI are then skipped.
                var impersonationService = scope.ServiceProvider.GetService<IImpersonationService>();
                if (impersonationService != null)
                {
                    app.UseImpersonation();
                    // The UI is only added when impersonation itself was enabled and its service
                    // resolved; EnableImpersonationUi alone has no effect.
                    if (configuration.GetValue<bool>("Authentication:EnableImpersonationUi"))
                    {
                        app.UseImpersonationUi();
                    }
                }
            }
        }
        return app;
    }
}

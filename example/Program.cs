using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Extensions;
using Zallelor.Auth.Data;
using Zallelor.Auth.Data.Extensions;
using Zallelor.Auth.Data.Seeding;

var builder = WebApplication.CreateBuilder(args);

// The store comes from configuration (Database:DbType, Database:ConnectionString).
builder.Services.AddZallelorAuthDbContext(
    db => builder.Configuration.GetSection("Database").Bind(db),
    auth => builder.Configuration.GetSection("Authentication").Bind(auth));
builder.Services.AddZallelorAuth(builder.Configuration);
builder.Services.AddZallelorAuthorization();
// In Development the OpenID provider may be reached over plain http (such as stubs/OpenIdProvider).
if (builder.Environment.IsDevelopment())
{
    builder.Services.Configure<OpenIdConnectOptions>(OpenIdConnectDefaults.AuthenticationScheme, o => o.RequireHttpsMetadata = false);
}

var app = builder.Build();

app.UseZallelorAuthDatabase();
// Seed:Source picks the seed: the built-in defaults, a YAML or JSON file (Seed:File, by default
// seed.yaml or seed.json beside this file) or the ZALLELOR_AUTH_* environment variables.
var seedSource = builder.Configuration["Seed:Source"];
var seedFile = Path.Combine(app.Environment.ContentRootPath, builder.Configuration["Seed:File"] ?? $"seed.{seedSource?.ToLowerInvariant()}");
switch (seedSource)
{
    case "Yaml": await app.SeedZallelorAuthDataFromYamlAsync(seedFile); break;
    case "Json": await app.SeedZallelorAuthDataFromJsonAsync(seedFile); break;
    case "Environment": await app.SeedZallelorAuthDataFromEnvironmentAsync(); break;
    default: await app.SeedZallelorAuthDataAsync(); break;
}
app.UseZallelorAuth(builder.Configuration);
// Endpoint options (RoutePrefix, Enable*Endpoints, ...) may come from the Endpoints section.
app.MapZallelorDefaultEndpoints(o => builder.Configuration.GetSection("Endpoints").Bind(o));

// A host's own endpoint: with Authentication:EnableApiKey, a valid key sent in the ApiKey:HeaderName
// header reaches HttpContext.Items.
app.MapGet("/api-key-info", (HttpContext context) => context.Items["ApiKey"] is ZallelorApiKey apiKey
    ? Results.Ok(new { apiKey.Name, AuthMethod = context.Items["AuthMethod"] })
    : Results.Unauthorized());

// With Authentication:EnableOpenID, GET /openid-login signs in at the OpenID provider and comes back
// to /api/auth/me.
if (builder.Configuration.GetValue<bool>("Authentication:EnableOpenID"))
{
    app.MapGet("/openid-login", () => Results.Challenge(new() { RedirectUri = "/api/auth/me" }, [OpenIdConnectDefaults.AuthenticationScheme]));
}

app.Run();

public partial class Program;

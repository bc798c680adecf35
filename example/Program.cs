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

var app = builder.Build();

app.UseZallelorAuthDatabase();
await app.SeedZallelorAuthDataAsync();
app.UseZallelorAuth(builder.Configuration);
// Endpoint options (RoutePrefix, Enable*Endpoints, ...) may come from the Endpoints section.
app.MapZallelorDefaultEndpoints(o => builder.Configuration.GetSection("Endpoints").Bind(o));

// A host's own endpoint: with Authentication:EnableApiKey, a valid key sent in the ApiKey:HeaderName
// header reaches HttpContext.Items.
app.MapGet("/api-key-info", (HttpContext context) => context.Items["ApiKey"] is ZallelorApiKey apiKey
    ? Results.Ok(new { apiKey.Name, AuthMethod = context.Items["AuthMethod"] })
    : Results.Unauthorized());

app.Run();

public partial class Program;

/*
 * Checks each seed source, YAML, JSON and environment variables, by logging in as a seeded user,
 * comparing the permissions /me reports with the expected set and calling an API-key route with
 * each seeded key. A second test assembles a host by hand with a custom user type and its own
 * DbContext, seeds it from a temporary YAML file and checks login, the user list and the extra
 * user properties.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Extensions;
using Zallelor.Auth.Data;
using Zallelor.Auth.Data.Context;
using Zallelor.Auth.Data.Extensions;
using Zallelor.Auth.Data.Seeding;

namespace Zallelor.Auth.Tests;

public class SeedingTests
{
    /// <summary>
    /// Double underscores separate sections and indices, which the environment configuration
    /// provider maps to colons; these are only set for the Environment row.
    /// </summary>
    private static readonly Dictionary<string, string> Environment = new()
    {
        ["ZALLELOR_AUTH_ADMIN_PASSWORD"] = "EnvAdmin1!",
        ["ZALLELOR_AUTH_ROLES__0__NAME"] = "Admin",
        ["ZALLELOR_AUTH_ROLES__1__NAME"] = "Ops",
        ["ZALLELOR_AUTH_PERMISSIONS__0__NAME"] = "Ops:Run",
        ["ZALLELOR_AUTH_PERMISSIONS__0__ROLES__0"] = "Ops",
        ["ZALLELOR_AUTH_USERS__0__USERNAME"] = "admin",
        ["ZALLELOR_AUTH_USERS__0__EMAIL"] = "admin@example.com",
        ["ZALLELOR_AUTH_USERS__1__USERNAME"] = "ops",
        ["ZALLELOR_AUTH_USERS__1__EMAIL"] = "ops@example.com",
        ["ZALLELOR_AUTH_USERS__1__PASSWORD"] = "Ops12345!",
        ["ZALLELOR_AUTH_USERS__1__ROLES__0"] = "Ops",
        ["ZALLELOR_AUTH_APIKEYS__0__NAME"] = "ops-key",
        ["ZALLELOR_AUTH_APIKEYS__0__KEYTYPE"] = "System",
        ["ZALLELOR_AUTH_APIKEYS__0__VALUE"] = "env-system-key-0001",
    };

    /// <summary>
    /// Expected permissions and keys are comma-separated; the Yaml and Json rows depend on the
    /// example's own seed files.
    /// </summary>
    [Theory]
    [InlineData("Yaml", "editor", "Editor123!", "Content:View,Content:Publish", "yaml-standalone-key-0001,yaml-system-key-0001,yaml-editor-key-0001")]
    [InlineData("Json", "auditor", "Auditor123!", "Audit:Read", "json-standalone-key-0001,json-auditor-key-0001")]
    [InlineData("Environment", "ops", "Ops12345!", "Ops:Run", "env-system-key-0001")]
    public async Task Each_seed_source_fills_users_roles_permissions_and_usable_keys(string source, string username, string password, string permissions, string keys)
    {
        // For the other rows each variable is set to null, which removes it, so earlier values
        // cannot leak into those sources.
        foreach (var (name, value) in Environment) System.Environment.SetEnvironmentVariable(name, source == "Environment" ? value : null);
        try
        {
            using var factory = new ExampleFactory(new() { ["Seed:Source"] = source, ["Authentication:EnableApiKey"] = "true" });
            var client = await factory.CreateClientForAsync(username, password);
            var me = await client.GetFromJsonAsync<JsonElement>("/api/auth/me");
            // Both sides are sorted so seed order does not matter, but the sets must match
            // exactly.
            Assert.Equal(permissions.Split(',').Order(), me.GetProperty("permissions").EnumerateArray().Select(p => p.GetProperty("name").GetString()).Order());

            // This client has no bearer header, so only the X-Api-Key header can authenticate the
            // calls below.
            var anonymous = factory.CreateClient();
            foreach (var key in keys.Split(','))
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "/api-key-info");
                request.Headers.Add("X-Api-Key", key);
                Assert.Equal(HttpStatusCode.OK, (await anonymous.SendAsync(request)).StatusCode);
            }
            // The seeded admin has no password entry of its own here, so its login must succeed
            // with the ZALLELOR_AUTH_ADMIN_PASSWORD value.
            if (source == "Environment")
            {
                await factory.LoginAsync(anonymous, "admin", "EnvAdmin1!");
            }
        }
        finally
        {
            // Environment variables are process-wide, so they are removed even when an assertion
            // fails.
            foreach (var name in Environment.Keys) System.Environment.SetEnvironmentVariable(name, null);
        }
    }

    [Fact]
    public async Task A_custom_user_type_seeded_from_yaml_logs_in_and_is_listed()
    {
        // Fresh database and seed file paths, so this host shares nothing with the other tests.
        var database = Path.Combine(Path.GetTempPath(), $"zallelor-{Guid.NewGuid():N}.db");
        var seed = Path.Combine(Path.GetTempPath(), $"zallelor-{Guid.NewGuid():N}.yaml");
        // The customProperties entries are expected to land in StaffUser's Department and HiredAt
        // properties.
        await File.WriteAllTextAsync(seed, """
            roles:
              - name: Admin
            permissions:
              - name: Users:View
                roles: [Admin]
            users:
              - username: kim
                email: kim@example.com
                password: Kim12345!
                roles: [Admin]
                customProperties:
                  department: Sales
                  hiredAt: 2020-05-01T00:00:00Z
            """);

        // Built without ExampleFactory because the user type and the DbContext differ from the
        // example host's.
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Authentication:EnableJWT"] = "true",
            ["Jwt:Key"] = "custom-user-test-signing-key-0123456789abcdef",
        });
        // The generic arguments make the data layer store StaffUser through StaffDbContext.
        builder.Services.AddZallelorAuthDbContext<StaffUser, ZallelorRole, StaffDbContext>(db =>
        {
            db.DbType = DbType.SQLite;
            db.ConnectionString = $"Data Source={database}";
        });
        // The auth services get the same context and user types, so login and user routes work on
        // StaffUser.
        builder.Services.AddZallelorAuth<StaffDbContext, StaffUser>(builder.Configuration);
        builder.Services.AddZallelorAuthorization();
        await using var app = builder.Build();
        using (var scope = app.Services.CreateScope())
        {
            // The host's own context has its own schema (a host would ship its own migrations).
            await scope.ServiceProvider.GetRequiredService<StaffDbContext>().Database.EnsureCreatedAsync();
        }
        // Seeding needs the tables created above, so it comes after EnsureCreatedAsync and before
        // the app starts.
        await app.SeedZallelorAuthDataFromYamlAsync<StaffUser, ZallelorRole, StaffDbContext>(seed);
        app.UseZallelorAuth(builder.Configuration);
        // Mapped for StaffUser so the default routes use the custom user type.
        app.MapZallelorDefaultEndpoints<StaffUser>();
        await app.StartAsync();

        var client = app.GetTestClient();
        var login = await client.PostAsJsonAsync("/api/auth/login", new { username = "kim", password = "Kim12345!" });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        client.DefaultRequestHeaders.Authorization = new("Bearer", (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString());
        // Listing users needs the Users:View permission, which kim gets only through the seeded
        // Admin role.
        Assert.Contains("kim", await client.GetStringAsync("/api/auth/users"));
        using (var scope = app.Services.CreateScope())
        {
            var kim = await scope.ServiceProvider.GetRequiredService<UserManager<StaffUser>>().FindByNameAsync("kim");
            Assert.Equal("Sales", kim!.Department);
            // Offset zero matches the Z suffix on the seeded value.
            Assert.Equal(new DateTimeOffset(2020, 5, 1, 0, 0, 0, TimeSpan.Zero), kim.HiredAt);
        }
    }

    /// <summary>
    /// Adds two columns to the user entity, filled from customProperties in the seed file.
    /// </summary>
    public class StaffUser : ZallelorUser
    {
        public string? Department { get; set; }
        public DateTimeOffset? HiredAt { get; set; }
    }

    public class StaffDbContext(DbContextOptions<StaffDbContext> options) : ZallelorAuthDbContext(options)
    {
        /// <summary>
        /// Exposing the set brings StaffUser and its extra columns into the context's model.
        /// </summary>
        public DbSet<StaffUser> StaffUsers => Set<StaffUser>();
    }
}

/*
 * Starts the example host in-process against a new SQLite file for each factory, applying any
 * caller-supplied settings after the connection string. Its helpers log in through the login route
 * and return a client that carries the resulting bearer token.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Zallelor.Auth.Tests;

/// <summary>
/// Starts the example host on a fresh SQLite file; settings override its appsettings.json.
/// </summary>
public class ExampleFactory(Dictionary<string, string?>? settings = null) : WebApplicationFactory<Program>
{
    /// <summary>
    /// The GUID-based file name in the temp folder gives each factory instance its own database, so
    /// tests do not see each other's data.
    /// </summary>
    public string DatabasePath { get; } = Path.Combine(Path.GetTempPath(), $"zallelor-{Guid.NewGuid():N}.db");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Database:ConnectionString", $"Data Source={DatabasePath}");
        foreach (var (key, value) in settings ?? new())
        {
            builder.UseSetting(key, value);
        }
    }

    /// <summary>
    /// Throws unless the login answers with a success status. The default credentials are the admin
    /// account that the other tests rely on.
    /// </summary>
    public async Task<JsonElement> LoginAsync(HttpClient client, string username = "admin", string password = "Admin123!")
    {
        var response = await client.PostAsJsonAsync("/api/auth/login", new { username, password });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task<HttpClient> CreateClientForAsync(string username = "admin", string password = "Admin123!")
    {
        var client = CreateClient();
        var login = await LoginAsync(client, username, password);
        // A login body without a token property makes GetProperty throw.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("token").GetString());
        return client;
    }
}

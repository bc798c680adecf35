/*
 * Runs the example host in memory through ExampleFactory with API keys, read from the X-Key
 * header, and impersonation switched on, then drives it over HTTP. The helpers register users and
 * send a key to /api-key-info. Each test builds and disposes its own factory. The first test
 * creates keys through the self-service route and the per-user route and checks them over HTTP and
 * through ApiKeyAuthService directly; the second lists and deletes keys; the third runs an
 * impersonation from start to end.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Features.ApiKeys;
using Zallelor.Auth.Data.Context;

namespace Zallelor.Auth.Tests;

public class ApiKeyAndImpersonationTests
{
    /// <summary>
    /// X-Key here must match the header that SendKeyAsync adds, or every key request would get 401.
    /// </summary>
    private static ExampleFactory Factory() => new(new()
    {
        ["Authentication:EnableApiKey"] = "true",
        ["ApiKey:HeaderName"] = "X-Key",
        ["Authentication:EnableImpersonation"] = "true",
        ["Authentication:EnableImpersonationUi"] = "true",
    });

    /// <summary>
    /// Pass1234! has 9 characters, a digit, both cases and a non-alphanumeric, so it meets the
    /// default PasswordSettings. If registration fails, the body has no id, and GetProperty throws
    /// and fails the test at this point.
    /// </summary>
    private static async Task<string> RegisterAsync(HttpClient client, string name)
    {
        var response = await client.PostAsJsonAsync("/api/auth/register", new { username = name, email = $"{name}@example.com", password = "Pass1234!" });
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    /// <summary>
    /// Returns only the status code: Program's /api-key-info answers 200 when a valid key reached
    /// HttpContext.Items and 401 otherwise.
    /// </summary>
    private static async Task<HttpStatusCode> SendKeyAsync(HttpClient client, string key)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api-key-info");
        request.Headers.Add("X-Key", key);
        return (await client.SendAsync(request)).StatusCode;
    }

    [Fact]
    public async Task Keys_made_through_both_create_routes_reach_the_request_items_and_the_auth_service()
    {
        using var factory = Factory();
        var admin = await factory.CreateClientForAsync();
        var bobId = await RegisterAsync(admin, "bob");

        var mine = await (await admin.PostAsJsonAsync("/api/auth/api-keys/my", new { name = "mine" })).Content.ReadFromJsonAsync<JsonElement>();
        var bobs = await (await admin.PostAsJsonAsync($"/api/auth/api-keys/users/{bobId}", new { name = "bobs" })).Content.ReadFromJsonAsync<JsonElement>();
        // This client sends no Authorization header, so only the X-Key header can let its requests
        // through.
        var anonymous = factory.CreateClient();
        Assert.Equal(HttpStatusCode.OK, await SendKeyAsync(anonymous, mine.GetProperty("key").GetString()!));
        Assert.Equal(HttpStatusCode.OK, await SendKeyAsync(anonymous, bobs.GetProperty("key").GetString()!));
        Assert.Equal(HttpStatusCode.Unauthorized, await SendKeyAsync(anonymous, "not-a-key"));
        // A key with an owner signs that user in for routes that require authorization.
        var meRequest = new HttpRequestMessage(HttpMethod.Get, "/api/auth/me");
        meRequest.Headers.Add("X-Key", bobs.GetProperty("key").GetString());
        var me = await anonymous.SendAsync(meRequest);
        Assert.Equal(HttpStatusCode.OK, me.StatusCode);
        Assert.Equal("bob", (await me.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("username").GetString());

        using var scope = factory.Services.CreateScope();
        var keyService = scope.ServiceProvider.GetRequiredService<ApiKeyAuthService<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>>();
        // The service is resolved from a scope and called with the same raw key, so this check
        // does not go through the middleware; it must find bob as the key's owner.
        var result = await keyService.AuthenticateAsync(bobs.GetProperty("key").GetString()!, "");
        Assert.True(result.Succeeded, result.ErrorMessage);
        Assert.Equal("bob", result.User!.UserName);
        Assert.False((await keyService.AuthenticateAsync("not-a-key", "")).Succeeded);
    }

    [Fact]
    public async Task Keys_are_listed_and_deleted_and_an_unknown_id_gives_404()
    {
        using var factory = Factory();
        var admin = await factory.CreateClientForAsync();
        var bobId = await RegisterAsync(admin, "bob");
        var created = await (await admin.PostAsJsonAsync($"/api/auth/api-keys/users/{bobId}", new { name = "bobs" })).Content.ReadFromJsonAsync<JsonElement>();
        await admin.PostAsJsonAsync("/api/auth/api-keys/my", new { name = "mine" });

        // The listings are read as raw JSON text, so these checks only confirm that the key name
        // appears somewhere in that text.
        Assert.Contains("bobs", await admin.GetStringAsync($"/api/auth/api-keys/users/{bobId}"));
        Assert.Contains("mine", await admin.GetStringAsync("/api/auth/api-keys/my"));
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/auth/api-keys/users/{bobId}/{created.GetProperty("id")}")).StatusCode);
        Assert.DoesNotContain("bobs", await admin.GetStringAsync($"/api/auth/api-keys/users/{bobId}"));
        // 999 is an id this test never creates; both the per-user and the self-service delete
        // routes answer 404 for it.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/auth/api-keys/users/{bobId}/999")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync("/api/auth/api-keys/my/999")).StatusCode);
    }

    [Fact]
    public async Task Admin_impersonates_a_user_sees_the_headers_and_status_and_ends_it()
    {
        using var factory = Factory();
        // The impersonation cookie is Secure, so the client talks https.
        var client = factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") });
        // LoginAsync with no name signs in the user whom the later headers report as admin.
        var adminToken = (await factory.LoginAsync(client)).GetProperty("token").GetString();
        client.DefaultRequestHeaders.Authorization = new("Bearer", adminToken);
        var bobId = await RegisterAsync(client, "bob");

        // Starting an impersonation with a user id that does not exist gives 400, not 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/auth/impersonation/start/unknown", null)).StatusCode);
        var start = await client.PostAsync($"/api/auth/impersonation/start/{bobId}", null);
        Assert.Equal(HttpStatusCode.OK, start.StatusCode);
        // The start response carries a new token, and sending it makes the following requests act
        // as bob.
        client.DefaultRequestHeaders.Authorization = new("Bearer", (await start.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString());

        var me = await client.GetAsync("/api/auth/me");
        Assert.Equal("bob", (await me.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("username").GetString());
        Assert.Equal("true", me.Headers.GetValues("X-Impersonating").Single());
        Assert.Equal("admin", me.Headers.GetValues("X-Original-User").Single());
        Assert.Equal("bob", me.Headers.GetValues("X-Impersonated-User").Single());

        var status = await client.GetFromJsonAsync<JsonElement>("/api/auth/impersonation/status");
        Assert.Equal("admin", status.GetProperty("originalUser").GetProperty("userName").GetString());
        Assert.Equal("bob", status.GetProperty("impersonatedUser").GetProperty("userName").GetString());

        // Another user signed in with the same impersonation cookie does not end it.
        var bobToken = client.DefaultRequestHeaders.Authorization;
        await RegisterAsync(client, "carol");
        client.DefaultRequestHeaders.Authorization = new("Bearer", (await factory.LoginAsync(client, "carol", "Pass1234!")).GetProperty("token").GetString());
        // Carol gets 400 even though the client still sends the impersonation cookie.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/auth/impersonation/end", null)).StatusCode);
        client.DefaultRequestHeaders.Authorization = bobToken;

        var end = await client.PostAsync("/api/auth/impersonation/end", null);
        Assert.Equal(HttpStatusCode.OK, end.StatusCode);
        // Ending returns a token for the original user, so /me shows admin again and the status
        // reports no impersonation.
        client.DefaultRequestHeaders.Authorization = new("Bearer", (await end.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString());
        Assert.Equal("admin", (await client.GetFromJsonAsync<JsonElement>("/api/auth/me")).GetProperty("username").GetString());
        Assert.False((await client.GetFromJsonAsync<JsonElement>("/api/auth/impersonation/status")).GetProperty("isImpersonating").GetBoolean());
    }
}

/*
 * Starts the example service on its default SQLite store, logs in as the seeded admin and checks
 * the token's role claim and refresh token.
 */
using System.IdentityModel.Tokens.Jwt;

namespace Zallelor.Auth.Tests;

public class StartTests
{
    [Fact]
    public async Task Example_starts_on_sqlite_and_the_seeded_admin_logs_in()
    {
        using var factory = new ExampleFactory();
        var login = await factory.LoginAsync(factory.CreateClient());

        // ReadJwtToken only parses the token and does not check its signature, so this tests what
        // the token carries.
        var token = new JwtSecurityTokenHandler().ReadJwtToken(login.GetProperty("token").GetString());
        Assert.Contains(token.Claims, c => c.Type == "role" && c.Value == "Admin");
        Assert.False(string.IsNullOrEmpty(login.GetProperty("refreshToken").GetString()));
    }
}

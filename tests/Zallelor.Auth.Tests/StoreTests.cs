/*
 * Runs the example service against real PostgreSQL and MySQL-protocol servers, each on its own new
 * database, and checks the SQL Server registration without contacting a server. OnNewDatabaseAsync
 * puts a fresh database name in the connection string and adds a command interceptor to the
 * context through test services. It then runs the test body with a client from that host and drops
 * the database afterwards. One interceptor rewrites the migration lock query for MariaDB; the
 * other injects a single transient failure while roles are seeded.
 */
using System.Data.Common;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Zallelor.Auth.Data;
using Zallelor.Auth.Data.Context;
using Zallelor.Auth.Data.Extensions;

namespace Zallelor.Auth.Tests;

/// <summary>
/// PostgreSQL and MariaDB run on this machine (.ci/databases starts them).
/// </summary>
public class StoreTests
{
    private const string PostgreSqlServer = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";

    /// <summary>
    /// Both rows use the MariaDB interceptor; on PostgreSQL its text replacement finds no match, so
    /// commands run unchanged.
    /// </summary>
    [Theory]
    [InlineData("PostgreSQL", PostgreSqlServer)]
    [InlineData("MySQL", "Server=127.0.0.1;Port=3306;User=zal;Password=zal")]
    public Task Example_migrates_seeds_logs_in_and_refreshes_on_a_server_store(string dbType, string server) =>
        OnNewDatabaseAsync(dbType, server, new MariaDbLockInterceptor(), async (factory, client) =>
        {
            var login = await factory.LoginAsync(client);
            // The refresh token from the login body is exchanged for a new access token, so the
            // refresh path runs against the new database too.
            var refresh = await client.PostAsJsonAsync("/api/auth/refresh-token", new { refreshToken = login.GetProperty("refreshToken").GetString() });
            refresh.EnsureSuccessStatusCode();
            Assert.False(string.IsNullOrEmpty((await refresh.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()));
        });

    [Fact]
    public Task Seeding_fills_the_database_on_the_retry_after_a_transient_error() =>
        OnNewDatabaseAsync("PostgreSQL", PostgreSqlServer, new TransientOnceInterceptor(), (factory, client) => factory.LoginAsync(client));

    /// <summary>
    /// Runs the example on a new database of a server store, with a command interceptor, then drops
    /// that database.
    /// </summary>
    private static async Task OnNewDatabaseAsync(string dbType, string server, IInterceptor interceptor, Func<ExampleFactory, HttpClient, Task> test)
    {
        using var factory = new ExampleFactory(new()
        {
            ["Database:DbType"] = dbType,
            ["Database:ConnectionString"] = $"{server};Database=zallelor_{Guid.NewGuid():N}",
        });
        // ConfigureTestServices runs after the app's own registrations, so the interceptor is
        // added on top of the app's context options. The client must come from this derived host,
        // not from factory, for the interceptor to apply.
        var host = factory.WithWebHostBuilder(b => b.ConfigureTestServices(services =>
            services.ConfigureDbContext<ZallelorAuthDbContext>(o => o.AddInterceptors(interceptor))));
        try
        {
            await test(factory, host.CreateClient());
        }
        finally
        {
            // The database is dropped even when the test body throws; the context is resolved
            // inside a scope from the same host that ran the test.
            using var scope = host.Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<ZallelorAuthDbContext>().Database.EnsureDeletedAsync();
        }
    }

    [Fact]
    public void SqlServer_registration_has_its_retry_settings_and_a_migration_script_that_creates_the_tables()
    {
        // Only logging and the store registration are added. No server is contacted, because the
        // asserts read the provider, the execution strategy and a generated script.
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddZallelorAuthDbContext(db =>
        {
            db.DbType = DbType.SqlServer;
            db.ConnectionString = "Server=127.0.0.1;Database=zallelor;User Id=sa;Password=unused;TrustServerCertificate=true";
            db.MaxRetryCount = 4;
        });
        using var scope = services.BuildServiceProvider().CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ZallelorAuthDbContext>();

        Assert.Equal("Microsoft.EntityFrameworkCore.SqlServer", context.Database.ProviderName);
        // The strategy's type and its MaxRetryCount of 4 show that both DbType and the retry
        // setting reached the provider options.
        var strategy = Assert.IsType<SqlServerRetryingExecutionStrategy>(context.Database.CreateExecutionStrategy());
        Assert.Equal(4, strategy.MaxRetryCount);
        // GenerateScript with no arguments scripts every migration from an empty database, so the
        // asserts check the final SQL Server schema.
        var script = context.GetService<IMigrator>().GenerateScript();
        Assert.Contains("CREATE TABLE [ZallelorUsers]", script);
        Assert.Contains("[Id] int NOT NULL IDENTITY", script);
        Assert.Contains("CREATE UNIQUE INDEX [UserNameIndex] ON [ZallelorUsers] ([NormalizedUserName]);", script);
    }

    /// <summary>
    /// Fails the first insert of a role with an error the retrying execution strategy treats as transient.
    /// </summary>
    private sealed class TransientOnceInterceptor : DbCommandInterceptor
    {
        /// <summary>
        /// Starts at 0 and becomes 1 once the failure has been injected.
        /// </summary>
        private int _failed;

        public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
        {
            // Interlocked.Exchange sets the flag and returns its old value, so only the first
            // matching role insert sees 0 and throws, even under concurrent commands. The retried
            // insert passes through.
            if (command.CommandText.Contains("INSERT INTO \"ZallelorRoles\"") && Interlocked.Exchange(ref _failed, 1) == 0)
            {
                // The inner TimeoutException makes Npgsql mark the exception as transient, so the
                // retry strategy retries instead of failing.
                throw new NpgsqlException("Injected transient error", new TimeoutException());
            }
            return ValueTask.FromResult(result);
        }
    }

    /// <summary>
    /// MariaDB answers the MySQL provider's migration lock, GET_LOCK(name, -1), with NULL where
    /// MySQL waits, and with an INT where MySQL gives a BIGINT; the lock is asked for with a finite wait
    /// and a BIGINT answer instead.
    /// </summary>
    private sealed class MariaDbLockInterceptor : DbCommandInterceptor
    {
        /// <summary>
        /// Adding then subtracting a constant beyond the 32-bit range forces BIGINT arithmetic and
        /// leaves the lock result unchanged; 3600 replaces the -1 wait.
        /// </summary>
        private static void Rewrite(DbCommand command) =>
            command.CommandText = command.CommandText.Replace("GET_LOCK('__EFMigrationsLock',-1)", "(GET_LOCK('__EFMigrationsLock',3600) + 10000000000 - 10000000000)");

        /// <summary>
        /// Both the synchronous and asynchronous scalar hooks rewrite the command, so the lock
        /// query changes whichever path runs it, and result passes through untouched.
        /// </summary>
        public override InterceptionResult<object> ScalarExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<object> result)
        {
            Rewrite(command);
            return result;
        }

        public override ValueTask<InterceptionResult<object>> ScalarExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<object> result, CancellationToken cancellationToken = default)
        {
            Rewrite(command);
            return ValueTask.FromResult(result);
        }
    }
}

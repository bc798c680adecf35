/*
 * Starts as SQLite with an empty connection string, no schema name, MaxRetryCount 3,
 * MaxRetryDelaySeconds 30, and sensitive-data logging and detailed errors off.
 */
namespace Zallelor.Auth.Data;

/// <summary>
/// Database settings read by AddZallelorAuthDbContext.
/// </summary>
public class DatabaseOptions
{
    public DbType DbType { get; set; } = DbType.SQLite;
    public string ConnectionString { get; set; } = string.Empty;
    public string? SchemaName { get; set; }
    public int MaxRetryCount { get; set; } = 3;
    public int MaxRetryDelaySeconds { get; set; } = 30;
    public bool EnableSensitiveDataLogging { get; set; }
    public bool EnableDetailedErrors { get; set; }
}

namespace Zallelor.Auth.Data.Seeding.Configuration;

/// <summary>
/// Configuration for permission seeding
/// </summary>
public class PermissionSeedConfiguration
{
    /// <summary>
    /// Name of the permission
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Description of the permission
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Category of the permission
    /// </summary>
    public string? Category { get; set; }

    /// <summary>
    /// List of role names that should have this permission
    /// </summary>
    public List<string> Roles { get; set; } = new();
}

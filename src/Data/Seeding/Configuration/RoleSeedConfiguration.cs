namespace Zallelor.Auth.Data.Seeding.Configuration;

/// <summary>
/// Configuration for role seeding
/// </summary>
public class RoleSeedConfiguration
{
    /// <summary>
    /// Name of the role
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Description of the role
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Whether this role is a system role
    /// </summary>
    public bool IsSystem { get; set; } = false;

    /// <summary>
    /// Whether this role should be assigned by default to new users
    /// </summary>
    public bool IsDefault { get; set; } = false;

    /// <summary>
    /// List of permission names to assign to this role
    /// </summary>
    public List<string> Permissions { get; set; } = new();
}

using Zallelor.Auth.Core.Entities;

namespace Zallelor.Auth.Data.Seeding.Configuration;

/// <summary>
/// Configuration for seeding API keys
/// </summary>
public class ApiKeyConfiguration
{
    /// <summary>
    /// Name of the API key
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Whether the API key is active
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Type of API key (UserAssociated or Standalone)
    /// </summary>
    public ApiKeyType KeyType { get; set; } = ApiKeyType.UserAssociated;

    /// <summary>
    /// API key value
    /// </summary>
    public string? Value { get; set; }

    /// <summary>
    /// Username to associate with user-associated keys
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Description of the API key
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Expiration date for the API key
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>
    /// Roles to associate with standalone API keys
    /// </summary>
    public List<string> Roles { get; set; } = new();

    /// <summary>
    /// Permissions to associate with standalone API keys
    /// </summary>
    public List<string> Permissions { get; set; } = new();
}

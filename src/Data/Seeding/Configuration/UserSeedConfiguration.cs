namespace Zallelor.Auth.Data.Seeding.Configuration;

/// <summary>
/// Configuration class for user seeding
/// </summary>
public class UserSeedConfiguration
{
    /// <summary>
    /// Username for the user
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Email address for the user
    /// </summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Password for the user
    /// </summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// User's first name
    /// </summary>
    public string? FirstName { get; set; }

    /// <summary>
    /// User's last name
    /// </summary>
    public string? LastName { get; set; }

    /// <summary>
    /// Whether the user is active
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Whether the user's email is confirmed
    /// </summary>
    public bool EmailConfirmed { get; set; } = true;

    /// <summary>
    /// List of role names to assign to the user
    /// </summary>
    public List<string> Roles { get; set; } = new();

    /// <summary>
    /// List of permission names to assign directly to the user
    /// </summary>
    public List<string> Permissions { get; set; } = new();

    /// <summary>
    /// List of API key names to create for the user
    /// </summary>
    public List<string> ApiKeys { get; set; } = new();
}

using System.ComponentModel.DataAnnotations;

namespace Zallelor.Auth.Core.Models;

// =============================================================================
// Request Models
// =============================================================================

/// <summary>
/// User creation request.
/// </summary>
public record CreateUserRequest(
    string Username,
    string Email,
    string Password,
    string? FirstName = null,
    string? LastName = null,
    List<string>? Roles = null
);

/// <summary>
/// User update request.
/// </summary>
public record UpdateUserRequest(
    string? Email = null,
    string? FirstName = null,
    string? LastName = null,
    string? Password = null,
    bool? IsActive = null
);

/// <summary>
/// Role creation request.
/// </summary>
public record CreateRoleRequest(
    string Name,
    string? Description = null,
    bool? IsDefault = null,
    List<string>? Permissions = null
);

/// <summary>
/// Role update request.
/// </summary>
public record UpdateRoleRequest(
    string? Description = null,
    bool? IsDefault = null
);

/// <summary>
/// Permission creation request.
/// </summary>
public record CreatePermissionRequest(
    string Name,
    string? Description = null,
    string? Category = null
);

/// <summary>
/// Permission update request.
/// </summary>
public record UpdatePermissionRequest(
    string? Description = null,
    string? Category = null
);

/// <summary>
/// API key creation request.
/// </summary>
public record CreateApiKeyRequest(
    string Name,
    DateTimeOffset? ExpiresAt = null
);

/*
 * Settings for the authentication HTTP endpoints: the route prefix, which endpoint groups are
 * switched on, whether each group requires authorization, the role given to newly registered users
 * and the permission names for each operation. Each option is a plain property with a default, so
 * an instance needs no setup before use. EndpointPermissionOptions is nested inside and is created
 * together with its parent, so Permissions is not null unless a caller assigns null.
 */
using Microsoft.AspNetCore.Http;

namespace Zallelor.Auth.Core.Options;

public class ZallelorEndpointOptions
{
    /// <summary>
    /// The default prefix has a leading slash and no trailing slash.
    /// </summary>
    public string RoutePrefix { get; set; } = "/api/auth";
    /// <summary>
    /// All six Enable*Endpoints flags default to true, so every group stays on until a caller turns
    /// it off.
    /// </summary>
    public bool EnableAuthEndpoints { get; set; } = true;
    public bool EnableUserEndpoints { get; set; } = true;
    public bool EnableRoleEndpoints { get; set; } = true;
    public bool EnablePermissionEndpoints { get; set; } = true;
    public bool EnableApiKeyEndpoints { get; set; } = true;
    public bool EnableImpersonationEndpoints { get; set; } = true;

    // Authorization configuration for endpoints
    public bool RequireAuthorizationForUserEndpoints { get; set; } = true;
    /// <summary>
    /// Like the user-endpoint flag above it, each RequireAuthorization flag defaults to true.
    /// </summary>
    public bool RequireAuthorizationForRoleEndpoints { get; set; } = true;
    public bool RequireAuthorizationForPermissionEndpoints { get; set; } = true;
    public bool RequireAuthorizationForApiKeyEndpoints { get; set; } = true;
    public bool RequireAuthorizationForImpersonationEndpoints { get; set; } = true;
    /// <summary>
    /// Defaults to false, so confirmation is off unless a caller sets it.
    /// </summary>
    public bool RequireEmailConfirmation { get; set; } = false;

    // Default role assigned to new users in register endpoint
    public string DefaultUserRole { get; set; } = "User";

    // Permission requirements for endpoints
    public EndpointPermissionOptions Permissions { get; set; } = new();
}

/// <summary>
/// Each property is an array of permission names for one operation, and each default list pairs a
/// specific name with "Admin": viewing users, for example, holds "Users:View" and "Admin". A caller
/// can replace any array through its setter.
/// </summary>
public class EndpointPermissionOptions
{
    // User management permissions
    public string[] ViewUserPermissions { get; set; } = ["Users:View", "Admin"];
    public string[] CreateUserPermissions { get; set; } = ["Users:Create", "Admin"];
    public string[] EditUserPermissions { get; set; } = ["Users:Edit", "Admin"];
    public string[] DeleteUserPermissions { get; set; } = ["Users:Delete", "Admin"];

    // Role management permissions
    public string[] ViewRolePermissions { get; set; } = ["Roles:View", "Admin"];
    public string[] CreateRolePermissions { get; set; } = ["Roles:Create", "Admin"];
    public string[] EditRolePermissions { get; set; } = ["Roles:Edit", "Admin"];
    public string[] DeleteRolePermissions { get; set; } = ["Roles:Delete", "Admin"];

    // Permission management permissions
    public string[] ViewPermissionPermissions { get; set; } = ["Permissions:View", "Admin"];
    public string[] AssignPermissionPermissions { get; set; } = ["Permissions:Assign", "Admin"];

    // API Key management permissions
    public string[] ManageApiKeyPermissions { get; set; } = ["ApiKeys:Manage", "Admin"];

    // Impersonation permissions
    public string[] ImpersonateUserPermissions { get; set; } = ["Users:Impersonate", "Admin"];

    // Profile management permissions (for self-access)
    public string[] ViewProfilePermissions { get; set; } = ["MyProfile:View", "ApiKeys:Manage", "Admin"];
    /// <summary>
    /// The two profile lists also carry "ApiKeys:Manage", so by default they hold three names where
    /// every other list holds two.
    /// </summary>
    public string[] EditProfilePermissions { get; set; } = ["MyProfile:Edit", "ApiKeys:Manage", "Admin"];
}

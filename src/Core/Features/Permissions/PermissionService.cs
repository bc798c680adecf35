using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Data;
using Zallelor.Auth.Data.Context;
using System.Linq.Expressions;


namespace Zallelor.Auth.Core.Features.Permissions;

/// <summary>
/// Generic service for managing permissions and checking user access
/// </summary>
/// <typeparam name="TContext">Type of the database context</typeparam>
/// <typeparam name="TUser">Type of the user entity</typeparam>
/// <typeparam name="TRole">Type of the role entity</typeparam>
/// <typeparam name="TPermission">Type of the permission entity</typeparam>
/// <typeparam name="TApiKey">Type of the API key entity</typeparam>
public class PermissionService<TContext, TUser, TRole, TPermission, TApiKey> : IPermissionService
    where TContext : DbContext
    where TUser : IdentityUser, new()
    where TRole : IdentityRole, new()
    where TPermission : class, new()
    where TApiKey : class, new()
{
    /// <summary>
    /// Repository, user manager and role manager are injected once and shared by every lookup; the
    /// permission checks read users and roles through both the repository and the managers.
    /// </summary>
    protected readonly IZallelorAuthRepository<TContext, TUser, TRole, TPermission, TApiKey> repository;
    protected readonly UserManager<TUser> userManager;
    protected readonly RoleManager<TRole> roleManager;

    public PermissionService(
        IZallelorAuthRepository<TContext, TUser, TRole, TPermission, TApiKey> repository,
        UserManager<TUser> userManager,
        RoleManager<TRole> roleManager)
    {
        this.repository = repository;
        this.userManager = userManager;
        this.roleManager = roleManager;
    }

    /// <summary>
    /// Finds a permission by its ID
    /// </summary>
    /// <param name="permissionId">The ID of the permission</param>
    /// <returns>The permission if found, otherwise null</returns>
    public async Task<ZallelorPermission> FindByIdAsync(int permissionId)
    {
        var permission = await repository.GetPermissionByIdAsync(permissionId);
        return ConvertToZallelorPermission(permission);
    }

    /// <summary>
    /// Finds a permission by its name
    /// </summary>
    /// <param name="permissionName">The name of the permission</param>
    /// <returns>The permission if found, otherwise null</returns>
    public async Task<ZallelorPermission> FindByNameAsync(string permissionName)
    {
        var permission = await repository.GetPermissionByNameAsync(permissionName);
        return ConvertToZallelorPermission(permission);
    }

    /// <summary>
    /// Creates a new permission
    /// </summary>
    /// <param name="permission">The permission to create</param>
    /// <returns>True if the permission was created successfully, otherwise false</returns>
    public async Task<bool> CreateAsync(ZallelorPermission permission)
    {
        var mappedPermission = ConvertFromZallelorPermission(permission);
        var result = await repository.CreatePermissionAsync(mappedPermission);
        return result.Succeeded;
    }

    /// <summary>
    /// Updates an existing permission
    /// </summary>
    /// <param name="permission">The permission to update</param>
    /// <returns>True if the permission was updated successfully, otherwise false</returns>
    public async Task<bool> UpdateAsync(ZallelorPermission permission)
    {
        var mappedPermission = ConvertFromZallelorPermission(permission);
        var result = await repository.UpdatePermissionAsync(mappedPermission);
        return result.Succeeded;
    }

    /// <summary>
    /// Deletes a permission by its ID
    /// </summary>
    /// <param name="permissionId">The ID of the permission to delete</param>
    /// <returns>True if the permission was deleted successfully, otherwise false</returns>
    public async Task<bool> DeleteAsync(int permissionId)
    {
        var result = await repository.DeletePermissionAsync(permissionId);
        return result.Succeeded;
    }

    /// <summary>
    /// Gets all permissions
    /// </summary>
    /// <returns>A list of all permissions</returns>
    public async Task<List<ZallelorPermission>> GetAllAsync()
    {
        var permissions = await repository.GetPermissionsAsync(null);
        return permissions.Select(p => ConvertToZallelorPermission(p)).ToList();
    }

    /// <summary>
    /// Gets all permissions in a specific category
    /// </summary>
    /// <param name="category">The category name</param>
    /// <returns>A list of permissions in the specified category</returns>
    public async Task<List<ZallelorPermission>> GetByCategory(string category)
    {
        // Builds p => p.Category == category as an expression tree so the repository can translate
        // it to a query; TPermission must expose a public string property named Category or
        // Expression.Property throws.
        var parameter = Expression.Parameter(typeof(TPermission), "p");
        var property = Expression.Property(parameter, "Category");
        var constant = Expression.Constant(category, typeof(string));
        var equality = Expression.Equal(property, constant);
        var lambda = Expression.Lambda<Func<TPermission, bool>>(equality, parameter);

        // Only the filter expression is handed over, so matching runs wherever the repository
        // evaluates it, not in memory here.
        var permissions = await repository.GetPermissionsAsync(lambda);
        return permissions.Select(p => ConvertToZallelorPermission(p)).ToList();
    }

    /// <summary>
    /// Checks if a user has a specific permission
    /// </summary>
    /// <param name="userId">The ID of the user</param>
    /// <param name="permissionName">The name of the permission to check</param>
    /// <returns>True if the user has the permission, otherwise false</returns>
    public async Task<bool> CheckPermissionAsync(string userId, string permissionName)
    {
        // Direct grants are checked first so a user who holds the permission directly never costs
        // the role lookups below.
        var userPermissions = await repository.GetUserPermissionsAsync(userId);
        // Names compare case-insensitively, so "Users.Read" matches "users.read"; a permission
        // without a readable Name counts as no match.
        var hasDirectPermission = userPermissions.Any(p =>
            GetPropertyValue<string>(p, "Name")?.Equals(permissionName, StringComparison.OrdinalIgnoreCase) ?? false);

        if (hasDirectPermission)
        {
            return true;
        }

        // An unknown user id yields no role check and ends in false rather than an exception.
        var user = await userManager.FindByIdAsync(userId);
        if (user != null)
        {
            var userRoles = await userManager.GetRolesAsync(user);
            // Roles are walked in the order the user manager returns them and the loop stops at
            // the first role that grants the permission.
            foreach (var roleName in userRoles)
            {
                // A role name the repository cannot resolve is skipped, not treated as a failure.
                var role = await repository.GetRoleByNameAsync(roleName);
                if (role != null)
                {
                    var rolePermissions = await repository.GetRolePermissionsAsync(role.Id);
                    var hasRolePermission = rolePermissions.Any(p =>
                        GetPropertyValue<string>(p, "Name")?.Equals(permissionName, StringComparison.OrdinalIgnoreCase) ?? false);

                    if (hasRolePermission)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Checks if a user has any of the specified permissions
    /// </summary>
    /// <param name="userId">The ID of the user</param>
    /// <param name="permissionNames">The names of the permissions to check</param>
    /// <returns>True if the user has any of the permissions, otherwise false</returns>
    public async Task<bool> HasAnyPermissionAsync(string userId, IEnumerable<string> permissionNames)
    {
        // Requested names are lowered once so each stored name needs one lowercase lookup;
        // duplicates collapse, and an empty list can never match, so the result is false.
        var permissionSet = new HashSet<string>(permissionNames.Select(p => p.ToLowerInvariant()));

        var userPermissions = await repository.GetUserPermissionsAsync(userId);
        // Same order as the single check: direct grants first, then roles, stopping at the first
        // hit.
        var hasDirectPermission = userPermissions.Any(p =>
        {
            var name = GetPropertyValue<string>(p, "Name");
            return name != null && permissionSet.Contains(name.ToLowerInvariant());
        });

        if (hasDirectPermission)
        {
            return true;
        }

        var user = await userManager.FindByIdAsync(userId);
        if (user != null)
        {
            var userRoles = await userManager.GetRolesAsync(user);
            foreach (var roleName in userRoles)
            {
                var role = await repository.GetRoleByNameAsync(roleName);
                if (role != null)
                {
                    var rolePermissions = await repository.GetRolePermissionsAsync(role.Id);
                    var hasRolePermission = rolePermissions.Any(p =>
                    {
                        var name = GetPropertyValue<string>(p, "Name");
                        return name != null && permissionSet.Contains(name.ToLowerInvariant());
                    });

                    if (hasRolePermission)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Converts a permission from generic TPermission to ZallelorPermission
    /// </summary>
    /// <param name="permission">The permission entity</param>
    /// <returns>The mapped ZallelorPermission or null if permission is null</returns>
    protected ZallelorPermission? ConvertToZallelorPermission(TPermission permission)
    {
        // Null input returns null, so FindByIdAsync and FindByNameAsync pass a missing record on
        // as null.
        if (permission == null) return null;
        
        // Check if TPermission is already a ZallelorPermission
        if (permission is ZallelorPermission zallelorPermission)
        {
            // When TPermission is ZallelorPermission the same instance is returned, so callers
            // edit the tracked entity itself.
            return zallelorPermission;
        }

        // Standard conversion - create a new ZallelorPermission and copy properties
        var result = new ZallelorPermission
        {
            Id = GetPropertyValue<int>(permission, "Id"),
            Name = GetPropertyValue<string>(permission, "Name") ?? string.Empty,
            Description = GetPropertyValue<string>(permission, "Description"),
            Category = GetPropertyValue<string>(permission, "Category")
        };

        return result;
    }

    /// <summary>
    /// Converts a ZallelorPermission to the generic TPermission type
    /// </summary>
    /// <param name="permission">The ZallelorPermission</param>
    /// <returns>The mapped TPermission</returns>
    protected TPermission ConvertFromZallelorPermission(ZallelorPermission permission)
    {
        // The same instance passes through when the types match; otherwise a fresh TPermission is
        // built and only Id, Name, Description and Category carry over.
        if (permission is TPermission typedPermission)
        {
            return typedPermission;
        }

        var result = new TPermission();
        SetPropertyValue(result, "Id", permission.Id);
        SetPropertyValue(result, "Name", permission.Name);
        SetPropertyValue(result, "Description", permission.Description);
        SetPropertyValue(result, "Category", permission.Category);

        return result;
    }

    /// <summary>
    /// Gets a property value from an object by name
    /// </summary>
    /// <typeparam name="T">Type of the property</typeparam>
    /// <param name="obj">The object</param>
    /// <param name="propertyName">The name of the property</param>
    /// <returns>The property value</returns>
    protected T? GetPropertyValue<T>(object obj, string propertyName)
    {
        // Lookup is by exact, case-sensitive property name on the runtime type; a missing property
        // gives default, for example 0 for int.
        var property = obj.GetType().GetProperty(propertyName);
        if (property != null)
        {
            var value = property.GetValue(obj);
            if (value == null) return default;
            // The cast throws InvalidCastException when the property's type differs from T, for
            // example an int Id read as string.
            return (T)value;
        }

        return default;
    }

    /// <summary>
    /// Sets a property value on an object by name
    /// </summary>
    /// <typeparam name="T">Type of the property</typeparam>
    /// <param name="obj">The object</param>
    /// <param name="propertyName">The name of the property</param>
    /// <param name="value">The value to set</param>
    protected void SetPropertyValue<T>(object obj, string propertyName, T value)
    {
        var property = obj.GetType().GetProperty(propertyName);
        // Missing or read-only properties are skipped silently, so the target keeps its default
        // value.
        if (property != null && property.CanWrite)
        {
            property.SetValue(obj, value);
        }
    }
}

/// <summary>
/// Implementation of IPermissionService using ZallelorAuthDbContext
/// </summary>
public class PermissionService : PermissionService<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>, IPermissionService
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PermissionService"/> class
    /// </summary>
    public PermissionService(
        IZallelorAuthRepository<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey> repository,
        UserManager<ZallelorUser> userManager,
        RoleManager<ZallelorRole> roleManager)
        : base(repository, userManager, roleManager)
    {
    }
}

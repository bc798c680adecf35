/*
 * Implements IPermissionService over the auth repository for any permission entity type. Reads
 * come back from the repository as TPermission and are converted to ZallelorPermission, while
 * writes are converted the other way before reaching it, with results reduced to Succeeded. The
 * two permission checks first test permissions given to the user directly, then walk the user's
 * Identity roles one by one, loading each role by name and its permissions by role id, and stop at
 * the first name match. Name-based reflection helpers let the same code read Id, Name, Description
 * and Category from types it cannot see at compile time.
 */
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNetCore.Identity;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Interfaces;
using Zallelor.Auth.Data;
using Zallelor.Auth.Data.Context;

namespace Zallelor.Auth.Core.Services;

/// <summary>
/// Works with any TPermission by reading and writing its Id, Name, Description and Category through
/// reflection, and always hands ZallelorPermission out to callers.
/// </summary>
public class PermissionService<TContext, TUser, TRole, TPermission, TApiKey> : IPermissionService
    where TContext : Microsoft.EntityFrameworkCore.DbContext
    where TUser : IdentityUser, new()
    where TRole : IdentityRole, new()
    where TPermission : class, new()
    where TApiKey : class, new()
{
    /// <summary>
    /// Protected so subclasses can reach the same repository and managers.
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
    /// A missing permission comes back from the repository as null and passes through the
    /// conversion as null.
    /// </summary>
    public async Task<ZallelorPermission> FindByIdAsync(int permissionId)
    {
        var permission = await repository.GetPermissionByIdAsync(permissionId);
        return ConvertToZallelorPermission(permission);
    }

    public async Task<ZallelorPermission> FindByNameAsync(string permissionName)
    {
        var permission = await repository.GetPermissionByNameAsync(permissionName);
        return ConvertToZallelorPermission(permission);
    }

    /// <summary>
    /// When TPermission is ZallelorPermission, the caller's own object goes to the repository;
    /// otherwise a new copy is sent.
    /// </summary>
    public async Task<bool> CreateAsync(ZallelorPermission permission)
    {
        var convertedPermission = ConvertFromZallelorPermission(permission);
        var result = await repository.CreatePermissionAsync(convertedPermission);
        return result.Succeeded;
    }

    public async Task<bool> UpdateAsync(ZallelorPermission permission)
    {
        var convertedPermission = ConvertFromZallelorPermission(permission);
        var result = await repository.UpdatePermissionAsync(convertedPermission);
        return result.Succeeded;
    }

    public async Task<bool> DeleteAsync(int permissionId)
    {
        var result = await repository.DeletePermissionAsync(permissionId);
        return result.Succeeded;
    }

    /// <summary>
    /// When the repository already returns ZallelorPermission, the same instances are returned
    /// rather than copies.
    /// </summary>
    public async Task<List<ZallelorPermission>> GetAllAsync()
    {
        var permissions = await repository.GetPermissionsAsync(null);
        return permissions.Select(ConvertToZallelorPermission).ToList();
    }

    /// <summary>
    /// Builds the filter p =&gt; p.Category == category as an expression tree, since TPermission is
    /// not known to have a Category member. Expression.Property throws ArgumentException when
    /// TPermission has no Category property, and a null category makes the filter compare against
    /// null.
    /// </summary>
    public async Task<List<ZallelorPermission>> GetByCategory(string category)
    {
        var parameter = Expression.Parameter(typeof(TPermission), "p");
        var property = Expression.Property(parameter, "Category");
        var constant = Expression.Constant(category, typeof(string));
        var equality = Expression.Equal(property, constant);
        var filter = Expression.Lambda<Func<TPermission, bool>>(equality, parameter);

        var permissions = await repository.GetPermissionsAsync(filter);
        return permissions.Select(ConvertToZallelorPermission).ToList();
    }

    /// <summary>
    /// Names match case-insensitively by ordinal rules, so "orders.read" matches a stored
    /// "Orders.Read". An unknown user id still gets the direct check, then skips the role step.
    /// Each role costs two repository calls.
    /// </summary>
    public async Task<bool> CheckPermissionAsync(string userId, string permissionName)
    {
        var userPermissions = await repository.GetUserPermissionsAsync(userId);
        var hasDirectPermission = userPermissions.Any(p => 
            GetPropertyValue<string>(p, "Name")?.Equals(permissionName, StringComparison.OrdinalIgnoreCase) ?? false);

        if (hasDirectPermission)
            return true;

        // Role names that no longer resolve to a role are skipped rather than failing the check.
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
                        GetPropertyValue<string>(p, "Name")?.Equals(permissionName, StringComparison.OrdinalIgnoreCase) ?? false);
                    
                    if (hasRolePermission)
                        return true;
                }
            }
        }

        return false;
    }

    public async Task<bool> HasAnyPermissionAsync(string userId, IEnumerable<string> permissionNames)
    {
        // Names are lowered once so each comparison is a set lookup. For example, a request for
        // ["Users.Edit", "REPORTS.VIEW"] becomes {"users.edit", "reports.view"} and matches a
        // stored "Reports.View". An empty list always yields false.
        var permissionSet = new HashSet<string>(permissionNames.Select(p => p.ToLowerInvariant()));

        var userPermissions = await repository.GetUserPermissionsAsync(userId);
        var hasDirectPermission = userPermissions.Any(p => 
            GetPropertyValue<string>(p, "Name") is string name && permissionSet.Contains(name.ToLowerInvariant()));

        if (hasDirectPermission)
            return true;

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
                        GetPropertyValue<string>(p, "Name") is string name && permissionSet.Contains(name.ToLowerInvariant()));
                    
                    if (hasRolePermission)
                        return true;
                }
            }
        }

        return false;
    }

    // Helper methods to handle type conversion
    protected ZallelorPermission ConvertToZallelorPermission(TPermission permission)
    {
        // Null in, null out, so a lookup miss stays a miss for the caller.
        if (permission == null)
            return null;

        // Returns the same instance rather than a copy.
        if (permission is ZallelorPermission zallelorPermission)
            return zallelorPermission;

        // Create a new ZallelorPermission from the entity properties
        var converted = new ZallelorPermission
        {
            Id = GetPropertyValue<int>(permission, "Id"),
            Name = GetPropertyValue<string>(permission, "Name") ?? string.Empty,
            Description = GetPropertyValue<string>(permission, "Description"),
            Category = GetPropertyValue<string>(permission, "Category")
        };

        return converted;
    }

    protected TPermission ConvertFromZallelorPermission(ZallelorPermission permission)
    {
        if (permission is TPermission converted)
            return converted;

        // Properties the entity lacks or cannot write are skipped, so the result keeps their
        // default values.
        var result = new TPermission();
        // Set properties from ZallelorPermission to the TPermission instance
        SetPropertyValue(result, "Id", permission.Id);
        SetPropertyValue(result, "Name", permission.Name);
        SetPropertyValue(result, "Description", permission.Description);
        SetPropertyValue(result, "Category", permission.Category);

        return result;
    }

    // Property reflection helpers
    protected T? GetPropertyValue<T>(object? obj, string propertyName)
    {
        // Reads through the runtime type of obj, not TPermission.
        var prop = obj.GetType().GetProperty(propertyName);
        if (prop != null)
        {
            var val = prop.GetValue(obj);
            if (val == null)
                return default(T);
            
            // Unboxes directly, so a type mismatch, such as a long Id read as int, throws
            // InvalidCastException.
            return (T)val;
        }
        return default(T);
    }

    protected void SetPropertyValue<T>(object? obj, string propertyName, T value)
    {
        var prop = obj.GetType().GetProperty(propertyName);
        // A value whose type does not fit the property makes SetValue throw ArgumentException.
        if (prop != null && prop.CanWrite)
        {
            prop.SetValue(obj, value);
        }
    }
}

/// <summary>
/// Fixes every type parameter to the library's default entities.
/// </summary>
public class PermissionService : PermissionService<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>, IPermissionService
{
    public PermissionService(
        IZallelorAuthRepository<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey> repository,
        UserManager<ZallelorUser> userManager,
        RoleManager<ZallelorRole> roleManager)
        : base(repository, userManager, roleManager)
    {
    }
}

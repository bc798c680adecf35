/*
 * Declares an asynchronous data-access contract for an identity store built on an Entity Framework
 * DbContext, generic over the user, role, permission and API key types. Callers look entities up
 * by id, by name or by a LINQ expression predicate, page through and count users, and create,
 * update or delete each kind. Links between users, roles, permissions and API keys are handled by
 * assign and remove pairs, each with a matching query. Writes report their outcome as an ASP.NET
 * Core Identity IdentityResult. Users and roles use string ids, while permissions and API keys use
 * int ids.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Zallelor.Auth.Core.Entities;

namespace Zallelor.Auth.Data;

public interface IZallelorAuthRepository<TContext, TUser, TRole, TPermission, TApiKey>
    where TContext : DbContext
    where TUser : IdentityUser
    where TRole : IdentityRole
    where TPermission : class
    where TApiKey : class
{
    Task<TUser?> GetUserByIdAsync(string userId);
    Task<TUser?> GetUserByUsernameAsync(string username);
    Task<TUser?> GetUserByEmailAsync(string email);
    /// <summary>
    /// Takes an expression rather than a compiled delegate, so the filter can be translated into a
    /// query; the nullable return means no match yields null.
    /// </summary>
    Task<TUser?> GetUser(Expression<Func<TUser, bool>> predicate);
    /// <summary>
    /// Offset paging: skip is the number of users passed over and take is the page size, so skip 20
    /// with take 10 asks for the third page of ten.
    /// </summary>
    Task<IEnumerable<TUser>> GetUsersAsync(int skip = 0, int take = 10, Expression<Func<TUser, bool>> predicate = null!);
    /// <summary>
    /// A null predicate means no filter; the count pairs with GetUsersAsync to work out how many
    /// pages exist.
    /// </summary>
    Task<int> GetUserCountAsync(Expression<Func<TUser, bool>>? predicate = null);
    Task<IdentityResult> CreateUserAsync(TUser user, string password);
    Task<IdentityResult> UpdateUserAsync(TUser user);
    Task<IdentityResult> DeleteUserAsync(string userId);

    Task<TRole?> GetRoleByIdAsync(string roleId);
    
    Task<TRole?> GetRoleByNameAsync(string roleName);
    
    Task<IEnumerable<TRole>> GetRolesAsync(Expression<Func<TRole, bool>>? predicate = null);
    
    Task<IdentityResult> CreateRoleAsync(TRole role);
    
    Task<IdentityResult> UpdateRoleAsync(TRole role);
    
    Task<IdentityResult> DeleteRoleAsync(string roleId);

    Task<TPermission?> GetPermissionByIdAsync(int permissionId);
    
    Task<TPermission?> GetPermissionByNameAsync(string permissionName);
    
    Task<IEnumerable<TPermission>> GetPermissionsAsync(Expression<Func<TPermission, bool>>? predicate = null);
    
    Task<IdentityResult> CreatePermissionAsync(TPermission permission);
    
    Task<IdentityResult> UpdatePermissionAsync(TPermission permission);
    
    Task<IdentityResult> DeletePermissionAsync(int permissionId);
    
    Task<IEnumerable<TPermission>> GetRolePermissionsAsync(string roleId);

    Task<IEnumerable<TRole>> GetUserRolesAsync(string userId);
    
    /// <summary>
    /// Roles are linked to users by role name here, whereas the API key role methods take a role
    /// id.
    /// </summary>
    Task<IdentityResult> AssignRoleToUserAsync(string userId, string roleName);

    Task<IdentityResult> RemoveRoleFromUserAsync(string userId, string roleName);
    
    Task<IdentityResult> AssignPermissionToRoleAsync(string roleId, int permissionId);

    Task<IdentityResult> RemovePermissionFromRoleAsync(string roleId, int permissionId);

    /// <summary>
    /// Users can also hold permissions directly, through the assign and remove pair that follows.
    /// </summary>
    Task<IEnumerable<TPermission>> GetUserPermissionsAsync(string userId);
    
    Task<IdentityResult> AssignPermissionToUserAsync(string userId, int permissionId);
    
    Task<IdentityResult> RemovePermissionFromUserAsync(string userId, int permissionId);
    
    Task<TApiKey?> GetApiKeyByIdAsync(int apiKeyId);
    Task<IEnumerable<TApiKey>> GetUserApiKeysAsync(string userId, Expression<Func<TApiKey, bool>>? predicate = null);
    Task<IEnumerable<TApiKey>> GetAllApiKeysAsync(Expression<Func<TApiKey, bool>>? predicate = null);
    
    /// <summary>
    /// The key type narrows the result first, and the optional predicate filters it further.
    /// </summary>
    Task<IEnumerable<TApiKey>> GetApiKeysByTypeAsync(ApiKeyType keyType, Expression<Func<TApiKey, bool>>? predicate = null);
    
    Task<IdentityResult> CreateApiKeyAsync(TApiKey apiKey);
    Task<IdentityResult> UpdateApiKeyAsync(TApiKey apiKey);
    Task<IdentityResult> DeleteApiKeyAsync(int apiKeyId);

    Task<IdentityResult> AssignRoleToApiKeyAsync(int apiKeyId, string roleId);
    Task<IdentityResult> RemoveRoleFromApiKeyAsync(int apiKeyId, string roleId);
    Task<IEnumerable<TRole>> GetApiKeyRolesAsync(int apiKeyId);

    Task<IdentityResult> AssignPermissionToApiKeyAsync(int apiKeyId, int permissionId);
    Task<IdentityResult> RemovePermissionFromApiKeyAsync(int apiKeyId, int permissionId);
    Task<IEnumerable<TPermission>> GetApiKeyPermissionsAsync(int apiKeyId);
}

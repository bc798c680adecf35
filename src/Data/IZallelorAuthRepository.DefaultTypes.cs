using Zallelor.Auth.Core.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Zallelor.Auth.Data
{
/// <summary>
    /// Defines repository methods for managing users, roles, permissions, and API keys in the Zallelor authentication system.
    /// </summary>
    /// <typeparam name="TContext">The type of the database context used by the repository.</typeparam>
    public interface IZallelorAuthRepository<TContext> where TContext : DbContext
    {
        #region User Management

        /// <summary>
        /// Retrieves a user by their unique ID.
        /// </summary>
        /// <param name="userId">The ID of the user to retrieve.</param>
        /// <returns>The user with the specified ID, or null if not found.</returns>
        Task<ZallelorUser?> GetUserByIdAsync(string userId);
        /// <summary>
        /// Retrieves a user by their username.
        /// </summary>
        /// <param name="username">The username of the user to retrieve.</param>
        /// <returns>The user with the specified username, or null if not found.</returns>
        Task<ZallelorUser?> GetUserByUsernameAsync(string username);
        /// <summary>
        /// Retrieves a user by their email address.
        /// </summary>
        /// <param name="email">The email of the user to retrieve.</param>
        /// <returns>The user with the specified email, or null if not found.</returns>
        Task<ZallelorUser?> GetUserByEmailAsync(string email);
        /// <summary>
        /// Retrieves a user matching the specified filter.
        /// </summary>
        /// <param name="predicate">The filter expression for selecting the user.</param>
        /// <returns>The user matching the filter, or null if not found.</returns>
        Task<ZallelorUser?> GetUser(Expression<Func<ZallelorUser, bool>> predicate);
        /// <summary>
        /// Retrieves a list of users with paging and optional filtering.
        /// </summary>
        /// <param name="skip">The number of records to skip.</param>
        /// <param name="take">The number of records to retrieve.</param>
        /// <param name="predicate">Optional filter expression for selecting users.</param>
        /// <returns>A list of users matching the filter criteria.</returns>
        Task<IEnumerable<ZallelorUser>> GetUsersAsync(
            int skip = 0,
            int take = 10,
            Expression<Func<ZallelorUser, bool>>? predicate = null);
        /// <summary>
        /// Retrieves the count of users based on an optional filter.
        /// </summary>
        /// <param name="predicate">Optional filter expression to count specific users.</param>
        /// <returns>The number of users matching the filter.</returns>
        Task<int> GetUserCountAsync(
            Expression<Func<ZallelorUser, bool>>? predicate = null);
        /// <summary>
        /// Creates a new user with the specified password.
        /// </summary>
        /// <param name="user">The user entity to create.</param>
        /// <param name="password">The password for the new user.</param>
        /// <returns>The result of the user creation attempt.</returns>
        Task<IdentityResult> CreateUserAsync(ZallelorUser user, string password);
        /// <summary>
        /// Updates an existing user.
        /// </summary>
        /// <param name="user">The user entity with updated information.</param>
        /// <returns>The result of the user update attempt.</returns>
        Task<IdentityResult> UpdateUserAsync(ZallelorUser user);
        /// <summary>
        /// Deletes a user by their unique ID.
        /// </summary>
        /// <param name="userId">The ID of the user to delete.</param>
        /// <returns>The result of the user deletion attempt.</returns>
        Task<IdentityResult> DeleteUserAsync(string userId);

        #endregion

        #region Role Management

        /// <summary>
        /// Retrieves a role by its unique ID.
        /// </summary>
        /// <param name="roleId">The ID of the role to retrieve.</param>
        /// <returns>The role with the specified ID, or null if not found.</returns>
        Task<ZallelorRole?> GetRoleByIdAsync(string roleId);
        /// <summary>
        /// Retrieves a role by its name.
        /// </summary>
        /// <param name="roleName">The name of the role to retrieve.</param>
        /// <returns>The role with the specified name, or null if not found.</returns>
        Task<ZallelorRole?> GetRoleByNameAsync(string roleName);
        /// <summary>
        /// Retrieves a list of roles, with optional filtering.
        /// </summary>
        /// <param name="predicate">Optional filter expression for selecting roles.</param>
        /// <returns>A list of roles matching the filter criteria.</returns>
        Task<IEnumerable<ZallelorRole>> GetRolesAsync(Expression<Func<ZallelorRole, bool>>? predicate = null);
        /// <summary>
        /// Creates a new role.
        /// </summary>
        /// <param name="role">The role entity to create.</param>
        /// <returns>The result of the role creation attempt.</returns>
        Task<IdentityResult> CreateRoleAsync(ZallelorRole role);
        /// <summary>
        /// Updates an existing role.
        /// </summary>
        /// <param name="role">The role entity with updated information.</param>
        /// <returns>The result of the role update attempt.</returns>
        Task<IdentityResult> UpdateRoleAsync(ZallelorRole role);
        /// <summary>
        /// Deletes a role by its unique ID.
        /// </summary>
        /// <param name="roleId">The ID of the role to delete.</param>
        /// <returns>The result of the role deletion attempt.</returns>
        Task<IdentityResult> DeleteRoleAsync(string roleId);

        #endregion

        #region Permission Management

        /// <summary>
        /// Retrieves a permission by its unique ID.
        /// </summary>
        /// <param name="permissionId">The ID of the permission to retrieve.</param>
        /// <returns>The permission with the specified ID, or null if not found.</returns>
        Task<ZallelorPermission?> GetPermissionByIdAsync(int permissionId);
        /// <summary>
        /// Retrieves a permission by its name.
        /// </summary>
        /// <param name="permissionName">The name of the permission to retrieve.</param>
        /// <returns>The permission with the specified name, or null if not found.</returns>
        Task<ZallelorPermission?> GetPermissionByNameAsync(string permissionName);
        /// <summary>
        /// Retrieves a list of permissions, with optional filtering.
        /// </summary>
        /// <param name="predicate">Optional filter expression for selecting permissions.</param>
        /// <returns>A list of permissions matching the filter criteria.</returns>
        Task<IEnumerable<ZallelorPermission>> GetPermissionsAsync(Expression<Func<ZallelorPermission, bool>>? predicate = null);
        /// <summary>
        /// Creates a new permission.
        /// </summary>
        /// <param name="permission">The permission entity to create.</param>
        /// <returns>The result of the permission creation attempt.</returns>
        Task<IdentityResult> CreatePermissionAsync(ZallelorPermission permission);
        /// <summary>
        /// Updates an existing permission.
        /// </summary>
        /// <param name="permission">The permission entity with updated information.</param>
        /// <returns>The result of the permission update attempt.</returns>
        Task<IdentityResult> UpdatePermissionAsync(ZallelorPermission permission);
        /// <summary>
        /// Deletes a permission by its unique ID.
        /// </summary>
        /// <param name="permissionId">The ID of the permission to delete.</param>
        /// <returns>The result of the permission deletion attempt.</returns>
        Task<IdentityResult> DeletePermissionAsync(int permissionId);
        /// <summary>
        /// Retrieves permissions for a specified role.
        /// </summary>
        /// <param name="roleId">The ID of the role for which to retrieve permissions.</param>
        /// <returns>A list of permissions associated with the specified role.</returns>
        Task<IEnumerable<ZallelorPermission>> GetRolePermissionsAsync(string roleId);

        #endregion

        #region User-Role Management

        /// <summary>
        /// Retrieves roles associated with a specified user.
        /// </summary>
        /// <param name="userId">The ID of the user for which to retrieve roles.</param>
        /// <returns>A list of roles associated with the specified user.</returns>
        Task<IEnumerable<ZallelorRole>> GetUserRolesAsync(string userId);
        /// <summary>
        /// Assigns a role to a specified user.
        /// </summary>
        /// <param name="userId">The ID of the user to whom the role will be assigned.</param>
        /// <param name="roleName">The name of the role to assign.</param>
        /// <returns>The result of the role assignment attempt.</returns>
        Task<IdentityResult> AssignRoleToUserAsync(string userId, string roleName);
        /// <summary>
        /// Removes a role from a specified user.
        /// </summary>
        /// <param name="userId">The ID of the user from which the role will be removed.</param>
        /// <param name="roleName">The name of the role to remove.</param>
        /// <returns>The result of the role removal attempt.</returns>
        Task<IdentityResult> RemoveRoleFromUserAsync(string userId, string roleName);
        /// <summary>
        /// Assigns a permission to a specified role.
        /// </summary>
        /// <param name="roleId">The ID of the role to which the permission will be assigned.</param>
        /// <param name="permissionId">The ID of the permission to assign.</param>
        /// <returns>The result of the permission assignment attempt.</returns>
        Task<IdentityResult> AssignPermissionToRoleAsync(string roleId, int permissionId);
        /// <summary>
        /// Removes a permission from a specified role.
        /// </summary>
        /// <param name="roleId">The ID of the role from which the permission will be removed.</param>
        /// <param name="permissionId">The ID of the permission to remove.</param>
        /// <returns>The result of the permission removal attempt.</returns>
        Task<IdentityResult> RemovePermissionFromRoleAsync(string roleId, int permissionId);

        #endregion

        #region User-Permission Management

        /// <summary>
        /// Retrieves permissions associated with a specified user.
        /// </summary>
        /// <param name="userId">The ID of the user for which to retrieve permissions.</param>
        /// <returns>A list of permissions associated with the specified user.</returns>
        Task<IEnumerable<ZallelorPermission>> GetUserPermissionsAsync(string userId);
        /// <summary>
        /// Assigns a permission to a specified user.
        /// </summary>
        /// <param name="userId">The ID of the user to whom the permission will be assigned.</param>
        /// <param name="permissionId">The ID of the permission to assign.</param>
        /// <returns>The result of the permission assignment attempt.</returns>
        Task<IdentityResult> AssignPermissionToUserAsync(string userId, int permissionId);
        /// <summary>
        /// Removes a permission from a specified user.
        /// </summary>
        /// <param name="userId">The ID of the user from which the permission will be removed.</param>
        /// <param name="permissionId">The ID of the permission to remove.</param>
        /// <returns>The result of the permission removal attempt.</returns>
        Task<IdentityResult> RemovePermissionFromUserAsync(string userId, int permissionId);

        #endregion

        #region API Key Management

        /// <summary>
        /// Retrieves an API key by its unique ID.
        /// </summary>
        /// <param name="apiKeyId">The ID of the API key to retrieve.</param>
        /// <returns>The API key with the specified ID, or null if not found.</returns>
        Task<ZallelorApiKey?> GetApiKeyByIdAsync(int apiKeyId);
        /// <summary>
        /// Retrieves list of API keys for a specific user with optional filtering.
        /// </summary>
        /// <param name="userId">The ID of the user for whom to retrieve API keys.</param>
        /// <param name="predicate">Optional filter expression for selecting API keys.</param>
        /// <returns>A list of API keys associated with the specified user that match the filter.</returns>
        Task<IEnumerable<ZallelorApiKey>> GetUserApiKeysAsync(string userId, Expression<Func<ZallelorApiKey, bool>>? predicate = null);
        /// <summary>
        /// Retrieves list of all API keys with optional filtering.
        /// </summary>
        /// <param name="predicate">Optional filter expression for selecting API keys.</param>
        /// <returns>A list of all API keys in the system that match the filter.</returns>
        Task<IEnumerable<ZallelorApiKey>> GetAllApiKeysAsync(Expression<Func<ZallelorApiKey, bool>>? predicate = null);
        /// <summary>
        /// Retrieves list of API keys by their type (user or service) with optional filtering.
        /// </summary>
        /// <param name="keyType">The type of API keys to retrieve (e.g., user-based or service-based).</param>
        /// <param name="predicate">Optional filter expression for selecting API keys.</param>
        /// <returns>A list of API keys that match the specified type and filter.</returns>
        Task<IEnumerable<ZallelorApiKey>> GetApiKeysByTypeAsync(ApiKeyType keyType, Expression<Func<ZallelorApiKey, bool>>? predicate = null);
        /// <summary>
        /// Creates a new API key.
        /// </summary>
        /// <param name="apiKey">The API key entity to create.</param>
        /// <returns>The result of the API key creation attempt.</returns>
        Task<IdentityResult> CreateApiKeyAsync(ZallelorApiKey apiKey);
        /// <summary>
        /// Updates an existing API key.
        /// </summary>
        /// <param name="apiKey">The API key entity with updated information.</param>
        /// <returns>The result of the API key update attempt.</returns>
        Task<IdentityResult> UpdateApiKeyAsync(ZallelorApiKey apiKey);
        /// <summary>
        /// Deletes an API key by its unique ID.
        /// </summary>
        /// <param name="apiKeyId">The ID of the API key to delete.</param>
        /// <returns>The result of the API key deletion attempt.</returns>
        Task<IdentityResult> DeleteApiKeyAsync(int apiKeyId);
        /// <summary>
        /// Assigns a role to a specified API key.
        /// </summary>
        /// <param name="apiKeyId">The ID of the API key to which the role will be assigned.</param>
        /// <param name="roleId">The ID of the role to assign.</param>
        /// <returns>The result of the role assignment attempt.</returns>
        Task<IdentityResult> AssignRoleToApiKeyAsync(int apiKeyId, string roleId);
        /// <summary>
        /// Removes a role from a specified API key.
        /// </summary>
        /// <param name="apiKeyId">The ID of the API key from which the role will be removed.</param>
        /// <param name="roleId">The ID of the role to remove.</param>
        /// <returns>The result of the role removal attempt.</returns>
        Task<IdentityResult> RemoveRoleFromApiKeyAsync(int apiKeyId, string roleId);
        /// <summary>
        /// Retrieves roles associated with a specified API key.
        /// </summary>
        /// <param name="apiKeyId">The ID of the API key for which to retrieve roles.</param>
        /// <returns>A list of roles associated with the specified API key.</returns>
        Task<IEnumerable<ZallelorRole>> GetApiKeyRolesAsync(int apiKeyId);
        /// <summary>
        /// Assigns a permission to a specified API key.
        /// </summary>
        /// <param name="apiKeyId">The ID of the API key to which the permission will be assigned.</param>
        /// <param name="permissionId">The ID of the permission to assign.</param>
        /// <returns>The result of the permission assignment attempt.</returns>
        Task<IdentityResult> AssignPermissionToApiKeyAsync(int apiKeyId, int permissionId);
        /// <summary>
        /// Removes a permission from a specified API key.
        /// </summary>
        /// <param name="apiKeyId">The ID of the API key from which the permission will be removed.</param>
        /// <param name="permissionId">The ID of the permission to remove.</param>
        /// <returns>The result of the permission removal attempt.</returns>
        Task<IdentityResult> RemovePermissionFromApiKeyAsync(int apiKeyId, int permissionId);
        /// <summary>
        /// Retrieves permissions associated with a specified API key.
        /// </summary>
        /// <param name="apiKeyId">The ID of the API key for which to retrieve permissions.</param>
        /// <returns>A list of permissions associated with the specified API key.</returns>
        Task<IEnumerable<ZallelorPermission>> GetApiKeyPermissionsAsync(int apiKeyId);

        #endregion
    }
}

using Zallelor.Auth.Core.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zallelor.Auth.Core.Interfaces
{
    /// <summary>
    /// Interface for user management operations
    /// </summary>
    public interface IUserService
    {
        /// <summary>
        /// Find a user by ID
        /// </summary>
        Task<ZallelorUser> FindByIdAsync(string userId);

        /// <summary>
        /// Find a user by username
        /// </summary>
        Task<ZallelorUser> FindByNameAsync(string userName);

        /// <summary>
        /// Find a user by email
        /// </summary>
        Task<ZallelorUser> FindByEmailAsync(string email);

        /// <summary>
        /// Create a new user
        /// </summary>
        Task<bool> CreateAsync(ZallelorUser user, string password);

        /// <summary>
        /// Update user information
        /// </summary>
        Task<bool> UpdateAsync(ZallelorUser user);

        /// <summary>
        /// Delete a user
        /// </summary>
        Task<bool> DeleteAsync(string userId);

        /// <summary>
        /// Add a role to a user
        /// </summary>
        Task<bool> AddToRoleAsync(string userId, string roleName);

        /// <summary>
        /// Remove a role from a user
        /// </summary>
        Task<bool> RemoveFromRoleAsync(string userId, string roleName);
        
        /// <summary>
        /// Add a permission directly to a user by ID
        /// </summary>
        Task<bool> AddPermissionAsync(string userId, int permissionId);
        
        /// <summary>
        /// Add a permission directly to a user by name
        /// </summary>
        Task<bool> AddPermissionByNameAsync(string userId, string permissionName);
        
        /// <summary>
        /// Remove a permission from a user by ID
        /// </summary>
        Task<bool> RemovePermissionAsync(string userId, int permissionId);
        
        /// <summary>
        /// Remove a permission from a user by name
        /// </summary>
        Task<bool> RemovePermissionByNameAsync(string userId, string permissionName);

        /// <summary>
        /// Get all roles for a user
        /// </summary>
        Task<List<string>> GetRolesAsync(string userId);

        /// <summary>
        /// Get all direct permissions for a user
        /// </summary>
        Task<List<ZallelorPermission>> GetPermissionsAsync(string userId);

        /// <summary>
        /// Get all effective permissions for a user (direct + through roles)
        /// </summary>
        Task<List<ZallelorPermission>> GetEffectivePermissionsAsync(string userId);

        /// <summary>
        /// Get all users in the system
        /// </summary>
        /// <param name="limit">Maximum number of users to return (default 100)</param>
        /// <param name="offset">Number of users to skip for pagination (default 0)</param>
        Task<List<ZallelorUser>> GetAllUsersAsync(int limit = 100, int offset = 0);

        /// <summary>
        /// Create an API key for a user
        /// </summary>
        Task<ZallelorApiKey> CreateApiKeyAsync(string userId, string name, DateTimeOffset? expiresAt = null);

        /// <summary>
        /// Delete an API key
        /// </summary>
        /// <param name="apiKeyId">The ID of the API key to delete</param>
        /// <returns>True if the API key was deleted, otherwise false</returns>
        Task<bool> DeleteApiKeyAsync(int apiKeyId);

        /// <summary>
        /// Get all API keys for a user
        /// </summary>
        Task<List<ZallelorApiKey>> GetApiKeysAsync(string userId);

        /// <summary>
        /// Validate an API key
        /// </summary>
        Task<ZallelorApiKey> ValidateApiKeyAsync(string apiKey);

        /// <summary>
        /// Hashes an API key
        /// </summary>
        /// <param name="apiKey">The API key to hash</param>
        /// <returns>The hash of the API key</returns>
        string HashApiKey(string apiKey);
    }
}

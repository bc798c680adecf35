using Zallelor.Auth.Core.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zallelor.Auth.Core.Interfaces
{
    /// <summary>
    /// Interface for ZallelorRole management operations
    /// </summary>
    public interface IRoleService
    {
        /// <summary>
        /// Find a ZallelorRole by ID
        /// </summary>
        Task<ZallelorRole> FindByIdAsync(string roleId);
        
        /// <summary>
        /// Find a ZallelorRole by name
        /// </summary>
        Task<ZallelorRole> FindByNameAsync(string roleName);
        
        /// <summary>
        /// Create a new ZallelorRole
        /// </summary>
        Task<bool> CreateAsync(ZallelorRole role);

        /// <summary>
        /// Update an existing ZallelorRole
        /// </summary>
        Task<bool> UpdateAsync(ZallelorRole role);

        /// <summary>
        /// Delete a ZallelorRole
        /// </summary>
        Task<bool> DeleteAsync(string roleId);

        /// <summary>
        /// Add a permission to a role by ID
        /// </summary>
        Task<bool> AddPermissionAsync(string roleId, int permissionId);
        
        /// <summary>
        /// Add a permission to a role by name
        /// </summary>
        Task<bool> AddPermissionByNameAsync(string roleId, string permissionName);
        
        /// <summary>
        /// Remove a permission from a role by ID
        /// </summary>
        Task<bool> RemovePermissionAsync(string roleId, int permissionId);
        
        /// <summary>
        /// Remove a permission from a role by name
        /// </summary>
        Task<bool> RemovePermissionByNameAsync(string roleId, string permissionName);
        
        /// <summary>
        /// Get all permissions for a role
        /// </summary>
        Task<List<ZallelorPermission>> GetPermissionsAsync(string roleId);

        /// <summary>
        /// Get a list of users in the role
        /// </summary>
        Task<List<ZallelorUser>> GetUsersInRoleAsync(string roleName);

        /// <summary>
        /// Get all roles
        /// </summary>
        Task<List<ZallelorRole>> GetAllAsync();
    }
}

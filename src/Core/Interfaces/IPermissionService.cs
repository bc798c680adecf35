using Zallelor.Auth.Core.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zallelor.Auth.Core.Interfaces
{
    /// <summary>
    /// Interface for ZallelorPermission management operations
    /// </summary>
    public interface IPermissionService
    {
        /// <summary>
        /// Find a ZallelorPermission by ID
        /// </summary>
        Task<ZallelorPermission> FindByIdAsync(int permissionId);
        
        /// <summary>
        /// Find a ZallelorPermission by name
        /// </summary>
        Task<ZallelorPermission> FindByNameAsync(string permissionName);
        
        /// <summary>
        /// Create a new ZallelorPermission
        /// </summary>
        Task<bool> CreateAsync(ZallelorPermission permission);

        /// <summary>
        /// Update an existing ZallelorPermission
        /// </summary>
        Task<bool> UpdateAsync(ZallelorPermission permission);

        /// <summary>
        /// Delete a ZallelorPermission
        /// </summary>
        Task<bool> DeleteAsync(int permissionId);

        /// <summary>
        /// Get all ZallelorPermissions
        /// </summary>
        Task<List<ZallelorPermission>> GetAllAsync();

        /// <summary>
        /// Get ZallelorPermissions by category
        /// </summary>
        Task<List<ZallelorPermission>> GetByCategory(string category);
        
        /// <summary>
        /// Check if a user has a specific ZallelorPermission
        /// </summary>
        Task<bool> CheckPermissionAsync(string userId, string permissionName);
        
        /// <summary>
        /// Check if a user has at least one of the specified ZallelorPermissions
        /// </summary>
        Task<bool> HasAnyPermissionAsync(string userId, IEnumerable<string> permissionNames);
    }
}

/*
 * Stores and reads users, roles, permissions and API keys for authorization, combining ASP.NET
 * Core Identity's UserManager and RoleManager with direct Entity Framework Core queries on one
 * DbContext. User and role records, and user-to-role links, are created, changed and removed
 * through the Identity managers. Permissions, API keys and the join rows linking permissions to
 * roles, users and keys, and roles to keys, are read and written through _context.Set<T>(). Write
 * methods report outcomes as IdentityResult, and each write that goes straight to the context
 * calls SaveChangesAsync itself and catches any exception, returning its message as a failed
 * result instead of throwing.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Data;
using System.Linq.Expressions;

namespace Zallelor.Auth.Data;

/// <summary>
/// Entity Framework implementation of the IZallelorAuthRepository
/// </summary>
public class EntityFrameworkZallelorAuthRepository<TContext> : IZallelorAuthRepository<TContext>
    where TContext : DbContext
{
    /// <summary>
    /// Shared unit of work for every permission, API key and join-row query, so each
    /// SaveChangesAsync call here commits whatever this context is tracking at that moment.
    /// </summary>
    private readonly TContext _context;
    /// <summary>
    /// Source of user records and user-to-role links; every user lookup in this class, including
    /// those inside permission and role methods, goes through it.
    /// </summary>
    private readonly UserManager<ZallelorUser> _userManager;
    /// <summary>
    /// Source of role records; role lookups by id or name always go through it, while
    /// role-to-permission and key-to-role links are read from the context directly.
    /// </summary>
    private readonly RoleManager<ZallelorRole> _roleManager;
    
    /// <summary>
    /// All three dependencies are stored as given and used as-is by later calls.
    /// </summary>
    public EntityFrameworkZallelorAuthRepository(
        TContext context,
        UserManager<ZallelorUser> userManager,
        RoleManager<ZallelorRole> roleManager)
    {
        _context = context;
        _userManager = userManager;
        _roleManager = roleManager;
    }
    
    #region User Operations
    
    public async Task<ZallelorUser> GetUserByIdAsync(string userId)
    {
        return await _userManager.FindByIdAsync(userId);
    }
    
    public async Task<ZallelorUser> GetUserByUsernameAsync(string username)
    {
        return await _userManager.FindByNameAsync(username);
    }
    
    public async Task<ZallelorUser> GetUserByEmailAsync(string email)
    {
        return await _userManager.FindByEmailAsync(email);
    }
    
    /// <summary>
    /// Reuses GetUsersAsync with skip 0 and take 1, so when several users match, the one returned
    /// is the first by UserName order; null when none match.
    /// </summary>
    public async Task<ZallelorUser> GetUser(Expression<Func<ZallelorUser, bool>> predicate)
    {
        var users = await GetUsersAsync(0, 1, predicate);
        return users.FirstOrDefault();
    }
    
    /// <summary>
    /// The predicate is applied before ordering and paging, so Skip and Take count only matching
    /// users; for example skip 20, take 10 returns the 21st through 30th matching users sorted by
    /// UserName. Ordering first keeps pages stable between calls.
    /// </summary>
    public async Task<IEnumerable<ZallelorUser>> GetUsersAsync(int skip = 0, int take = 10, Expression<Func<ZallelorUser, bool>> predicate = null)
    {
        IQueryable<ZallelorUser> query = _userManager.Users;
        
        if (predicate != null)
        {
            query = query.Where(predicate);
        }
        
        return await query.OrderBy(u => u.UserName).Skip(skip).Take(take).ToListAsync();
    }
    
    /// <summary>
    /// Applies the same optional filter as GetUsersAsync without paging, so the pair can give a
    /// total for page counts, e.g. 45 matches at take 10 means 5 pages.
    /// </summary>
    public async Task<int> GetUserCountAsync(Expression<Func<ZallelorUser, bool>> predicate = null)
    {
        IQueryable<ZallelorUser> query = _userManager.Users;
        
        if (predicate != null)
        {
            query = query.Where(predicate);
        }
        
        return await query.CountAsync();
    }
    
    public async Task<IdentityResult> CreateUserAsync(ZallelorUser user, string password)
    {
        return await _userManager.CreateAsync(user, password);
    }
    
    public async Task<IdentityResult> UpdateUserAsync(ZallelorUser user)
    {
        return await _userManager.UpdateAsync(user);
    }
    
    /// <summary>
    /// Resolves the id first so an unknown id yields a UserNotFound failure rather than passing
    /// null on to DeleteAsync.
    /// </summary>
    public async Task<IdentityResult> DeleteUserAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
        {
            return IdentityResult.Failed(new IdentityError { Code = "UserNotFound", Description = "User not found." });
        }
        
        return await _userManager.DeleteAsync(user);
    }
    
    #endregion
    
    #region Role Operations
    
    public async Task<ZallelorRole> GetRoleByIdAsync(string roleId)
    {
        return await _roleManager.FindByIdAsync(roleId);
    }
    
    public async Task<ZallelorRole> GetRoleByNameAsync(string roleName)
    {
        return await _roleManager.FindByNameAsync(roleName);
    }
    
    /// <summary>
    /// No ordering or paging is applied; every role matching the optional filter is loaded in one
    /// query.
    /// </summary>
    public async Task<IEnumerable<ZallelorRole>> GetRolesAsync(Expression<Func<ZallelorRole, bool>> predicate = null)
    {
        IQueryable<ZallelorRole> query = _roleManager.Roles;
        
        if (predicate != null)
        {
            query = query.Where(predicate);
        }
        
        return await query.ToListAsync();
    }
    
    public async Task<IdentityResult> CreateRoleAsync(ZallelorRole role)
    {
        return await _roleManager.CreateAsync(role);
    }
    
    public async Task<IdentityResult> UpdateRoleAsync(ZallelorRole role)
    {
        return await _roleManager.UpdateAsync(role);
    }
    
    /// <summary>
    /// Same pattern as user deletion: an unknown id returns RoleNotFound before RoleManager is
    /// called.
    /// </summary>
    public async Task<IdentityResult> DeleteRoleAsync(string roleId)
    {
        var role = await _roleManager.FindByIdAsync(roleId);
        if (role == null)
        {
            return IdentityResult.Failed(new IdentityError { Code = "RoleNotFound", Description = "Role not found." });
        }
        
        return await _roleManager.DeleteAsync(role);
    }

    /// <summary>
    /// Follows the role-to-permission join rows for the given role id and projects each to its
    /// permission. An unknown role id or a role with no links gives an empty list, not an error.
    /// </summary>
    public async Task<IEnumerable<ZallelorPermission>> GetRolePermissionsAsync(string roleId)
    {
        return await _context.Set<ZallelorRolePermission>()
            .Include(rp => rp.Permission)
            .Where(rp => rp.RoleId == roleId)
            .Select(rp => rp.Permission)
            .ToListAsync();
    }
    #endregion
    #region Permission Operations
    
    /// <summary>
    /// Single query by key; returns null when absent. The deletion and role and user assignment
    /// methods call this to check that a permission exists before acting on it.
    /// </summary>
    public async Task<ZallelorPermission> GetPermissionByIdAsync(int permissionId)
    {
        return await _context.Set<ZallelorPermission>()
            .FirstOrDefaultAsync(p => p.Id == permissionId);
    }
    
    /// <summary>
    /// The name comparison is translated into the database query; returns null if no permission has
    /// that name.
    /// </summary>
    public async Task<ZallelorPermission> GetPermissionByNameAsync(string permissionName)
    {
        return await _context.Set<ZallelorPermission>()
            .FirstOrDefaultAsync(p => p.Name.Equals(permissionName));
    }
    
    public async Task<IEnumerable<ZallelorPermission>> GetPermissionsAsync(Expression<Func<ZallelorPermission, bool>> predicate = null)
    {
        IQueryable<ZallelorPermission> query = _context.Set<ZallelorPermission>();
        
        if (predicate != null)
        {
            query = query.Where(predicate);
        }
        
        return await query.ToListAsync();
    }
    
    /// <summary>
    /// AddAsync only stages the new entity; SaveChangesAsync writes it. Any exception from either
    /// step comes back as PermissionCreationFailed carrying the exception message.
    /// </summary>
    public async Task<IdentityResult> CreatePermissionAsync(ZallelorPermission permission)
    {
        try
        {
            await _context.Set<ZallelorPermission>().AddAsync(permission);
            await _context.SaveChangesAsync();
            return IdentityResult.Success;
        }
        catch (Exception ex)
        {
            return IdentityResult.Failed(new IdentityError { Code = "PermissionCreationFailed", Description = ex.Message });
        }
    }
    
    /// <summary>
    /// Update marks the entity as modified even if it was loaded elsewhere or built by hand, so all
    /// its columns are written on save.
    /// </summary>
    public async Task<IdentityResult> UpdatePermissionAsync(ZallelorPermission permission)
    {
        try
        {
            _context.Set<ZallelorPermission>().Update(permission);
            await _context.SaveChangesAsync();
            return IdentityResult.Success;
        }
        catch (Exception ex)
        {
            return IdentityResult.Failed(new IdentityError { Code = "PermissionUpdateFailed", Description = ex.Message });
        }
    }
    
    /// <summary>
    /// The entity fetched by GetPermissionByIdAsync is tracked by the context, which lets Remove
    /// act on that instance before saving.
    /// </summary>
    public async Task<IdentityResult> DeletePermissionAsync(int permissionId)
    {
        try
        {
            var permission = await GetPermissionByIdAsync(permissionId);
            if (permission == null)
            {
                return IdentityResult.Failed(new IdentityError { Code = "PermissionNotFound", Description = "Permission not found." });
            }
            
            _context.Set<ZallelorPermission>().Remove(permission);
            await _context.SaveChangesAsync();
            return IdentityResult.Success;
        }
        catch (Exception ex)
        {
            return IdentityResult.Failed(new IdentityError { Code = "PermissionDeletionFailed", Description = ex.Message });
        }
    }
    
    /// <summary>
    /// Identity returns role names for the user; each name is resolved back to a role entity, and
    /// names that no longer resolve are skipped. An unknown user gives an empty array rather than
    /// null or a failure.
    /// </summary>
    public async Task<IEnumerable<ZallelorRole>> GetUserRolesAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
            return Array.Empty<ZallelorRole>();
        
        var roleNames = await _userManager.GetRolesAsync(user);
        var roles = new List<ZallelorRole>();
        
        foreach (var roleName in roleNames)
        {
            var role = await _roleManager.FindByNameAsync(roleName);
            if (role != null)
                roles.Add(role);
        }
        
        return roles;
    }
    
    /// <summary>
    /// Takes a role name, not an id, because UserManager links users to roles by name; the result
    /// of AddToRoleAsync is returned unchanged.
    /// </summary>
    public async Task<IdentityResult> AssignRoleToUserAsync(string userId, string roleName)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
        {
            return IdentityResult.Failed(new IdentityError { Code = "UserNotFound", Description = "User not found." });
        }
        
        return await _userManager.AddToRoleAsync(user, roleName);
    }
    
    /// <summary>
    /// Like assignment, removal is by role name and returns UserManager's own result once the user
    /// is found.
    /// </summary>
    public async Task<IdentityResult> RemoveRoleFromUserAsync(string userId, string roleName)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
        {
            return IdentityResult.Failed(new IdentityError { Code = "UserNotFound", Description = "User not found." });
        }
        
        return await _userManager.RemoveFromRoleAsync(user, roleName);
    }
    
    /// <summary>
    /// Checks that the role and the permission both exist before linking them. The existence check
    /// on the pair makes repeated calls harmless: a second call for the same role and permission
    /// returns Success without adding another row or saving.
    /// </summary>
    public async Task<IdentityResult> AssignPermissionToRoleAsync(string roleId, int permissionId)
    {
        try
        {
            var role = await _roleManager.FindByIdAsync(roleId);
            if (role == null)
            {
                return IdentityResult.Failed(new IdentityError { Code = "RoleNotFound", Description = "Role not found." });
            }
            
            var permission = await GetPermissionByIdAsync(permissionId);
            if (permission == null)
            {
                return IdentityResult.Failed(new IdentityError { Code = "PermissionNotFound", Description = "Permission not found." });
            }
            
            // Check if permission is already assigned to role
            if (!await _context.Set<ZallelorRolePermission>().AnyAsync(rp => rp.RoleId == roleId && rp.PermissionId == permissionId))
            {
                await _context.Set<ZallelorRolePermission>().AddAsync(new ZallelorRolePermission
                {
                    RoleId = roleId,
                    PermissionId = permissionId
                });
                
                await _context.SaveChangesAsync();
            }
            
            return IdentityResult.Success;
        }
        catch (Exception ex)
        {
            return IdentityResult.Failed(new IdentityError { Code = "PermissionAssignmentFailed", Description = ex.Message });
        }
    }
    
    /// <summary>
    /// Removal is idempotent: if no link exists, nothing is saved and Success is still returned, so
    /// callers cannot tell a removed link from one that never existed.
    /// </summary>
    public async Task<IdentityResult> RemovePermissionFromRoleAsync(string roleId, int permissionId)
    {
        try
        {
            var rolePermission = await _context.Set<ZallelorRolePermission>()
                .FirstOrDefaultAsync(rp => rp.RoleId == roleId && rp.PermissionId == permissionId);
            
            if (rolePermission != null)
            {
                _context.Set<ZallelorRolePermission>().Remove(rolePermission);
                await _context.SaveChangesAsync();
            }
            
            return IdentityResult.Success;
        }
        catch (Exception ex)
        {
            return IdentityResult.Failed(new IdentityError { Code = "PermissionRemovalFailed", Description = ex.Message });
        }
    }
    
    /// <summary>
    /// Builds the user's effective permissions as direct grants plus grants from every role the
    /// user holds, then removes repeats by Id. For example, direct {1, 2}, role A {2, 3} and role B
    /// {3} give {1, 2, 3}. Direct grants are queried before the user lookup, so they are returned
    /// even when the user id does not resolve.
    /// </summary>
    public async Task<IEnumerable<ZallelorPermission>> GetUserPermissionsAsync(string userId)
    {
        // Get direct user permissions
        var userPermissions = await _context.Set<ZallelorUserPermission>()
            .Include(up => up.Permission)
            .Where(up => up.UserId == userId)
            .Select(up => up.Permission)
            .ToListAsync();
        
        // Get permissions from user roles
        var user = await _userManager.FindByIdAsync(userId);
        // With no user found, only the direct grants gathered above are returned.
        if (user != null)
        {
            var roleNames = await _userManager.GetRolesAsync(user);
            
            foreach (var roleName in roleNames)
            {
                // Role names from Identity are resolved back to entities to get the id that the
                // join rows use; one query runs per role.
                var role = await _roleManager.FindByNameAsync(roleName);
                if (role != null)
                {
                    var rolePermissions = await _context.Set<ZallelorRolePermission>()
                        .Include(rp => rp.Permission)
                        .Where(rp => rp.RoleId == role.Id)
                        .Select(rp => rp.Permission)
                        .ToListAsync();
                    
                    // Permissions shared across roles or with direct grants are appended again
                    // here; duplicates are removed only at the end.
                    userPermissions.AddRange(rolePermissions);
                }
            }
        }
        
        // Return distinct permissions
        return userPermissions.DistinctBy(p => p.Id);
    }

    /// <summary>
    /// Mirrors AssignPermissionToRoleAsync for direct user grants: user and permission must exist,
    /// and an existing link makes the call a no-op that still reports Success.
    /// </summary>
    public async Task<IdentityResult> AssignPermissionToUserAsync(string userId, int permissionId)
    {
        try
        {
            var user = await _userManager.FindByIdAsync(userId);
            if (user == null)
            {
                return IdentityResult.Failed(new IdentityError { Code = "UserNotFound", Description = "User not found." });
            }
            
            var permission = await GetPermissionByIdAsync(permissionId);
            if (permission == null)
            {
                return IdentityResult.Failed(new IdentityError { Code = "PermissionNotFound", Description = "Permission not found." });
            }
            
            // Check if permission is already assigned to user
            var exists = await _context.Set<ZallelorUserPermission>().AnyAsync(up => up.UserId == userId && up.PermissionId == permissionId);
            if (!exists)
            {
                await _context.Set<ZallelorUserPermission>().AddAsync(new ZallelorUserPermission
                {
                    UserId = userId,
                    PermissionId = permissionId
                });
                
                await _context.SaveChangesAsync();
            }
            
            return IdentityResult.Success;
        }
        catch (Exception ex)
        {
            return IdentityResult.Failed(new IdentityError { Code = "PermissionAssignmentFailed", Description = ex.Message });
        }
    }
    
    /// <summary>
    /// Idempotent like the other removals: a missing link still returns Success without saving.
    /// </summary>
    public async Task<IdentityResult> RemovePermissionFromUserAsync(string userId, int permissionId)
    {
        try
        {
            var userPermission = await _context.Set<ZallelorUserPermission>()
                .FirstOrDefaultAsync(up => up.UserId == userId && up.PermissionId == permissionId);
            
            if (userPermission != null)
            {
                _context.Set<ZallelorUserPermission>().Remove(userPermission);
                await _context.SaveChangesAsync();
            }
            
            return IdentityResult.Success;
        }
        catch (Exception ex)
        {
            return IdentityResult.Failed(new IdentityError { Code = "PermissionRemovalFailed", Description = ex.Message });
        }
    }
    #endregion
    
    #region API Key Operations
    
    /// <summary>
    /// Single query by key; null when no key has that id. DeleteApiKeyAsync relies on this to
    /// report ApiKeyNotFound.
    /// </summary>
    public async Task<ZallelorApiKey> GetApiKeyByIdAsync(int apiKeyId)
    {
        return await _context.Set<ZallelorApiKey>()
            .FirstOrDefaultAsync(k => k.Id == apiKeyId);
    }
    
    /// <summary>
    /// The user filter is applied first and the optional predicate narrows it further; both become
    /// one database query, so the predicate can never widen results past that user's keys.
    /// </summary>
    public async Task<IEnumerable<ZallelorApiKey>> GetUserApiKeysAsync(string userId, Expression<Func<ZallelorApiKey, bool>> predicate = null)
    {
        IQueryable<ZallelorApiKey> query = _context.Set<ZallelorApiKey>()
            .Where(k => k.UserId == userId);
        
        if (predicate != null)
        {
            query = query.Where(predicate);
        }
        
        return await query.ToListAsync();
    }
    
    /// <summary>
    /// Without a predicate this loads every API key in the table.
    /// </summary>
    public async Task<IEnumerable<ZallelorApiKey>> GetAllApiKeysAsync(Expression<Func<ZallelorApiKey, bool>> predicate = null)
    {
        IQueryable<ZallelorApiKey> query = _context.Set<ZallelorApiKey>();
        
        if (predicate != null)
        {
            query = query.Where(predicate);
        }
        
        return await query.ToListAsync();
    }
    
    /// <summary>
    /// Same composition as GetUserApiKeysAsync, with the key type as the fixed filter.
    /// </summary>
    public async Task<IEnumerable<ZallelorApiKey>> GetApiKeysByTypeAsync(ApiKeyType keyType, Expression<Func<ZallelorApiKey, bool>> predicate = null)
    {
        IQueryable<ZallelorApiKey> query = _context.Set<ZallelorApiKey>()
            .Where(k => k.KeyType == keyType);
        
        if (predicate != null)
        {
            query = query.Where(predicate);
        }
        
        return await query.ToListAsync();
    }

    /// <summary>
    /// Staged and saved in one call; any failure, including during save, comes back as
    /// ApiKeyCreationFailed with the exception message.
    /// </summary>
    public async Task<IdentityResult> CreateApiKeyAsync(ZallelorApiKey apiKey)
    {
        try
        {
            await _context.Set<ZallelorApiKey>().AddAsync(apiKey);
            await _context.SaveChangesAsync();
            return IdentityResult.Success;
        }
        catch (Exception ex)
        {
            return IdentityResult.Failed(new IdentityError { Code = "ApiKeyCreationFailed", Description = ex.Message });
        }
    }
    
    /// <summary>
    /// Marks the whole key entity as modified, so every column is written on save.
    /// </summary>
    public async Task<IdentityResult> UpdateApiKeyAsync(ZallelorApiKey apiKey)
    {
        try
        {
            _context.Set<ZallelorApiKey>().Update(apiKey);
            await _context.SaveChangesAsync();
            return IdentityResult.Success;
        }
        catch (Exception ex)
        {
            return IdentityResult.Failed(new IdentityError { Code = "ApiKeyUpdateFailed", Description = ex.Message });
        }
    }
    
    /// <summary>
    /// Looks the key up first so an unknown id gives ApiKeyNotFound, then removes the tracked
    /// instance and saves.
    /// </summary>
    public async Task<IdentityResult> DeleteApiKeyAsync(int apiKeyId)
    {
        try
        {
            var apiKey = await GetApiKeyByIdAsync(apiKeyId);
            if (apiKey == null)
            {
                return IdentityResult.Failed(new IdentityError { Code = "ApiKeyNotFound", Description = "API key not found." });
            }
            
            _context.Set<ZallelorApiKey>().Remove(apiKey);
            await _context.SaveChangesAsync();
            return IdentityResult.Success;
        }
        catch (Exception ex)
        {
            return IdentityResult.Failed(new IdentityError { Code = "ApiKeyDeletionFailed", Description = ex.Message });
        }
    }
    
    /// <summary>
    /// FindAsync looks up the key by primary key, checking entities the context already tracks
    /// before querying. The role must exist by id; the pair check then makes a repeated assignment
    /// return Success without a new row.
    /// </summary>
    public async Task<IdentityResult> AssignRoleToApiKeyAsync(int apiKeyId, string roleId)
    {
        try
        {
            var apiKey = await _context.Set<ZallelorApiKey>().FindAsync(apiKeyId);
            if (apiKey == null)
            {
                return IdentityResult.Failed(new IdentityError { Code = "ApiKeyNotFound", Description = "API key not found." });
            }
            
            var role = await _roleManager.FindByIdAsync(roleId);
            if (role == null)
            {
                return IdentityResult.Failed(new IdentityError { Code = "RoleNotFound", Description = "Role not found." });
            }
            
            // Check if role is already assigned to API key
            var exists = await _context.Set<ZallelorApiKeyRole>().AnyAsync(ar => ar.ApiKeyId == apiKeyId && ar.RoleId == roleId);
            if (!exists)
            {
                await _context.Set<ZallelorApiKeyRole>().AddAsync(new ZallelorApiKeyRole
                {
                    ApiKeyId = apiKeyId,
                    RoleId = roleId
                });
                
                await _context.SaveChangesAsync();
            }
            
            return IdentityResult.Success;
        }
        catch (Exception ex)
        {
            return IdentityResult.Failed(new IdentityError { Code = "RoleAssignmentFailed", Description = ex.Message });
        }
    }
    
    /// <summary>
    /// Idempotent: absent links are ignored and Success is returned.
    /// </summary>
    public async Task<IdentityResult> RemoveRoleFromApiKeyAsync(int apiKeyId, string roleId)
    {
        try
        {
            var apiKeyRole = await _context.Set<ZallelorApiKeyRole>()
                .FirstOrDefaultAsync(ar => ar.ApiKeyId == apiKeyId && ar.RoleId == roleId);
            
            if (apiKeyRole != null)
            {
                _context.Set<ZallelorApiKeyRole>().Remove(apiKeyRole);
                await _context.SaveChangesAsync();
            }
            
            return IdentityResult.Success;
        }
        catch (Exception ex)
        {
            return IdentityResult.Failed(new IdentityError { Code = "RoleRemovalFailed", Description = ex.Message });
        }
    }
    
    /// <summary>
    /// Follows the key-to-role join rows and returns the linked roles; an unknown key id or a key
    /// with no roles gives an empty list.
    /// </summary>
    public async Task<IEnumerable<ZallelorRole>> GetApiKeyRolesAsync(int apiKeyId)
    {
        return await _context.Set<ZallelorApiKeyRole>()
            .Include(ar => ar.Role)
            .Where(ar => ar.ApiKeyId == apiKeyId)
            .Select(ar => ar.Role)
            .ToListAsync();
    }
    
    /// <summary>
    /// Both the key and the permission are located with FindAsync by primary key; either missing
    /// yields its NotFound failure before any link is checked or added. A repeated assignment
    /// returns Success without a new row.
    /// </summary>
    public async Task<IdentityResult> AssignPermissionToApiKeyAsync(int apiKeyId, int permissionId)
    {
        try
        {
            var apiKey = await _context.Set<ZallelorApiKey>().FindAsync(apiKeyId);
            if (apiKey == null)
            {
                return IdentityResult.Failed(new IdentityError { Code = "ApiKeyNotFound", Description = "API key not found." });
            }
            
            var permission = await _context.Set<ZallelorPermission>().FindAsync(permissionId);
            if (permission == null)
            {
                return IdentityResult.Failed(new IdentityError { Code = "PermissionNotFound", Description = "Permission not found." });
            }
            
            // Check if permission is already assigned to API key
            var exists = await _context.Set<ZallelorApiKeyPermission>().AnyAsync(ap => ap.ApiKeyId == apiKeyId && ap.PermissionId == permissionId);
            if (!exists)
            {
                await _context.Set<ZallelorApiKeyPermission>().AddAsync(new ZallelorApiKeyPermission
                {
                    ApiKeyId = apiKeyId,
                    PermissionId = permissionId
                });
                
                await _context.SaveChangesAsync();
            }
            
            return IdentityResult.Success;
        }
        catch (Exception ex)
        {
            return IdentityResult.Failed(new IdentityError { Code = "PermissionAssignmentFailed", Description = ex.Message });
        }
    }
    
    /// <summary>
    /// Same no-op-on-missing behaviour as the other removal methods.
    /// </summary>
    public async Task<IdentityResult> RemovePermissionFromApiKeyAsync(int apiKeyId, int permissionId)
    {
        try
        {
            var apiKeyPermission = await _context.Set<ZallelorApiKeyPermission>()
                .FirstOrDefaultAsync(ap => ap.ApiKeyId == apiKeyId && ap.PermissionId == permissionId);
            
            if (apiKeyPermission != null)
            {
                _context.Set<ZallelorApiKeyPermission>().Remove(apiKeyPermission);
                await _context.SaveChangesAsync();
            }
            
            return IdentityResult.Success;
        }
        catch (Exception ex)
        {
            return IdentityResult.Failed(new IdentityError { Code = "PermissionRemovalFailed", Description = ex.Message });
        }
    }
    
    /// <summary>
    /// Returns only permissions granted directly to the key through its join rows; permissions
    /// reachable through the key's roles are not added here.
    /// </summary>
    public async Task<IEnumerable<ZallelorPermission>> GetApiKeyPermissionsAsync(int apiKeyId)
    {
        return await _context.Set<ZallelorApiKeyPermission>()
            .Include(ap => ap.Permission)
            .Where(ap => ap.ApiKeyId == apiKeyId)
            .Select(ap => ap.Permission)
            .ToListAsync();
    }
    #endregion
}

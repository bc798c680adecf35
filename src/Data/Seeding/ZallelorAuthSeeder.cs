/*
 * Seeds the authentication store from an options object. It creates roles, permissions,
 * role-permission links, users, user roles, direct user permissions and API keys, in that order,
 * so each step can look up rows written by the steps before it. SeedAsync opens one
 * dependency-injection scope and every step resolves its managers and context from that scope.
 * Missing items are created. Existing roles, users and keys change only when RecreateDefaults is
 * set, while role-permission and direct user-permission links are replaced on every run. Failures
 * are logged, and they are rethrown only when ThrowOnError is set, so otherwise seeding continues
 * with the next item.
 */
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Data.Context;
using Zallelor.Auth.Data.Seeding.Configuration;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zallelor.Auth.Core.Features.Users;

namespace Zallelor.Auth.Data.Seeding;

/// <summary>
/// Zallelor.Auth data seeder - seeds default roles, permissions, and users
/// </summary>
public class ZallelorAuthSeeder
{
    /// <summary>
    /// Root provider. A new scope is created from it on each SeedAsync call, so scoped services
    /// such as the database context live only for one seeding run.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// May be null, which is why every logging call in the class uses the null-conditional
    /// operator.
    /// </summary>
    private readonly ILogger<ZallelorAuthSeeder> _logger;
    /// <summary>
    /// Supplies the role, permission, user and API key lists, and the UseTransaction,
    /// RecreateDefaults and ThrowOnError flags that every step reads.
    /// </summary>
    private readonly ZallelorAuthSeederOptions _options;

    /// <summary>
    /// Chains to the main constructor with the options from CreateDefaultOptions, so callers
    /// without their own configuration get the built-in defaults.
    /// </summary>
    public ZallelorAuthSeeder(IServiceProvider serviceProvider, ILogger<ZallelorAuthSeeder> logger = null) : this(serviceProvider,
        ZallelorAuthSeederOptions.CreateDefaultOptions(), logger)
    {

    }

    /// <summary>
    /// Arguments are stored without checks. A null provider or null options only surfaces as an
    /// exception inside SeedAsync.
    /// </summary>
    public ZallelorAuthSeeder(IServiceProvider serviceProvider, ZallelorAuthSeederOptions options, ILogger<ZallelorAuthSeeder> logger = null)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        this._options = options;
    }

    /// <summary>
    /// Seed all default data
    /// </summary>
    public async Task SeedAsync()
    {
        // Wraps the whole run, so an exception from any step, including one a step rethrows under
        // ThrowOnError, ends up in the single catch below.
        try
        {
            _logger?.LogInformation("Starting Zallelor.Auth data seeding...");

            // The scope is disposed when SeedAsync returns, which also disposes the scoped context
            // and managers resolved from it.
            using var scope = _serviceProvider.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<ZallelorAuthDbContext>();
            
            // Only the context resolved here takes part in the transaction. Each step resolves its
            // own services from the same scope.
            if (_options.UseTransaction)
            {
                // Use transaction for data integrity
                // A retrying execution strategy runs the transaction as one retriable unit;
                // each attempt starts from a clean change tracker.
                await dbContext.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
                {
                    // A retry reuses the same context. Clearing the tracker drops entities added
                    // or modified by a failed attempt, so they are not saved a second time
                    // alongside the fresh attempt's changes.
                    dbContext.ChangeTracker.Clear();
                    // The transaction is disposed at the end of each attempt, whether it committed
                    // or rolled back.
                    await using var transaction = await dbContext.Database.BeginTransactionAsync();
                    try
                    {
                        // Every step saves its own changes. The commit on the next line makes them
                        // permanent only if no step threw.
                        await SeedDataAsync(scope.ServiceProvider);
                        await transaction.CommitAsync();
                    }
                    catch
                    {
                        // Rolling back and then rethrowing lets the execution strategy see the
                        // failure and decide on a retry. When it gives up, the outer catch logs
                        // the exception.
                        await transaction.RollbackAsync();
                        throw;
                    }
                });
            }
            else
            {
                // Seed without transaction
                await SeedDataAsync(scope.ServiceProvider);
            }

            // Only reached when no exception escaped. Failures swallowed inside steps because
            // ThrowOnError is off still end here with a success message.
            _logger?.LogInformation("Zallelor.Auth data seeding completed successfully");
        }
        catch (Exception ex)
        {
            // With ThrowOnError off, the exception is only logged and the returned task completes
            // normally, so callers cannot tell from the task alone that seeding failed.
            _logger?.LogError(ex, "An error occurred while seeding Zallelor.Auth data");
            if (_options.ThrowOnError)
            {
                throw;
            }
        }
    }

    /// <summary>
    /// The order is required. Role-permission links need both roles and permissions. User roles and
    /// user permissions need users. API keys can reference users, roles and permissions, so they
    /// come last.
    /// </summary>
    private async Task SeedDataAsync(IServiceProvider serviceProvider)
    {
        await SeedRolesAsync(serviceProvider);
        await SeedPermissionsAsync(serviceProvider);
        await SeedRolePermissionsAsync(serviceProvider);
        await SeedUsersAsync(serviceProvider);
        await SeedUserRolesAsync(serviceProvider);
        await SeedUserPermissionsAsync(serviceProvider);
        await SeedApiKeysAsync(serviceProvider);
    }

    /// <summary>
    /// Roles are matched by name through the role manager. Each one is either created, or updated
    /// when RecreateDefaults is set; otherwise it is left alone.
    /// </summary>
    private async Task SeedRolesAsync(IServiceProvider serviceProvider)
    {
        var roleManager = serviceProvider.GetRequiredService<RoleManager<ZallelorRole>>();
        
        // Create or update roles
        foreach (var roleCfg in _options.Roles)
        {
            // A null result means no role with this name exists yet, so the create branch runs.
            var existingRole = await roleManager.FindByNameAsync(roleCfg.Name);
            if (existingRole == null)
            {
                _logger?.LogInformation("Creating role: {RoleName}", roleCfg.Name);
                // NormalizedName comes from the culture-sensitive ToUpper, and a null Description
                // becomes an empty string. For example, a config role "admin" is stored with
                // normalized name "ADMIN".
                var role = new ZallelorRole
                {
                    Name = roleCfg.Name,
                    NormalizedName = roleCfg.Name.ToUpper(),
                    Description = roleCfg.Description ?? string.Empty,
                    IsSystem = roleCfg.IsSystem,
                    IsDefault = roleCfg.IsDefault,
                    CreatedAt = DateTimeOffset.UtcNow
                };

                var result = await roleManager.CreateAsync(role);
                // A failed create is logged. Without ThrowOnError the loop moves on to the next
                // configured role, and later steps then skip this role as not found.
                if (!result.Succeeded)
                {
                    var errors = string.Join(", ", result.Errors.Select(e => e.Description));
                    _logger?.LogError("Failed to create role {RoleName}. Errors: {Errors}", role.Name, errors);
                    if (_options.ThrowOnError)
                    {
                        throw new Exception($"Failed to create role {role.Name}. Errors: {errors}");
                    }
                }
            }
            else if (_options.RecreateDefaults)
            {
                // Update existing role if recreateDefaults is true
                _logger?.LogInformation("Updating existing role: {RoleName}", roleCfg.Name);
                // A null Description keeps the stored text, while IsSystem and IsDefault are
                // always overwritten from configuration.
                existingRole.Description = roleCfg.Description ?? existingRole.Description;
                existingRole.IsSystem = roleCfg.IsSystem;
                existingRole.IsDefault = roleCfg.IsDefault;
                
                // The update result is checked in the same way as the create result: logged, and
                // thrown only under ThrowOnError.
                var result = await roleManager.UpdateAsync(existingRole);
                if (!result.Succeeded)
                {
                    var errors = string.Join(", ", result.Errors.Select(e => e.Description));
                    _logger?.LogError("Failed to update role {RoleName}. Errors: {Errors}", existingRole.Name, errors);
                    if (_options.ThrowOnError)
                    {
                        throw new Exception($"Failed to update role {existingRole.Name}. Errors: {errors}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Permissions are matched by Name with one query per configured entry. Additions and updates
    /// are only tracked until the single save at the end of the method.
    /// </summary>
    private async Task SeedPermissionsAsync(IServiceProvider serviceProvider)
    {
        var dbContext = serviceProvider.GetRequiredService<ZallelorAuthDbContext>();
        
        // Create or update permissions
        foreach (var permissionCfg in _options.Permissions)
        {
            // Queries the database directly, so it only finds permissions that were already saved
            // before this method started.
            var existingPermission = await dbContext.Permissions
                .FirstOrDefaultAsync(p => p.Name == permissionCfg.Name);

            if (existingPermission == null)
            {
                _logger?.LogInformation("Creating permission: {PermissionName}", permissionCfg.Name);
                // Description defaults to an empty string and Category to "Other" when the
                // configuration leaves them null.
                var permission = new ZallelorPermission
                {
                    Name = permissionCfg.Name,
                    Description = permissionCfg.Description ?? string.Empty,
                    Category = permissionCfg.Category ?? "Other"
                };
                // Add only tracks the new row, and nothing is written until SaveChangesAsync at
                // the end of the method. A failure there therefore loses every permission from
                // this pass.
                dbContext.Permissions.Add(permission);
            }
            else if (_options.RecreateDefaults)
            {
                // Update existing permission if recreateDefaults is true
                _logger?.LogInformation("Updating existing permission: {PermissionName}", permissionCfg.Name);
                // Null configuration values keep the stored Description and Category instead of
                // clearing them.
                existingPermission.Description = permissionCfg.Description ?? existingPermission.Description;
                existingPermission.Category = permissionCfg.Category ?? existingPermission.Category;
                // Update marks the whole entity as modified, so every column is written back, not
                // only the two that changed.
                dbContext.Permissions.Update(existingPermission);
            }
        }

        // One save covers all created and updated permissions, so role-permission linking in the
        // next step can find them by name.
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Merges two sources into a map from role name to permission names: each role's own
    /// Permissions list, and each permission's Roles list. Each mapped role's links are then
    /// replaced by exactly that set.
    /// </summary>
    private async Task SeedRolePermissionsAsync(IServiceProvider serviceProvider)
    {
        var dbContext = serviceProvider.GetRequiredService<ZallelorAuthDbContext>();
        var roleManager = serviceProvider.GetRequiredService<RoleManager<ZallelorRole>>();
        
        // Build role-permission mapping from both sources
        var rolePermissionMap = new Dictionary<string, List<string>>();
        
        // Add permissions from roles configuration
        foreach (var roleCfg in _options.Roles)
        {
            // Roles whose own list is empty add nothing here, but they can still gain entries from
            // the permission configuration below.
            if (roleCfg.Permissions.Count > 0)
            {
                if (!rolePermissionMap.ContainsKey(roleCfg.Name))
                {
                    rolePermissionMap[roleCfg.Name] = new List<string>();
                }
                // Names from the role configuration are appended as they are, without a duplicate
                // check.
                rolePermissionMap[roleCfg.Name].AddRange(roleCfg.Permissions);
            }
        }
        
        // Add permissions from permissions configuration (role assignments)
        foreach (var permissionCfg in _options.Permissions)
        {
            // Names from the permission side are added only if absent. For example, role "Admin"
            // listing "users.read" plus permission "users.write" listing roles "Admin" and
            // "Editor" gives Admin → users.read, users.write and Editor → users.write.
            foreach (var roleName in permissionCfg.Roles)
            {
                // A role named only in a permission's Roles list still gets an entry, even if it
                // is not among the configured roles. It is then skipped if no such role exists.
                if (!rolePermissionMap.ContainsKey(roleName))
                {
                    rolePermissionMap[roleName] = new List<string>();
                }
                if (!rolePermissionMap[roleName].Contains(permissionCfg.Name))
                {
                    rolePermissionMap[roleName].Add(permissionCfg.Name);
                }
            }
        }
        
        // Assign permissions to roles
        foreach (var roleEntry in rolePermissionMap)
        {
            var roleName = roleEntry.Key;
            var permissionNames = roleEntry.Value;
            
            // Roles that failed to be created or were never configured are logged and skipped,
            // leaving their existing links untouched.
            var role = await roleManager.FindByNameAsync(roleName);
            if (role == null)
            {
                _logger?.LogWarning("Role {RoleName} not found - skipping permission assignment", roleName);
                continue;
            }
            
            // Get permissions for this role
            var permissions = await dbContext.Permissions
                .Where(p => permissionNames.Contains(p.Name))
                .ToListAsync();

            // The Contains call above becomes a single IN query. When fewer rows come back than
            // names were requested, Except lists the names that have no permission row, and those
            // are only warned about.
            if (permissions.Count < permissionNames.Count)
            {
                var missingPermissions = permissionNames.Except(permissions.Select(p => p.Name)).ToList();
                _logger?.LogWarning("Some permissions for role {RoleName} were not found: {MissingPermissions}", 
                    roleName, string.Join(", ", missingPermissions));
            }

            // Remove existing role permissions for this role
            var existingRolePermissions = await dbContext.RolePermissions
                .Where(rp => rp.RoleId == role.Id)
                .ToListAsync();

            // All existing links for the role are removed whether or not RecreateDefaults is set.
            // The role ends with exactly the resolved permissions, and links added by other means
            // are lost.
            if (existingRolePermissions.Any())
            {
                dbContext.RolePermissions.RemoveRange(existingRolePermissions);
            }

            // Add new permission assignments
            var rolePermissions = permissions.Select(p => new ZallelorRolePermission
            {
                RoleId = role.Id,
                PermissionId = p.Id,
                CreatedAt = DateTimeOffset.UtcNow
            });

            // The Select above is lazy and runs here, creating one link per permission row that
            // was found. Unknown names produce no link.
            await dbContext.RolePermissions.AddRangeAsync(rolePermissions);
            // One save per role commits the removals and the additions together.
            await dbContext.SaveChangesAsync();

            // The count logged is the number of permission rows found, not the number of names
            // configured.
            _logger?.LogInformation("Assigned {PermissionCount} permissions to role {RoleName}", 
                permissions.Count, roleName);
        }
    }

    /// <summary>
    /// Users are matched by username. A missing user is created with the configured password, and
    /// an existing one is updated only when RecreateDefaults is set.
    /// </summary>
    private async Task SeedUsersAsync(IServiceProvider serviceProvider)
    {
        var userManager = serviceProvider.GetRequiredService<UserManager<ZallelorUser>>();
        
        // Create or update users
        foreach (var userCfg in _options.Users)
        {
            var existingUser = await userManager.FindByNameAsync(userCfg.Username);
            if (existingUser == null)
            {
                _logger?.LogInformation("Creating user: {Username}", userCfg.Username);
                var user = new ZallelorUser
                {
                    UserName = userCfg.Username,
                    Email = userCfg.Email,
                    EmailConfirmed = userCfg.EmailConfirmed,
                    FirstName = userCfg.FirstName ?? string.Empty,
                    LastName = userCfg.LastName ?? string.Empty,
                    CreatedAt = DateTimeOffset.UtcNow,
                    IsActive = userCfg.IsActive
                };

                // CreateAsync runs the user manager's validators, including password rules. A
                // rejected password or a duplicate name returns a failed result rather than
                // throwing.
                var result = await userManager.CreateAsync(user, userCfg.Password);
                if (!result.Succeeded)
                {
                    var errors = string.Join(", ", result.Errors.Select(e => e.Description));
                    _logger?.LogError("Failed to create user {Username}. Errors: {Errors}", user.UserName, errors);
                    if (_options.ThrowOnError)
                    {
                        throw new Exception($"Failed to create user {user.UserName}. Errors: {errors}");
                    }
                }
            }
            else if (_options.RecreateDefaults)
            {
                // Update existing user if recreateDefaults is true
                _logger?.LogInformation("Updating existing user: {Username}", userCfg.Username);
                // Email, EmailConfirmed and IsActive are always overwritten. FirstName and
                // LastName keep their stored values when the configuration leaves them null.
                existingUser.Email = userCfg.Email;
                existingUser.EmailConfirmed = userCfg.EmailConfirmed;
                existingUser.FirstName = userCfg.FirstName ?? existingUser.FirstName;
                existingUser.LastName = userCfg.LastName ?? existingUser.LastName;
                existingUser.IsActive = userCfg.IsActive;
                
                // Without ThrowOnError, a failed update is only logged, and the password reset
                // below is still attempted.
                var result = await userManager.UpdateAsync(existingUser);
                if (!result.Succeeded)
                {
                    var errors = string.Join(", ", result.Errors.Select(e => e.Description));
                    _logger?.LogError("Failed to update user {Username}. Errors: {Errors}", existingUser.UserName, errors);
                    if (_options.ThrowOnError)
                    {
                        throw new Exception($"Failed to update user {existingUser.UserName}. Errors: {errors}");
                    }
                }
                
                // Update password if provided
                if (!string.IsNullOrEmpty(userCfg.Password))
                {
                    // The password is replaced through a reset token instead of being set
                    // directly, so the new password passes through the same validators as on
                    // create. An empty or null configured password leaves the stored one
                    // unchanged.
                    var resetToken = await userManager.GeneratePasswordResetTokenAsync(existingUser);
                    result = await userManager.ResetPasswordAsync(existingUser, resetToken, userCfg.Password);
                    if (!result.Succeeded)
                    {
                        var errors = string.Join(", ", result.Errors.Select(e => e.Description));
                        _logger?.LogError("Failed to update password for user {Username}. Errors: {Errors}", existingUser.UserName, errors);
                        if (_options.ThrowOnError)
                        {
                            throw new Exception($"Failed to update password for user {existingUser.UserName}. Errors: {errors}");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds configured roles to users. Under RecreateDefaults it first strips every existing role,
    /// so the user ends with exactly the configured roles that exist.
    /// </summary>
    private async Task SeedUserRolesAsync(IServiceProvider serviceProvider)
    {
        var userManager = serviceProvider.GetRequiredService<UserManager<ZallelorUser>>();
        var roleManager = serviceProvider.GetRequiredService<RoleManager<ZallelorRole>>();
        
        foreach (var userCfg in _options.Users)
        {
            // Users with no configured roles are skipped entirely, so their current roles stay
            // even when RecreateDefaults is set.
            if (userCfg.Roles.Count == 0)
                continue;
                
            // A user whose creation failed earlier is not found here and is skipped with a
            // warning.
            var user = await userManager.FindByNameAsync(userCfg.Username);
            if (user == null)
            {
                _logger?.LogWarning("User {Username} not found - skipping role assignment", userCfg.Username);
                continue;
            }
            
            // Remove existing roles if recreateDefaults is true
            if (_options.RecreateDefaults)
            {
                // Only runs under RecreateDefaults. Without it, roles are only ever added and
                // stale roles stay assigned.
                var existingRoles = await userManager.GetRolesAsync(user);
                if (existingRoles.Any())
                {
                    var result = await userManager.RemoveFromRolesAsync(user, existingRoles);
                    if (!result.Succeeded)
                    {
                        var errors = string.Join(", ", result.Errors.Select(e => e.Description));
                        _logger?.LogError("Failed to remove existing roles from user {Username}. Errors: {Errors}", user.UserName, errors);
                        if (_options.ThrowOnError)
                        {
                            throw new Exception($"Failed to remove existing roles from user {user.UserName}. Errors: {errors}");
                        }
                    }
                }
            }
            
            // Assign roles to user
            foreach (var roleName in userCfg.Roles)
            {
                // Configured role names with no matching role are warned about and skipped, and
                // the user's other roles are still processed.
                if (!await roleManager.RoleExistsAsync(roleName))
                {
                    _logger?.LogWarning("Role {RoleName} not found - skipping assignment to user {Username}", roleName, user.UserName);
                    continue;
                }
                
                // The membership check avoids calling AddToRoleAsync for a role the user already
                // has. Without RecreateDefaults that is the usual case on a second run.
                if (!await userManager.IsInRoleAsync(user, roleName))
                {
                    var result = await userManager.AddToRoleAsync(user, roleName);
                    if (!result.Succeeded)
                    {
                        var errors = string.Join(", ", result.Errors.Select(e => e.Description));
                        _logger?.LogError("Failed to add role {RoleName} to user {Username}. Errors: {Errors}", roleName, user.UserName, errors);
                        if (_options.ThrowOnError)
                        {
                            throw new Exception($"Failed to add role {roleName} to user {user.UserName}. Errors: {errors}");
                        }
                    }
                    else
                    {
                        _logger?.LogInformation("Added role {RoleName} to user {Username}", roleName, user.UserName);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Replaces each configured user's direct permissions with the configured set, regardless of
    /// RecreateDefaults.
    /// </summary>
    private async Task SeedUserPermissionsAsync(IServiceProvider serviceProvider)
    {
        var dbContext = serviceProvider.GetRequiredService<ZallelorAuthDbContext>();
        var userManager = serviceProvider.GetRequiredService<UserManager<ZallelorUser>>();
        
        foreach (var userCfg in _options.Users)
        {
            // Users with no configured permissions are skipped, so any direct permissions they
            // already have stay.
            if (userCfg.Permissions.Count == 0)
                continue;
                
            var user = await userManager.FindByNameAsync(userCfg.Username);
            if (user == null)
            {
                _logger?.LogWarning("User {Username} not found - skipping direct permission assignment", userCfg.Username);
                continue;
            }
            
            // Get permissions for this user
            var permissions = await dbContext.Permissions
                .Where(p => userCfg.Permissions.Contains(p.Name))
                .ToListAsync();

            // Names with no permission row are logged as missing, and only the rows that were
            // found get linked.
            if (permissions.Count < userCfg.Permissions.Count)
            {
                var missingPermissions = userCfg.Permissions.Except(permissions.Select(p => p.Name)).ToList();
                _logger?.LogWarning("Some permissions for user {Username} were not found: {MissingPermissions}", 
                    user.UserName, string.Join(", ", missingPermissions));
            }

            // Remove existing direct permissions
            var existingUserPermissions = await dbContext.UserPermissions
                .Where(up => up.UserId == user.Id)
                .ToListAsync();

            // Existing direct permissions are deleted and saved before the new ones are added.
            // Unlike the role-permission step, this happens in two saves per user.
            if (existingUserPermissions.Any())
            {
                dbContext.UserPermissions.RemoveRange(existingUserPermissions);
                await dbContext.SaveChangesAsync();
            }

            // Add new direct permission assignments
            var userPermissions = permissions.Select(p => new ZallelorUserPermission
            {
                UserId = user.Id,
                PermissionId = p.Id,
                CreatedAt = DateTimeOffset.UtcNow
            });

            // Adds one link per permission row found. The following save writes them, so a user
            // with no matching rows ends up with no direct permissions at all.
            await dbContext.UserPermissions.AddRangeAsync(userPermissions);
            await dbContext.SaveChangesAsync();

            _logger?.LogInformation("Assigned {PermissionCount} direct permissions to user {Username}", 
                permissions.Count, user.UserName);
        }
    }

    /// <summary>
    /// Works in three passes. Standalone and system keys come from the API key configuration,
    /// user-associated keys also come from it but are tied to an existing user, and plain key names
    /// come from each user's ApiKeys list.
    /// </summary>
    private async Task SeedApiKeysAsync(IServiceProvider serviceProvider)
    {
        var dbContext = serviceProvider.GetRequiredService<ZallelorAuthDbContext>();
        var userManager = serviceProvider.GetRequiredService<UserManager<ZallelorUser>>();
        var userService = serviceProvider.GetRequiredService<IUserService>();
        var roleManager = serviceProvider.GetRequiredService<RoleManager<ZallelorRole>>();
        
        // First pass: Create standalone API keys (System and Standalone types)
        foreach (var apiKeyCfg in _options.ApiKeys.Where(ak => ak.KeyType == ApiKeyType.Standalone || ak.KeyType == ApiKeyType.System))
        {
            // Standalone and system keys are identified by Name together with KeyType, so the same
            // name may exist once per type.
            var existingApiKey = await dbContext.ApiKeys
                .FirstOrDefaultAsync(ak => ak.Name == apiKeyCfg.Name && ak.KeyType == apiKeyCfg.KeyType);

            if (existingApiKey == null)
            {
                _logger?.LogInformation("Creating standalone API key: {ApiKeyName} of type {KeyType}", apiKeyCfg.Name, apiKeyCfg.KeyType);
                
                try
                {
                    var apiKey = new ZallelorApiKey
                    {
                        Name = apiKeyCfg.Name,
                        Description = apiKeyCfg.Description,
                        KeyType = apiKeyCfg.KeyType,
                        ExpiresAt = apiKeyCfg.ExpiresAt,
                        IsActive = apiKeyCfg.IsActive,
                        CreatedAt = DateTimeOffset.UtcNow
                    };
                    // Only a hash is stored. Without a configured Value, the hash is of a random
                    // GUID that is never logged or returned, so this code never exposes that key's
                    // plain value.
                    apiKey.KeyHash = userService.HashApiKey(apiKeyCfg.Value ?? Guid.NewGuid().ToString());

                    await dbContext.ApiKeys.AddAsync(apiKey);
                    // Saving here gives the key a persisted row before role and permission links
                    // that reference its Id are added.
                    await dbContext.SaveChangesAsync();
                    
                    // Assign roles if specified
                    if (apiKeyCfg.Roles?.Count > 0)
                    {
                        // Roles that are not found are skipped with a warning. The log after the
                        // save still reports the configured role count.
                        foreach (var roleName in apiKeyCfg.Roles)
                        {
                            var role = await roleManager.FindByNameAsync(roleName);
                            if (role == null)
                            {
                                _logger?.LogWarning("Role {RoleName} not found - skipping assignment to API key {ApiKeyName}", roleName, apiKey.Name);
                                continue;
                            }
                            
                            var apiKeyRole = new ZallelorApiKeyRole
                            {
                                ApiKeyId = apiKey.Id,
                                RoleId = role.Id,
                                CreatedAt = DateTimeOffset.UtcNow
                            };
                            
                            await dbContext.ApiKeyRoles.AddAsync(apiKeyRole);
                        }
                        
                        await dbContext.SaveChangesAsync();
                        _logger?.LogInformation("Assigned {RoleCount} roles to API key {ApiKeyName}", apiKeyCfg.Roles.Count, apiKey.Name);
                    }
                    
                    // Assign permissions if specified
                    if (apiKeyCfg.Permissions?.Count > 0)
                    {
                        // Loads the permission rows by name in one query. Unknown names are warned
                        // about and get no link.
                        var permissions = await dbContext.Permissions
                            .Where(p => apiKeyCfg.Permissions.Contains(p.Name))
                            .ToListAsync();
                            
                        if (permissions.Count < apiKeyCfg.Permissions.Count)
                        {
                            var missingPermissions = apiKeyCfg.Permissions.Except(permissions.Select(p => p.Name)).ToList();
                            _logger?.LogWarning("Some permissions for API key {ApiKeyName} were not found: {MissingPermissions}", 
                                apiKey.Name, string.Join(", ", missingPermissions.ToArray()));
                        }
                        
                        foreach (var permission in permissions)
                        {
                            var apiKeyPermission = new ZallelorApiKeyPermission
                            {
                                ApiKeyId = apiKey.Id,
                                PermissionId = permission.Id,
                                CreatedAt = DateTimeOffset.UtcNow
                            };
                            
                            await dbContext.ApiKeyPermissions.AddAsync(apiKeyPermission);
                        }
                        
                        await dbContext.SaveChangesAsync();
                        _logger?.LogInformation("Assigned {PermissionCount} permissions to API key {ApiKeyName}", permissions.Count, apiKey.Name);
                    }
                    
                    _logger?.LogInformation("Created standalone API key: {ApiKeyName}", apiKey.Name);
                }
                catch (Exception ex)
                {
                    // The catch covers the key and its links. If a link step fails after the key
                    // was saved, the key row stays, and without ThrowOnError the pass moves on.
                    _logger?.LogError(ex, "Failed to create standalone API key {ApiKeyName}", apiKeyCfg.Name);
                    if (_options.ThrowOnError)
                    {
                        throw;
                    }
                }
            }
            else if (_options.RecreateDefaults)
            {
                // Update existing API key if recreateDefaults is true
                existingApiKey.Description = apiKeyCfg.Description ?? existingApiKey.Description;
                // ExpiresAt and IsActive are always overwritten, so a null ExpiresAt in
                // configuration clears a stored expiry. Description falls back to the stored
                // value.
                existingApiKey.ExpiresAt = apiKeyCfg.ExpiresAt;
                existingApiKey.IsActive = apiKeyCfg.IsActive;
                
                // Update key value if provided
                if (!string.IsNullOrEmpty(apiKeyCfg.Value))
                {
                    // The key value changes only when configuration supplies one. Otherwise the
                    // existing hash is kept.
                    existingApiKey.KeyHash = userService.HashApiKey(apiKeyCfg.Value);
                }
                
                // The key's own changes are saved before its role and permission links are
                // rebuilt.
                dbContext.ApiKeys.Update(existingApiKey);
                await dbContext.SaveChangesAsync();
                
                // Update roles if specified
                if (apiKeyCfg.Roles?.Count > 0)
                {
                    // Remove existing roles
                    var existingRoles = await dbContext.ApiKeyRoles
                        .Where(ar => ar.ApiKeyId == existingApiKey.Id)
                        .ToListAsync();
                        
                    // Role links are rebuilt only when configuration lists roles. A null or empty
                    // list leaves existing role links untouched.
                    if (existingRoles.Any())
                    {
                        dbContext.ApiKeyRoles.RemoveRange(existingRoles);
                        await dbContext.SaveChangesAsync();
                    }
                    
                    // Add new roles
                    foreach (var roleName in apiKeyCfg.Roles)
                    {
                        // Names with no matching role are warned about and skipped, so the rebuilt
                        // set can be smaller than the configured one.
                        var role = await roleManager.FindByNameAsync(roleName);
                        if (role == null)
                        {
                            _logger?.LogWarning("Role {RoleName} not found - skipping assignment to API key {ApiKeyName}", roleName, existingApiKey.Name);
                            continue;
                        }
                        
                        var apiKeyRole = new ZallelorApiKeyRole
                        {
                            ApiKeyId = existingApiKey.Id,
                            RoleId = role.Id,
                            CreatedAt = DateTimeOffset.UtcNow
                        };
                        
                        await dbContext.ApiKeyRoles.AddAsync(apiKeyRole);
                    }
                    
                    await dbContext.SaveChangesAsync();
                }
                
                // Update permissions if specified
                if (apiKeyCfg.Permissions?.Count > 0)
                {
                    // Remove existing permissions
                    var existingPermissions = await dbContext.ApiKeyPermissions
                        .Where(ap => ap.ApiKeyId == existingApiKey.Id)
                        .ToListAsync();
                        
                    // Permission links follow the same rule as roles: they are replaced only when
                    // configuration lists permissions, and existing links are removed in their own
                    // save first.
                    if (existingPermissions.Any())
                    {
                        dbContext.ApiKeyPermissions.RemoveRange(existingPermissions);
                        await dbContext.SaveChangesAsync();
                    }
                    
                    // Add new permissions
                    var permissions = await dbContext.Permissions
                        .Where(p => apiKeyCfg.Permissions.Contains(p.Name))
                        .ToListAsync();
                        
                    // Unlike the create path, unknown permission names are silently left out here,
                    // without a warning.
                    foreach (var permission in permissions)
                    {
                        var apiKeyPermission = new ZallelorApiKeyPermission
                        {
                            ApiKeyId = existingApiKey.Id,
                            PermissionId = permission.Id,
                            CreatedAt = DateTimeOffset.UtcNow
                        };
                        
                        await dbContext.ApiKeyPermissions.AddAsync(apiKeyPermission);
                    }
                    
                    await dbContext.SaveChangesAsync();
                }
                
                _logger?.LogInformation("Updated standalone API key: {ApiKeyName}", existingApiKey.Name);
            }
        }
        
        // Second pass: Create User API keys
        foreach (var apiKeyCfg in _options.ApiKeys.Where(ak => ak.KeyType == ApiKeyType.UserAssociated))
        {
            // The null-forgiving operator only silences the compiler. A missing user is handled by
            // the check below, which logs a warning and skips the key.
            var user = await userManager.FindByNameAsync(apiKeyCfg.Username!);
            if (user == null)
            {
                _logger?.LogWarning("User {Username} not found - skipping API key creation", apiKeyCfg.Username);
                continue;
            }

            // User-associated keys are identified by Name together with the owning user's Id, not
            // by KeyType.
            var existingApiKey = await dbContext.ApiKeys
                .FirstOrDefaultAsync(ak => ak.Name == apiKeyCfg.Name && ak.UserId == user.Id);

            if (existingApiKey == null)
            {
                _logger?.LogInformation("Creating API key: {ApiKeyName} for user {Username}", apiKeyCfg.Name, user.UserName);
                
                try
                {
                    // Without a configured value the service generates the key. With one, the
                    // helper below creates the key and then replaces its hash.
                    if (string.IsNullOrEmpty(apiKeyCfg.Value))
                    {
                        // Roles, permissions, Description and IsActive from configuration are not
                        // passed here. Only the user, the name and the expiry reach the service.
                        await userService.CreateApiKeyAsync(user.Id, apiKeyCfg.Name, apiKeyCfg.ExpiresAt);
                    }
                    else
                    {
                        // A specific value is provided, so the key hash is replaced with that value's hash
                        await CreateApiKeyWithValueAsync(dbContext, userService, user.Id, apiKeyCfg.Name, apiKeyCfg.Value, apiKeyCfg.ExpiresAt);
                    }

                    _logger?.LogInformation("Created API key: {ApiKeyName} for user {Username}", apiKeyCfg.Name, user.UserName);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Failed to create API key {ApiKeyName} for user {Username}", apiKeyCfg.Name, user.UserName);
                    if (_options.ThrowOnError)
                    {
                        throw;
                    }
                }
            }
            else if (_options.RecreateDefaults)
            {
                // Update existing API key if recreateDefaults is true
                existingApiKey.ExpiresAt = apiKeyCfg.ExpiresAt;
                // Only ExpiresAt and IsActive are updated for user-associated keys. A configured
                // Value, roles and permissions are not applied to an existing key.
                existingApiKey.IsActive = apiKeyCfg.IsActive;
                
                dbContext.ApiKeys.Update(existingApiKey);
                await dbContext.SaveChangesAsync();
                _logger?.LogInformation("Updated API key: {ApiKeyName} for user {Username}", apiKeyCfg.Name, user.UserName);
            }
        }
        
        // Third pass: Create additional API keys for users (alternative approach)
        foreach (var userCfg in _options.Users)
        {
            // Third pass: each name in a user's ApiKeys list becomes a service-generated key for
            // that user if no key with that name exists for them.
            if (userCfg.ApiKeys.Count == 0)
                continue;
                
            var user = await userManager.FindByNameAsync(userCfg.Username);
            if (user == null)
            {
                _logger?.LogWarning("User {Username} not found - skipping API key creation", userCfg.Username);
                continue;
            }

            // Existing keys are never updated in this pass, even under RecreateDefaults.
            foreach (var apiKeyName in userCfg.ApiKeys)
            {
                var existingApiKey = await dbContext.ApiKeys
                    .FirstOrDefaultAsync(ak => ak.Name == apiKeyName && ak.UserId == user.Id);

                if (existingApiKey == null)
                {
                    _logger?.LogInformation("Creating API key: {ApiKeyName} for user {Username}", apiKeyName, user.UserName);
                    
                    try
                    {
                        // Called without an expiry argument, and nothing from this pass records
                        // the generated key value.
                        await userService.CreateApiKeyAsync(user.Id, apiKeyName);

                        _logger?.LogInformation("Created API key: {ApiKeyName} for user {Username}", apiKeyName, user.UserName);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Failed to create API key {ApiKeyName} for user {Username}", apiKeyName, user.UserName);
                        if (_options.ThrowOnError)
                        {
                            throw;
                        }
                    }
                }
            }
        }
    }
    
    
    /// <summary>
    /// Creates an API key with a specific value (for seeding purposes)
    /// </summary>
    private async Task<ZallelorApiKey> CreateApiKeyWithValueAsync(ZallelorAuthDbContext dbContext, IUserService userService, string userId, string name, string value, DateTimeOffset? expiresAt = null)
    {
        // First create a regular API key to get the entity structure
        var apiKey = await userService.CreateApiKeyAsync(userId, name, expiresAt);
        
        // Directly update the key hash with the hash of the specific value, on the seeding scope's
        // context. This reloads the key just created by the service so its stored hash can be
        // replaced with the hash of the given value.
        var dbApiKey = await dbContext.ApiKeys.FirstOrDefaultAsync(ak => ak.Id == apiKey.Id);
        
        // The service creates the key first, and the row is then reloaded on the seeding context
        // by Id. If that context cannot see the row, the hash keeps the service-generated value,
        // yet the returned object still carries the given value as its plain key.
        if (dbApiKey != null)
        {
            // Overwrites the stored hash, so afterwards only the configured value matches this
            // key, and the value the service generated no longer works.
            dbApiKey.KeyHash = userService.HashApiKey(value);
            await dbContext.SaveChangesAsync();
        }
        
        // Return the API key with our value as its plain key
        apiKey.PlainTextKey = value;
        
        // The second pass ignores this return value, so the plain key is not exposed to callers of
        // SeedAsync.
        return apiKey;
    }
}

/*
 * Seeds an ASP.NET Core Identity store with roles, permissions, users, the links between them and
 * API keys, all taken from ZallelorAuthSeederOptions. SeedAsync opens a DI scope, can wrap the run
 * in a database transaction under the context's execution strategy, and calls the seeding steps in
 * a fixed order, each resolving its services from that scope. Roles and users go through
 * RoleManager and UserManager. Permissions, link rows and standalone keys are written straight to
 * DbSets of TContext, while user keys go through the user service. RecreateDefaults decides
 * whether existing records are updated, and ThrowOnError decides whether a failure aborts the run
 * or is only logged.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Data.Seeding.Configuration;

namespace Zallelor.Auth.Data.Seeding;

/// <summary>
/// Generic over the user, role and context types so one seeder serves any Identity model built on
/// the Zallelor base entities; the new() constraints let it construct TUser and TRole directly.
/// </summary>
public class GenericZallelorAuthSeeder<TUser, TRole, TContext>
    where TUser : ZallelorUser, new()
    where TRole : ZallelorRole, new()
    where TContext : DbContext
{
    /// <summary>
    /// Optional: every log call is guarded by a null check, so with no logger and ThrowOnError
    /// false a failed run leaves no trace.
    /// </summary>
    private readonly ILogger<GenericZallelorAuthSeeder<TUser, TRole, TContext>>? _logger;
    /// <summary>
    /// Holds the seed data lists and the three flags read throughout: UseTransaction,
    /// RecreateDefaults and ThrowOnError.
    /// </summary>
    private readonly ZallelorAuthSeederOptions _options;
    /// <summary>
    /// Kept rather than resolving services here, because each SeedAsync call builds its own scope
    /// from it and disposes that scope when the call ends.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public GenericZallelorAuthSeeder(
        IServiceProvider serviceProvider,
        ZallelorAuthSeederOptions options,
        ILogger<GenericZallelorAuthSeeder<TUser, TRole, TContext>>? logger = null)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _options = options;
    }

    /// <summary>
    /// Rerunning finds existing roles, permissions, users and keys by name and does not create them
    /// again, but role and user link rows are rebuilt on each run.
    /// </summary>
    public async Task SeedAsync()
    {
        try
        {
            if (_logger is not null) _logger.LogInformation("Starting custom Zallelor.Auth data seeding...");

            // Scoped services such as the DbContext and the Identity managers need a scope. All
            // steps get scope.ServiceProvider, so when TContext is registered as scoped they share
            // the same context instance as the transaction below.
            using var scope = _serviceProvider.CreateScope();

            var context = scope.ServiceProvider.GetRequiredService<TContext>();

            // The transaction only covers the steps' writes because they resolve TContext from the
            // same scope as this context.
            if (_options.UseTransaction)
            {
                // The transaction is rolled back on any exception, which is then rethrown. The
                // outer catch decides whether it is logged only or surfaced. With ThrowOnError
                // false, the failed run is swallowed after the rollback.
                // A retrying execution strategy runs the transaction as one retriable unit;
                // each attempt starts from a clean change tracker.
                await context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
                {
                    context.ChangeTracker.Clear();
                    await using var transaction = await context.Database.BeginTransactionAsync();
                    try
                    {
                        await SeedDataAsync(scope.ServiceProvider);
                        await transaction.CommitAsync();
                    }
                    catch
                    {
                        await transaction.RollbackAsync();
                        throw;
                    }
                });
            }
            else
            {
                // Without a transaction each step's SaveChangesAsync commits on its own, so a
                // failure part way leaves earlier steps persisted.
                await SeedDataAsync(scope.ServiceProvider);
            }

            if (_logger is not null) _logger.LogInformation("Custom Zallelor.Auth data seeding completed successfully");
        }
        catch (Exception ex)
        {
            if (_logger is not null) _logger.LogError(ex, "An error occurred while seeding custom Zallelor.Auth data");

            // A bare throw keeps the original stack trace. Without ThrowOnError the caller sees a
            // normal completion even after an error.
            if (_options.ThrowOnError) throw;
        }
    }

    private async Task SeedDataAsync(IServiceProvider serviceProvider)
    {
        // Order matters: later steps look roles, permissions and users up by name and skip, with a
        // warning, any that are not stored yet, so links and keys can only be made after their
        // targets exist.
        await SeedRolesAsync(serviceProvider);
        await SeedPermissionsAsync(serviceProvider);
        await SeedRolePermissionsAsync(serviceProvider);
        await SeedUsersAsync(serviceProvider);
        await SeedUserRolesAsync(serviceProvider);
        await SeedUserPermissionsAsync(serviceProvider);
        await SeedApiKeysAsync(serviceProvider);
    }

    /// <summary>
    /// Creates each configured role that is missing. An existing role is updated only when
    /// RecreateDefaults is set and is otherwise left as it is.
    /// </summary>
    private async Task SeedRolesAsync(IServiceProvider serviceProvider)
    {
        var roleManager = serviceProvider.GetRequiredService<RoleManager<TRole>>();

        foreach (var roleCfg in _options.Roles)
        {
            // The manager looks the role up by its normalized name, not the raw string.
            var existingRole = await roleManager.FindByNameAsync(roleCfg.Name);

            if (existingRole is null)
            {
                if (_logger is not null) _logger.LogInformation("Creating role: {RoleName}", roleCfg.Name);

                // A null Description becomes an empty string. NormalizedName is set from ToUpper
                // on the name, and CreatedAt is stamped only here on creation.
                var role = new TRole
                {
                    Name = roleCfg.Name,
                    NormalizedName = roleCfg.Name.ToUpper(),
                    Description = roleCfg.Description ?? string.Empty,
                    IsSystem = roleCfg.IsSystem,
                    IsDefault = roleCfg.IsDefault,
                    CreatedAt = DateTimeOffset.UtcNow
                };

                var result = await roleManager.CreateAsync(role);

                // A failed IdentityResult throws when ThrowOnError is set, which aborts the run
                // and, with a transaction, rolls it back. Otherwise it is logged and the loop
                // moves to the next role.
                if (!result.Succeeded)
                {
                    var errors = string.Join(", ", result.Errors.Select(e => e.Description));
                    if (_logger is not null)
                        _logger.LogError("Failed to create role {RoleName}. Errors: {Errors}", role.Name, errors);

                    if (_options.ThrowOnError)
                        throw new Exception($"Failed to create role {role.Name}. Errors: {errors}");
                }
            }
            else if (_options.RecreateDefaults)
            {
                if (_logger is not null) _logger.LogInformation("Updating existing role: {RoleName}", roleCfg.Name);

                // A null description in the config keeps the stored one, while IsSystem and
                // IsDefault are always overwritten; a role stored with IsDefault true and
                // configured false becomes false.
                existingRole.Description = roleCfg.Description ?? existingRole.Description;
                existingRole.IsSystem = roleCfg.IsSystem;
                existingRole.IsDefault = roleCfg.IsDefault;

                var result = await roleManager.UpdateAsync(existingRole);

                if (!result.Succeeded)
                {
                    var errors = string.Join(", ", result.Errors.Select(e => e.Description));
                    if (_logger is not null)
                        _logger.LogError("Failed to update role {RoleName}. Errors: {Errors}", existingRole.Name,
                            errors);

                    if (_options.ThrowOnError)
                        throw new Exception($"Failed to update role {existingRole.Name}. Errors: {errors}");
                }
            }
        }
    }

    /// <summary>
    /// Permissions are not Identity entities, so they are read and written through the context's
    /// DbSet rather than a manager.
    /// </summary>
    private async Task SeedPermissionsAsync(IServiceProvider serviceProvider)
    {
        var dbContext = serviceProvider.GetRequiredService<TContext>();
        var permissionsDbSet = dbContext.Set<ZallelorPermission>();

        foreach (var permissionCfg in _options.Permissions)
        {
            var existingPermission =
                await permissionsDbSet.FirstOrDefaultAsync(p => p.Name == permissionCfg.Name);

            if (existingPermission is null)
            {
                if (_logger is not null)
                    _logger.LogInformation("Creating permission: {PermissionName}", permissionCfg.Name);

                // A null Category is stored as "Other" and a null Description as an empty string.
                var permission = new ZallelorPermission
                {
                    Name = permissionCfg.Name,
                    Description = permissionCfg.Description ?? string.Empty,
                    Category = permissionCfg.Category ?? "Other"
                };

                permissionsDbSet.Add(permission);
            }
            else if (_options.RecreateDefaults)
            {
                if (_logger is not null)
                    _logger.LogInformation("Updating existing permission: {PermissionName}", permissionCfg.Name);

                // As with roles, null config values keep the stored Description and Category.
                existingPermission.Description = permissionCfg.Description ?? existingPermission.Description;
                existingPermission.Category = permissionCfg.Category ?? existingPermission.Category;

                permissionsDbSet.Update(existingPermission);
            }
        }

        // One save covers every permission added or updated above. It must happen before role
        // links are built, since that step reads permission Ids back from the database.
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Builds each role's permission set from two sources and replaces that role's link rows with
    /// it.
    /// </summary>
    private async Task SeedRolePermissionsAsync(IServiceProvider serviceProvider)
    {
        var dbContext = serviceProvider.GetRequiredService<TContext>();
        var roleManager = serviceProvider.GetRequiredService<RoleManager<TRole>>();
        var rolePermissionsDbSet = dbContext.Set<ZallelorRolePermission>();
        var permissionsDbSet = dbContext.Set<ZallelorPermission>();

        // Maps role name to permission names. For example, role Admin listing users.read plus
        // permission users.write naming Admin in its Roles gives Admin → [users.read,
        // users.write]. Keys use the default case-sensitive comparer.
        var rolePermissions = new Dictionary<string, List<string>>();

        foreach (var role in _options.Roles)
            if (role.Permissions.Count > 0)
            {
                // A role name may appear more than once in the config, so its list is created only
                // on first sight and later entries append to it.
                if (!rolePermissions.ContainsKey(role.Name))
                    rolePermissions[role.Name] = new List<string>();

                rolePermissions[role.Name].AddRange(role.Permissions);
            }

        // Second source: each permission's own Roles list. Here Contains stops a name from being
        // added twice to one role.
        foreach (var permission in _options.Permissions)
        foreach (var roleName in permission.Roles)
        {
            if (!rolePermissions.ContainsKey(roleName))
                rolePermissions[roleName] = new List<string>();

            if (!rolePermissions[roleName].Contains(permission.Name)) rolePermissions[roleName].Add(permission.Name);
        }

        foreach (var (roleName, permissionNames) in rolePermissions)
        {
            // Names from permission.Roles need not match a configured role; any name not in the
            // role store is skipped with a warning.
            var role = await roleManager.FindByNameAsync(roleName);
            if (role is null)
            {
                if (_logger is not null)
                    _logger.LogWarning("Role {RoleName} not found - skipping permission assignment", roleName);

                continue;
            }

            // The Contains over the name list runs as one query, and only permissions actually
            // stored are linked. A name listed twice still yields a single row.
            var existingPermissions =
                await permissionsDbSet.Where(p => permissionNames.Contains(p.Name)).ToListAsync();

            // Missing names are only warned about; the role is still linked to the permissions
            // that were found.
            if (existingPermissions.Count < permissionNames.Count)
            {
                var missingPermissions = permissionNames.Except(existingPermissions.Select(p => p.Name)).ToList();
                if (_logger is not null)
                    _logger.LogWarning("Some permissions for role {RoleName} were not found: {MissingPermissions}",
                        roleName,
                        string.Join(", ", missingPermissions));
            }

            // Every existing link of the role is removed on each run, whatever RecreateDefaults
            // says, so the role ends up with exactly the configured set and links made elsewhere
            // are dropped.
            var existingRolePermissions = await rolePermissionsDbSet
                .Where(rp => rp.RoleId == role.Id)
                .ToListAsync();

            if (existingRolePermissions.Any()) rolePermissionsDbSet.RemoveRange(existingRolePermissions);

            // The projection runs only when AddRangeAsync enumerates it. Every rebuilt row gets a
            // fresh CreatedAt.
            var newRolePermissions = existingPermissions.Select(p => new ZallelorRolePermission
            {
                RoleId = role.Id,
                PermissionId = p.Id,
                CreatedAt = DateTimeOffset.UtcNow
            });

            await rolePermissionsDbSet.AddRangeAsync(newRolePermissions);
            // Removals and additions for this role are saved together, once per role.
            await dbContext.SaveChangesAsync();

            if (_logger is not null)
                _logger.LogInformation("Assigned {PermissionCount} permissions to role {RoleName}",
                    existingPermissions.Count, roleName);
        }
    }

    /// <summary>
    /// Creates each configured user that is missing and, only with RecreateDefaults, updates
    /// profile fields and the password of users that already exist.
    /// </summary>
    private async Task SeedUsersAsync(IServiceProvider serviceProvider)
    {
        var userManager = serviceProvider.GetRequiredService<UserManager<TUser>>();

        foreach (var userCfg in _options.Users)
        {
            var existingUser = await userManager.FindByNameAsync(userCfg.Username);

            if (existingUser is null)
            {
                if (_logger is not null) _logger.LogInformation("Creating user: {Username}", userCfg.Username);

                var user = new TUser
                {
                    UserName = userCfg.Username,
                    Email = userCfg.Email,
                    EmailConfirmed = userCfg.EmailConfirmed,
                    FirstName = userCfg.FirstName ?? string.Empty,
                    LastName = userCfg.LastName ?? string.Empty,
                    CreatedAt = DateTimeOffset.UtcNow,
                    IsActive = userCfg.IsActive
                };

                // The extended config's CustomizeUser hook runs after the base fields are set and
                // before saving, so it can override any of them.
                if (userCfg is ExtendedUserSeedConfiguration<TUser> extendedCfg) extendedCfg.CustomizeUser?.Invoke(user);

                // CreateAsync hashes the password and applies the configured user and password
                // validators; a rejected password comes back as a failed result, not an exception.
                var result = await userManager.CreateAsync(user, userCfg.Password);

                if (!result.Succeeded)
                {
                    var errors = string.Join(", ", result.Errors.Select(e => e.Description));
                    if (_logger is not null)
                        _logger.LogError("Failed to create user {Username}. Errors: {Errors}", user.UserName, errors);

                    if (_options.ThrowOnError)
                        throw new Exception($"Failed to create user {user.UserName}. Errors: {errors}");
                    continue;
                }
            }
            else if (_options.RecreateDefaults)
            {
                if (_logger is not null)
                    _logger.LogInformation("Updating existing user: {Username}", userCfg.Username);

                // Email and EmailConfirmed are always overwritten from the config, while null
                // first and last names keep the stored values.
                existingUser.Email = userCfg.Email;
                existingUser.EmailConfirmed = userCfg.EmailConfirmed;
                existingUser.FirstName = userCfg.FirstName ?? existingUser.FirstName;
                existingUser.LastName = userCfg.LastName ?? existingUser.LastName;
                existingUser.IsActive = userCfg.IsActive;

                // On update the hook runs after the config values are applied, so its changes win
                // here too.
                if (userCfg is ExtendedUserSeedConfiguration<TUser> extendedCfg)
                    extendedCfg.CustomizeUser?.Invoke(existingUser);

                var result = await userManager.UpdateAsync(existingUser);
                if (!result.Succeeded)
                {
                    var errors = string.Join(", ", result.Errors.Select(e => e.Description));
                    if (_logger is not null)
                        _logger.LogError("Failed to update user {Username}. Errors: {Errors}", existingUser.UserName,
                            errors);

                    if (_options.ThrowOnError)
                        throw new Exception($"Failed to update user {existingUser.UserName}. Errors: {errors}");
                }

                // The password step runs even when the profile update above failed and
                // ThrowOnError is off.
                if (!string.IsNullOrEmpty(userCfg.Password))
                {
                    // A reset token lets the new password be set without the old one; this relies
                    // on a password-reset token provider being configured for UserManager.
                    var token = await userManager.GeneratePasswordResetTokenAsync(existingUser);
                    result = await userManager.ResetPasswordAsync(existingUser, token, userCfg.Password);

                    if (!result.Succeeded)
                    {
                        var errors = string.Join(", ", result.Errors.Select(e => e.Description));
                        if (_logger is not null)
                            _logger.LogError("Failed to update password for user {Username}. Errors: {Errors}",
                                existingUser.UserName, errors);

                        if (_options.ThrowOnError)
                            throw new Exception(
                                $"Failed to update password for user {existingUser.UserName}. Errors: {errors}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds each configured user to its listed roles. With RecreateDefaults the user's current
    /// roles are removed first, so the result matches the config exactly.
    /// </summary>
    private async Task SeedUserRolesAsync(IServiceProvider serviceProvider)
    {
        var userManager = serviceProvider.GetRequiredService<UserManager<TUser>>();
        var roleManager = serviceProvider.GetRequiredService<RoleManager<TRole>>();

        foreach (var userCfg in _options.Users)
        {
            // A user with no roles listed is skipped entirely, so even with RecreateDefaults its
            // stored roles stay.
            if (userCfg.Roles.Count == 0)
                continue;

            var user = await userManager.FindByNameAsync(userCfg.Username);
            if (user is null)
            {
                if (_logger is not null)
                    _logger.LogWarning("User {Username} not found - skipping role assignment", userCfg.Username);

                continue;
            }

            if (_options.RecreateDefaults)
            {
                var existingRoles = await userManager.GetRolesAsync(user);
                if (existingRoles.Any())
                {
                    var result = await userManager.RemoveFromRolesAsync(user, existingRoles);
                    if (!result.Succeeded)
                    {
                        var errors = string.Join(", ", result.Errors.Select(e => e.Description));
                        if (_logger is not null)
                            _logger.LogError("Failed to remove existing roles from user {Username}. Errors: {Errors}",
                                user.UserName, errors);

                        if (_options.ThrowOnError)
                            throw new Exception(
                                $"Failed to remove existing roles from user {user.UserName}. Errors: {errors}");
                    }
                }
            }

            foreach (var roleName in userCfg.Roles)
            {
                // Unknown role names are skipped with a warning instead of letting AddToRoleAsync
                // fail.
                if (!await roleManager.RoleExistsAsync(roleName))
                {
                    if (_logger is not null)
                        _logger.LogWarning("Role {RoleName} not found - skipping assignment to user {Username}",
                            roleName,
                            user.UserName);

                    continue;
                }

                // The membership check skips roles already held, which AddToRoleAsync would
                // otherwise report as a failed result.
                if (!await userManager.IsInRoleAsync(user, roleName))
                {
                    var result = await userManager.AddToRoleAsync(user, roleName);

                    if (!result.Succeeded)
                    {
                        var errors = string.Join(", ", result.Errors.Select(e => e.Description));
                        if (_logger is not null)
                            _logger.LogError(
                                "Failed to add role {RoleName} to user {Username}. Errors: {Errors}",
                                roleName,
                                user.UserName,
                                errors);

                        if (_options.ThrowOnError)
                            throw new Exception(
                                $"Failed to add role {roleName} to user {user.UserName}. Errors: {errors}");
                    }
                    else
                    {
                        if (_logger is not null)
                            _logger.LogInformation("Added role {RoleName} to user {Username}", roleName,
                                user.UserName);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Replaces each configured user's direct permission rows with the permissions named in its
    /// config, following the same pattern as the role links.
    /// </summary>
    private async Task SeedUserPermissionsAsync(IServiceProvider serviceProvider)
    {
        var dbContext = serviceProvider.GetRequiredService<TContext>();
        var userManager = serviceProvider.GetRequiredService<UserManager<TUser>>();
        var userPermissionsDbSet = dbContext.Set<ZallelorUserPermission>();
        var permissionsDbSet = dbContext.Set<ZallelorPermission>();

        foreach (var userCfg in _options.Users)
        {
            // Users listing no permissions are skipped, so their stored direct permissions stay
            // untouched.
            if (userCfg.Permissions.Count == 0)
                continue;

            var user = await userManager.FindByNameAsync(userCfg.Username);
            if (user is null)
            {
                if (_logger is not null)
                    _logger.LogWarning("User {Username} not found - skipping direct permission assignment",
                        userCfg.Username);

                continue;
            }

            // Only stored permissions are linked; names with no stored permission are reported
            // below.
            var existingPermissions = await permissionsDbSet
                .Where(p => userCfg.Permissions.Contains(p.Name))
                .ToListAsync();

            if (existingPermissions.Count < userCfg.Permissions.Count)
            {
                var missingPermissions =
                    userCfg.Permissions.Except(existingPermissions.Select(p => p.Name)).ToList();
                if (_logger is not null)
                    _logger.LogWarning(
                        "Some permissions for user {Username} were not found: {MissingPermissions}",
                        user.UserName,
                        string.Join(", ", missingPermissions));
            }

            // As with roles, all of the user's direct permissions are removed on every run,
            // regardless of RecreateDefaults.
            var existingUserPermissions = await userPermissionsDbSet
                .Where(up => up.UserId == user.Id)
                .ToListAsync();

            if (existingUserPermissions.Any())
            {
                userPermissionsDbSet.RemoveRange(existingUserPermissions);
                // The removal is saved on its own before the new rows are added, unlike the role
                // step, which saves both at once.
                await dbContext.SaveChangesAsync();
            }

            var newUserPermissions = existingPermissions.Select(p => new ZallelorUserPermission
            {
                UserId = user.Id,
                PermissionId = p.Id,
                CreatedAt = DateTimeOffset.UtcNow
            });

            await userPermissionsDbSet.AddRangeAsync(newUserPermissions);
            // One save per user for the new direct permission rows.
            await dbContext.SaveChangesAsync();

            if (_logger is not null)
                _logger.LogInformation("Assigned {PermissionCount} direct permissions to user {Username}",
                    existingPermissions.Count, user.UserName);
        }
    }

    /// <summary>
    /// Seeds API keys in two passes: entries of the ApiKeys list, then the key names listed under
    /// each user config.
    /// </summary>
    private async Task SeedApiKeysAsync(IServiceProvider serviceProvider)
    {
        var dbContext = serviceProvider.GetRequiredService<TContext>();
        var userManager = serviceProvider.GetRequiredService<UserManager<TUser>>();
        var userService = serviceProvider.GetRequiredService<Core.Features.Users.IUserService>();
        var roleManager = serviceProvider.GetRequiredService<RoleManager<TRole>>();

        var apiKeysDbSet = dbContext.Set<ZallelorApiKey>();
        var apiKeyRolesDbSet = dbContext.Set<ZallelorApiKeyRole>();
        var apiKeyPermissionsDbSet = dbContext.Set<ZallelorApiKeyPermission>();
        var permissionsDbSet = dbContext.Set<ZallelorPermission>();

        foreach (var apiKeyCfg in _options.ApiKeys)
        {
            // A UserAssociated entry with an empty Username matches neither branch and is skipped
            // without a log.
            if (apiKeyCfg.KeyType == ApiKeyType.UserAssociated && !string.IsNullOrEmpty(apiKeyCfg.Username))
            {
                var user = await userManager.FindByNameAsync(apiKeyCfg.Username);

                if (user is null)
                {
                    if (_logger is not null)
                        _logger.LogWarning("User {Username} not found - skipping API key creation",
                            apiKeyCfg.Username);

                    continue;
                }

                // User keys are matched by name together with the owning user's Id, so two users
                // can each have a key with the same name.
                var existingApiKey =
                    await apiKeysDbSet.FirstOrDefaultAsync(ak =>
                        ak.Name == apiKeyCfg.Name && ak.UserId == user.Id);

                if (existingApiKey is null)
                {
                    if (_logger is not null)
                        _logger.LogInformation("Creating API key: {ApiKeyName} for user {Username}",
                            apiKeyCfg.Name, user.UserName);

                    try
                    {
                        // Only the user Id, name and expiry go to the user service; whatever it
                        // returns is discarded here.
                        await userService.CreateApiKeyAsync(user.Id, apiKeyCfg.Name, apiKeyCfg.ExpiresAt);
                    }
                    catch (Exception ex)
                    {
                        if (_logger is not null)
                            _logger.LogError(ex, "Failed to create API key {ApiKeyName} for user {Username}",
                                apiKeyCfg.Name, user.UserName);

                        if (_options.ThrowOnError) throw;
                    }
                }
                else if (_options.RecreateDefaults)
                {
                    // With RecreateDefaults only ExpiresAt and IsActive are refreshed on the
                    // existing key, saved at once per key.
                    existingApiKey.ExpiresAt = apiKeyCfg.ExpiresAt;
                    existingApiKey.IsActive = apiKeyCfg.IsActive;

                    apiKeysDbSet.Update(existingApiKey);
                    await dbContext.SaveChangesAsync();
                }
            }
            else if (apiKeyCfg.KeyType == ApiKeyType.Standalone || apiKeyCfg.KeyType == ApiKeyType.System)
            {
                // Standalone and system keys are matched by name and key type, not by user. An
                // existing one is never updated, even with RecreateDefaults.
                var existingApiKey = await apiKeysDbSet
                    .FirstOrDefaultAsync(ak => ak.Name == apiKeyCfg.Name && ak.KeyType == apiKeyCfg.KeyType);

                if (existingApiKey is null)
                {
                    if (_logger is not null)
                        _logger.LogInformation("Creating standalone API key: {ApiKeyName} of type {KeyType}",
                            apiKeyCfg.Name, apiKeyCfg.KeyType);

                    try
                    {
                        // Only the hash is stored. When Value is null a new GUID string is hashed,
                        // and this code keeps that raw value nowhere.
                        var apiKey = new ZallelorApiKey
                        {
                            Name = apiKeyCfg.Name,
                            Description = apiKeyCfg.Description,
                            KeyType = apiKeyCfg.KeyType,
                            ExpiresAt = apiKeyCfg.ExpiresAt,
                            IsActive = apiKeyCfg.IsActive,
                            CreatedAt = DateTimeOffset.UtcNow,
                            KeyHash = userService.HashApiKey(apiKeyCfg.Value ?? Guid.NewGuid().ToString())
                        };

                        await apiKeysDbSet.AddAsync(apiKey);
                        await dbContext.SaveChangesAsync();
                    }
                    catch (Exception ex)
                    {
                        if (_logger is not null)
                            _logger.LogError(ex, "Failed to create standalone API key {ApiKeyName}",
                                apiKeyCfg.Name);

                        if (_options.ThrowOnError) throw;
                    }
                }
            }
        }

        // Second pass: key names listed under each user config. A key already made in the first
        // pass for the same user and name is found here and not created again.
        foreach (var userCfg in _options.Users)
        {
            if (userCfg.ApiKeys.Count == 0)
                continue;

            var user = await userManager.FindByNameAsync(userCfg.Username);

            if (user is null)
            {
                if (_logger is not null)
                    _logger.LogWarning("User {Username} not found - skipping API key creation", userCfg.Username);

                continue;
            }

            // Keys in this pass are only created when missing; existing ones are never updated
            // here.
            foreach (var apiKeyName in userCfg.ApiKeys)
            {
                var existingApiKey = await apiKeysDbSet.FirstOrDefaultAsync(ak =>
                    ak.Name == apiKeyName && ak.UserId == user.Id);

                if (existingApiKey is null)
                {
                    if (_logger is not null)
                        _logger.LogInformation("Creating API key: {ApiKeyName} for user {Username}",
                            apiKeyName, user.UserName);

                    try
                    {
                        // No expiry is passed here, so the user service's default for that
                        // parameter applies.
                        await userService.CreateApiKeyAsync(user.Id, apiKeyName);
                    }
                    catch (Exception ex)
                    {
                        if (_logger is not null)
                            _logger.LogError(ex, "Failed to create API key {ApiKeyName} for user {Username}",
                                apiKeyName, user.UserName);

                        if (_options.ThrowOnError) throw;
                    }
                }
            }
        }
    }
}

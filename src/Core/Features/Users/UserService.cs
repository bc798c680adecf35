/*
 * Maps user, role, permission and API key operations onto a generic repository, converting between
 * the store's entity types and the Zallelor core models. Most methods make a single repository
 * call and reduce its result to a bool through Succeeded. Lookups and lists pass each entity
 * through a converter that returns the same object when the entity type already is the core model,
 * and otherwise copies a fixed set of properties. Permission and API key types are constrained
 * only to be classes, so their fields are read and written by name through reflection helpers. API
 * keys are built from random bytes, saved only as a BCrypt hash, and validated by checking the
 * candidate against each stored key.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Data;
using Zallelor.Auth.Data.Context;
using System.Security.Cryptography;

namespace Zallelor.Auth.Core.Features.Users;

/// <summary>
/// Generic user service that implements all user management functionality
/// </summary>
/// <typeparam name="TContext">DbContext type</typeparam>
/// <typeparam name="TUser">User entity type</typeparam>
/// <typeparam name="TRole">Role entity type</typeparam>
/// <typeparam name="TPermission">Permission entity type</typeparam>
/// <typeparam name="TApiKey">API Key entity type</typeparam>
public class UserService<TContext, TUser, TRole, TPermission, TApiKey> : IUserService
    where TContext : DbContext
    where TUser : IdentityUser, new()
    where TRole : IdentityRole, new()
    where TPermission : class, new()
    where TApiKey : class, new()
{
    /// <summary>
    /// Every data operation in the class goes through this repository; the converters below adapt
    /// its entity types to and from the core models.
    /// </summary>
    protected readonly IZallelorAuthRepository<TContext, TUser, TRole, TPermission, TApiKey> repository;
    protected readonly UserManager<TUser> userManager;

    public UserService(
        IZallelorAuthRepository<TContext, TUser, TRole, TPermission, TApiKey> repository,
        UserManager<TUser> userManager)
    {
        this.repository = repository;
        this.userManager = userManager;
    }

    public async Task<ZallelorUser?> FindByIdAsync(string userId)
    {
        var user = await repository.GetUserByIdAsync(userId);
        // Missing users come back as null because ConvertToZallelorUser passes null through.
        return ConvertToZallelorUser(user);
    }

    public async Task<ZallelorUser?> FindByNameAsync(string userName)
    {
        var user = await repository.GetUserByUsernameAsync(userName);
        return ConvertToZallelorUser(user);
    }

    public async Task<ZallelorUser?> FindByEmailAsync(string email)
    {
        var user = await repository.GetUserByEmailAsync(email);
        return ConvertToZallelorUser(user);
    }

    public async Task<bool> CreateAsync(ZallelorUser user, string password)
    {
        // When TUser is ZallelorUser the same object is passed on, so changes the repository makes
        // to it are visible to the caller.
        var tUser = ConvertFromZallelorUser(user);
        // A failed create is reported only as false; the repository's error details are dropped
        // here, unlike in CreateApiKeyAsync.
        var result = await repository.CreateUserAsync(tUser, password);
        return result.Succeeded;
    }

    public async Task<bool> UpdateAsync(ZallelorUser user)
    {
        var tUser = ConvertFromZallelorUser(user);
        var result = await repository.UpdateUserAsync(tUser);
        return result.Succeeded;
    }

    public async Task<bool> DeleteAsync(string userId)
    {
        var result = await repository.DeleteUserAsync(userId);
        return result.Succeeded;
    }

    public async Task<bool> AddToRoleAsync(string userId, string roleName)
    {
        var result = await repository.AssignRoleToUserAsync(userId, roleName);
        return result.Succeeded;
    }

    public async Task<bool> RemoveFromRoleAsync(string userId, string roleName)
    {
        var result = await repository.RemoveRoleFromUserAsync(userId, roleName);
        return result.Succeeded;
    }

    public async Task<bool> AddPermissionAsync(string userId, int permissionId)
    {
        var result = await repository.AssignPermissionToUserAsync(userId, permissionId);
        return result.Succeeded;
    }

    public async Task<bool> AddPermissionByNameAsync(string userId, string permissionName)
    {
        var permission = await repository.GetPermissionByNameAsync(permissionName);
        if (permission == null) return false;

        // TPermission has no compile-time Id member, so the id is read by name; a type without a
        // public Id throws instead of returning false.
        var idProperty = typeof(TPermission).GetProperty("Id");
        if (idProperty == null)
        {
            throw new InvalidOperationException("TPermission must have an Id property");
        }

        // The value is unboxed straight to int, so an Id of any other type, such as long or Guid,
        // throws InvalidCastException.
        var permissionId = (int)idProperty.GetValue(permission)!;
        var result = await repository.AssignPermissionToUserAsync(userId, permissionId);
        return result.Succeeded;
    }

    public async Task<bool> RemovePermissionAsync(string userId, int permissionId)
    {
        var result = await repository.RemovePermissionFromUserAsync(userId, permissionId);
        return result.Succeeded;
    }

    public async Task<bool> RemovePermissionByNameAsync(string userId, string permissionName)
    {
        var permission = await repository.GetPermissionByNameAsync(permissionName);
        if (permission == null) return false;

        var idProperty = typeof(TPermission).GetProperty("Id");
        if (idProperty == null)
        {
            throw new InvalidOperationException("TPermission must have an Id property");
        }

        // This follows the same lookup as AddPermissionByNameAsync: an unknown name gives false,
        // and a missing or non-int Id throws.
        var permissionId = (int)idProperty.GetValue(permission)!;
        var result = await repository.RemovePermissionFromUserAsync(userId, permissionId);
        return result.Succeeded;
    }

    public async Task<List<string>> GetRolesAsync(string userId)
    {
        var roles = await repository.GetUserRolesAsync(userId);
        // Role names pass through unchanged, so a role stored without a name shows up as a null
        // entry despite the null-forgiving operator.
        return roles.Select(r => r.Name!).ToList();
    }

    public async Task<List<ZallelorPermission>> GetPermissionsAsync(string userId)
    {
        var userPermissions = await repository.GetUserPermissionsAsync(userId);
        return userPermissions.Select(ConvertToZallelorPermission).ToList();
    }

    public async Task<List<ZallelorPermission>> GetEffectivePermissionsAsync(string userId)
    {
        // Direct permissions plus those of each of the user's roles, each permission once.
        var userPermissions = (await repository.GetUserPermissionsAsync(userId)).ToList();
        // Each role costs one more repository call, so a user with three roles makes five calls in
        // all.
        foreach (var role in await repository.GetUserRolesAsync(userId))
        {
            userPermissions.AddRange(await repository.GetRolePermissionsAsync(role.Id));
        }
        // DistinctBy keeps the first item for each Id, and direct permissions were added first.
        // Example: direct {1} plus a role with {1, 2} gives ids 1 and 2, with 1 taken from the
        // direct list.
        return userPermissions.Select(ConvertToZallelorPermission).DistinctBy(p => p.Id).ToList();
    }

    public async Task<List<ZallelorUser>> GetAllUsersAsync(int limit = 100, int offset = 0)
    {
        // The repository takes offset before limit, the reverse of this method's parameters; the
        // defaults return the first 100 users.
        var users = await repository.GetUsersAsync(offset, limit);
        return users.Select(ConvertToZallelorUser).ToList();
    }

    public async Task<ZallelorApiKey> CreateApiKeyAsync(string userId, string name, DateTimeOffset? expiresAt = null)
    {
        // The plain key exists only in this method and in the returned object; the repository is
        // given only its hash.
        var keyString = GenerateSecureApiKey();
        var keyHash = HashApiKey(keyString);

        var apiKey = new TApiKey();
        
        // Set properties via reflection
        // SetProperty skips names the key type lacks or cannot write, so a custom key type without
        // one of these properties is saved without that value and no error is raised.
        SetProperty(apiKey, "Name", name);
        SetProperty(apiKey, "KeyHash", keyHash);
        SetProperty(apiKey, "UserId", userId);
        SetProperty(apiKey, "ExpiresAt", expiresAt);
        SetProperty(apiKey, "KeyType", ApiKeyType.UserAssociated);
        SetProperty(apiKey, "CreatedAt", DateTimeOffset.UtcNow);
        SetProperty(apiKey, "IsActive", true);

        // All properties must be set before this call, because the entity is persisted as it
        // stands.
        var result = await repository.CreateApiKeyAsync(apiKey);
        if (!result.Succeeded)
        {
            // Unlike the bool-returning methods, a failed create throws, with every repository
            // error description joined into the message.
            throw new Exception($"Failed to create API key: {string.Join(", ", result.Errors.Select(e => e.Description))}");
        }

        var zallelorApiKey = ConvertToZallelorApiKey(apiKey);
        // This is set after the save, so the returned object is the only place the caller can read
        // the usable key.
        zallelorApiKey.PlainTextKey = keyString; // Set the plain text key for viewing
        
        return zallelorApiKey;
    }

    public async Task<bool> DeleteApiKeyAsync(int apiKeyId)
    {
        var result = await repository.DeleteApiKeyAsync(apiKeyId);
        return result.Succeeded;
    }

    public async Task<List<ZallelorApiKey>> GetApiKeysAsync(string userId)
    {
        var apiKeys = await repository.GetUserApiKeysAsync(userId);
        return apiKeys.Select(ConvertToZallelorApiKey).ToList();
    }

    public async Task<ZallelorApiKey?> ValidateApiKeyAsync(string apiKey)
    {
        // BCrypt hashes are salted, so the stored hash cannot be recomputed from the candidate for
        // a lookup; every stored key is loaded and checked in turn.
        var allKeys = await repository.GetAllApiKeysAsync();
        
        foreach (var storedKey in allKeys)
        {
            // GetProperty throws if the key type lacks IsActive, KeyHash or ExpiresAt, and the
            // casts require bool, string and DateTimeOffset? values.
            var isActive = (bool)GetProperty(storedKey, "IsActive")!;
            var expiresAt = (DateTimeOffset?)GetProperty(storedKey, "ExpiresAt");
            
            // Inactive and expired keys are skipped before the costly hash check; a key with no
            // ExpiresAt never expires.
            if (!isActive || (expiresAt.HasValue && expiresAt.Value < DateTimeOffset.UtcNow))
                continue;

            var keyHash = (string)GetProperty(storedKey, "KeyHash")!;
            
            // Verify the provided key against the stored hash (BCrypt)
            if (BCrypt.Net.BCrypt.Verify(apiKey, keyHash))
            {
                // Update LastUsedAt
                SetProperty(storedKey, "LastUsedAt", DateTimeOffset.UtcNow);
                // LastUsedAt is written only when the key type has a writable property of that
                // name; the update runs in either case.
                await repository.UpdateApiKeyAsync(storedKey);
                
                // The first matching key wins, so later stored keys are never checked once one
                // verifies.
                return ConvertToZallelorApiKey(storedKey);
            }
        }

        return null;
    }

    public string HashApiKey(string apiKey)
    {
        // A new random salt is drawn on each call, so hashing the same key twice gives different
        // strings, and only BCrypt.Verify can compare them.
        return BCrypt.Net.BCrypt.HashPassword(apiKey);
    }

    // Helper methods for conversion between entity types and Core models
    protected string GenerateSecureApiKey()
    {
        // Generate a cryptographically secure random API key
        var bytes = new byte[32];
        // 32 random bytes give 256 bits taken from the cryptographic generator.
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
        }
        // 32 bytes encode to 44 Base64 characters ending in one '='; swapping '/' and '+' and
        // dropping the padding leaves a 43-character string that is safe in URLs.
        return Convert.ToBase64String(bytes).Replace("/", "_").Replace("+", "-").Replace("=", "");
    }

    /// <summary>
    /// A null entity yields null, which is how the Find methods report a user that is missing.
    /// </summary>
    protected ZallelorUser? ConvertToZallelorUser(TUser? user)
    {
        if (user == null) return null;
        
        // If TUser is already ZallelorUser, return it
        if (user is ZallelorUser zallelorUser)
            return zallelorUser;

        // Otherwise, create a new ZallelorUser from the TUser properties
        return new ZallelorUser
        {
            Id = user.Id,
            UserName = user.UserName,
            Email = user.Email,
            PhoneNumber = user.PhoneNumber,
            EmailConfirmed = user.EmailConfirmed,
            PhoneNumberConfirmed = user.PhoneNumberConfirmed,
            TwoFactorEnabled = user.TwoFactorEnabled,
            LockoutEnabled = user.LockoutEnabled,
            LockoutEnd = user.LockoutEnd,
            AccessFailedCount = user.AccessFailedCount
        };
    }

    /// <summary>
    /// When a new TUser is built, only the fields copied below are set; fields such as PasswordHash
    /// and SecurityStamp keep the defaults of new TUser.
    /// </summary>
    protected TUser ConvertFromZallelorUser(ZallelorUser user)
    {
        // If the ZallelorUser is already a TUser, return it
        if (user is TUser tUser)
            return tUser;

        // Otherwise we need to create a TUser
        var newUser = new TUser();
        newUser.Id = user.Id;
        newUser.UserName = user.UserName;
        newUser.Email = user.Email;
        newUser.PhoneNumber = user.PhoneNumber;
        newUser.EmailConfirmed = user.EmailConfirmed;
        newUser.PhoneNumberConfirmed = user.PhoneNumberConfirmed;
        newUser.TwoFactorEnabled = user.TwoFactorEnabled;
        newUser.LockoutEnabled = user.LockoutEnabled;
        newUser.LockoutEnd = user.LockoutEnd;
        newUser.AccessFailedCount = user.AccessFailedCount;
        
        return newUser;
    }

    /// <summary>
    /// Properties the permission type lacks are left at their ZallelorPermission defaults, since
    /// CopyProperty skips them silently.
    /// </summary>
    protected ZallelorPermission ConvertToZallelorPermission(TPermission permission)
    {
        // If TPermission is already ZallelorPermission, return it
        if (permission is ZallelorPermission zallelorPermission)
            return zallelorPermission;

        // Otherwise, create a new ZallelorPermission from the TPermission properties
        var converted = new ZallelorPermission();
        
        // Copy common properties via reflection
        CopyProperty(permission, converted, "Id");
        CopyProperty(permission, converted, "Name");
        CopyProperty(permission, converted, "Description");
        
        return converted;
    }

    /// <summary>
    /// The copy leaves PlainTextKey unset, so keys read back from storage never expose a usable
    /// key.
    /// </summary>
    protected ZallelorApiKey ConvertToZallelorApiKey(TApiKey apiKey)
    {
        // If TApiKey is already ZallelorApiKey, return it
        if (apiKey is ZallelorApiKey zallelorApiKey)
            return zallelorApiKey;

        // Otherwise, create a new ZallelorApiKey from the TApiKey properties
        var converted = new ZallelorApiKey();
        
        // Copy properties via reflection
        CopyProperty(apiKey, converted, "Id");
        CopyProperty(apiKey, converted, "Name");
        CopyProperty(apiKey, converted, "KeyHash");
        CopyProperty(apiKey, converted, "UserId");
        CopyProperty(apiKey, converted, "ExpiresAt");
        CopyProperty(apiKey, converted, "KeyType");
        CopyProperty(apiKey, converted, "CreatedAt");
        CopyProperty(apiKey, converted, "LastUsedAt");
        CopyProperty(apiKey, converted, "IsActive");
        
        return converted;
    }

    /// <summary>
    /// Names the type lacks, or cannot write, are ignored; a value of the wrong type still makes
    /// SetValue throw ArgumentException.
    /// </summary>
    protected void SetProperty<T>(object obj, string propertyName, T value)
    {
        var property = obj.GetType().GetProperty(propertyName);
        if (property != null && property.CanWrite)
        {
            property.SetValue(obj, value);
        }
    }

    /// <summary>
    /// Unlike SetProperty and CopyProperty, a missing property is an error here, because the values
    /// it reads drive validation.
    /// </summary>
    protected object? GetProperty(object obj, string propertyName)
    {
        var property = obj.GetType().GetProperty(propertyName);
        if (property != null)
        {
            return property.GetValue(obj);
        }
        // Reaching this line means the property name was not found on the runtime type.
        throw new InvalidOperationException($"Property {propertyName} not found on {obj.GetType().Name}");
    }

    /// <summary>
    /// Both sides are looked up on their runtime types, and the copy is skipped if either lacks the
    /// name or the destination is read-only.
    /// </summary>
    protected void CopyProperty(object source, object destination, string propertyName)
    {
        var sourceProperty = source.GetType().GetProperty(propertyName);
        var destProperty = destination.GetType().GetProperty(propertyName);
        
        if (sourceProperty != null && destProperty != null && destProperty.CanWrite)
        {
            var value = sourceProperty.GetValue(source);
            // The value is assigned without conversion, so a property of the same name but a
            // different type throws ArgumentException.
            destProperty.SetValue(destination, value);
        }
    }
}

/// <summary>
/// Non-generic UserService using the default entity types
/// </summary>
public class UserService : UserService<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>, IUserService
{
    /// <summary>
    /// With every type argument set to a core model, all the converters take their pass-through
    /// branch and return the same object.
    /// </summary>
    public UserService(
        IZallelorAuthRepository<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey> repository,
        UserManager<ZallelorUser> userManager)
        : base(repository, userManager)
    {
    }
}

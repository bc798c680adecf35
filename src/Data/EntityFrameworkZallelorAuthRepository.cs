using System.Linq.Expressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Zallelor.Auth.Core.Entities;

namespace Zallelor.Auth.Data;

/// <summary>
/// Provides an implementation of the <see cref="IZallelorAuthRepository{TContext,TUser,TRole,TPermission,TApiKey}"/>  
/// interface using Entity Framework Core.
/// </summary>
/// <typeparam name="TContext">The type of the database context.</typeparam>
/// <typeparam name="TUser">The type of user entity.</typeparam>
/// <typeparam name="TRole">The type of role entity.</typeparam>
/// <typeparam name="TPermission">The type of permission entity.</typeparam>
/// <typeparam name="TApiKey">The type of API key entity.</typeparam>
public class EntityFrameworkZallelorAuthRepository<TContext, TUser, TRole, TPermission, TApiKey>
	: IZallelorAuthRepository<TContext, TUser, TRole, TPermission, TApiKey>
	where TContext : DbContext
	where TUser : IdentityUser, new()
	where TRole : IdentityRole, new()
	where TPermission : class, new()
	where TApiKey : class, new()
{
	private readonly TContext context;
	private readonly UserManager<TUser> userManager;
	private readonly RoleManager<TRole> roleManager;

	/// <summary>
	/// Initializes a new instance of <see cref="EntityFrameworkZallelorAuthRepository{TContext,TUser,TRole,TPermission,TApiKey}"/>.
	/// </summary>
	/// <param name="context">The database context.</param>
	/// <param name="userManager">The user manager.</param>
	/// <param name="roleManager">The role manager.</param>
	public EntityFrameworkZallelorAuthRepository(
		TContext context,
		UserManager<TUser> userManager,
		RoleManager<TRole> roleManager)
	{
		this.context = context;
		this.userManager = userManager;
		this.roleManager = roleManager;
	}

	// User operations
	/// <summary>
	/// Gets the user by id async.
	/// </summary>
	/// <param name="userId">The user id.</param>
	/// <returns>
	/// The task object containing the <c>TUser</c> object.
	/// </returns>
	public async Task<TUser> GetUserByIdAsync(string userId)
	{
		return await userManager.FindByIdAsync(userId);
	}

	/// <summary>
	/// Gets the user by username async.
	/// </summary>
	/// <param name="username">The username.</param>
	/// <returns>
	/// The task object containing the <c>TUser</c> object.
	/// </returns>
	public async Task<TUser> GetUserByUsernameAsync(string username)
	{
		return await userManager.FindByNameAsync(username);
	}

	/// <summary>
	/// Gets the user by email async.
	/// </summary>
	/// <param name="email">The email.</param>
	/// <returns>
	/// The task object containing the <c>TUser</c> object.
	/// </returns>
	public async Task<TUser> GetUserByEmailAsync(string email)
	{
		return await userManager.FindByEmailAsync(email);
	}

	/// <summary>
	/// Gets the user async.
	/// </summary>
	/// <param name="predicate">The predicate.</param>
	/// <returns>
	/// The task object containing the <c>TUser</c> object.
	/// </returns>
	public async Task<TUser> GetUser(Expression<Func<TUser, bool>> predicate)
	{
		// The lookup goes through GetUsersAsync with take 1, so when several users match, the one
		// with the lowest UserName is returned. When none match, the result is null.
		var users = await GetUsersAsync(take: 1, predicate: predicate);
		return users.FirstOrDefault();
	}
	/// <summary>
	/// Gets a list of users with pagination support and optional filtering.
	/// </summary>
	/// <param name="skip">The number of records for pagination.</param>
	/// <param name="take">The number of records for pagination.</param>
	/// <param name="predicate">The predicate.</param>
	/// <returns>
	/// A task object containing users.
	/// </returns>
	public async Task<IEnumerable<TUser>> GetUsersAsync(int skip = 0, int take = 10, Expression<Func<TUser, bool>> predicate = null)
	{
		// The predicate is added to the IQueryable, so it runs as part of the database query
		// rather than in memory. It must be an expression the EF Core provider can translate, or
		// ToListAsync throws.
		var query = userManager.Users;

		if (predicate != null)
		{
			query = query.Where(predicate);
		}


		// The order is fixed before Skip and Take so that pages stay stable between calls. Without
		// it the database may return rows in any order, and pages could overlap or miss users. For
		// example, skip 20 and take 10 returns the 21st to 30th users by UserName.
		return await query
			.OrderBy(u => u.UserName) // Ensure consistent ordering
			.Skip(skip)
			.Take(take)
			.ToListAsync();
	}
	/// <summary>
	/// Gets the user count async.
	/// </summary>
	/// <param name="predicate">The predicate.</param>
	/// <returns>
	/// The task object containing the integer value.
	/// </returns>
	public async Task<int> GetUserCountAsync(Expression<Func<TUser, bool>> predicate = null)
	{
		var query = userManager.Users;

		if (predicate != null)
		{
			query = query.Where(predicate);
		}

		// This counts every match, with no paging. Use it with the same predicate as GetUsersAsync
		// to size the pages: 45 matching users with take 10 gives 5 pages.
		return await query.CountAsync();
	}

	/// <summary>
	/// Creates the user async.
	/// </summary>
	/// <param name="user">The user.</param>
	/// <param name="password">The password.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> CreateUserAsync(TUser user, string password)
	{
		return await userManager.CreateAsync(user, password);
	}

	/// <summary>
	/// Updates the user async.
	/// </summary>
	/// <param name="user">The user.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> UpdateUserAsync(TUser user)
	{
		return await userManager.UpdateAsync(user);
	}

	/// <summary>
	/// Deletes the user async.
	/// </summary>
	/// <param name="userId">The user id.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> DeleteUserAsync(string userId)
	{
		// The user is looked up first so that an unknown id returns a UserNotFound failure rather
		// than passing null to DeleteAsync.
		var user = await userManager.FindByIdAsync(userId);
		if (user == null)
		{
			return IdentityResult.Failed(new IdentityError
			{
				Code = "UserNotFound",
				Description = "User not found."
			});
		}

		return await userManager.DeleteAsync(user);
	}


	// Role operations  
	/// <summary>
	/// Gets the role by id async.
	/// </summary>
	/// <param name="roleId">The role id.</param>
	/// <returns>
	/// The task object containing the <c>TRole</c> object.
	/// </returns>
	public async Task<TRole> GetRoleByIdAsync(string roleId)
	{
		return await roleManager.FindByIdAsync(roleId);
	}

	/// <summary>
	/// Gets the role by name async.
	/// </summary>
	/// <param name="roleName">The role name.</param>
	/// <returns>
	/// The task object containing the <c>TRole</c> object.
	/// </returns>
	public async Task<TRole> GetRoleByNameAsync(string roleName)
	{
		return await roleManager.FindByNameAsync(roleName);
	}

	/// <summary>
	/// Gets the roles async.
	/// </summary>
	/// <param name="predicate">The predicate.</param>
	/// <returns>
	/// The task object containing the <c> IEnumerable<TRole></TRole></c> object.
	/// </returns>
	public async Task<IEnumerable<TRole>> GetRolesAsync(Expression<Func<TRole, bool>> predicate = null)
	{
		var query = roleManager.Roles;

		if (predicate != null)
		{
			query = query.Where(predicate);
		}

		return await query.ToListAsync();
	}

	/// <summary>
	/// Creates the role async.
	/// </summary>
	/// <param name="role">The role.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> CreateRoleAsync(TRole role)
	{
		return await roleManager.CreateAsync(role);
	}

	/// <summary>
	/// Updates the role async.
	/// </summary>
	/// <param name="role">The role.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> UpdateRoleAsync(TRole role)
	{
		return await roleManager.UpdateAsync(role);
	}

	/// <summary>
	/// Deletes the role async.
	/// </summary>
	/// <param name="roleId">The role id.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> DeleteRoleAsync(string roleId)
	{
		// The role is looked up first so that an unknown id returns a RoleNotFound failure rather
		// than passing null to DeleteAsync.
		var role = await roleManager.FindByIdAsync(roleId);
		if (role == null)
		{
			return IdentityResult.Failed(new IdentityError
			{
				Code = "RoleNotFound",
				Description = "Role not found."
			});
		}

		return await roleManager.DeleteAsync(role);
	}

	// Permission operations
	/// <summary>
	/// Gets the permission by id async.
	/// </summary>
	/// <param name="permissionId">The permission id.</param>
	/// <returns>
	/// The task object containing the <c>TPermission</c> object.
	/// </returns>
	public async Task<TPermission> GetPermissionByIdAsync(int permissionId)
	{
		// FindAsync checks entities the context already tracks before it queries the database. The
		// int key must match the key type mapped for TPermission, or EF Core throws.
		return await context.Set<TPermission>().FindAsync(permissionId);
	}

	/// <summary>
	/// Gets the permission by name async.
	/// </summary>
	/// <param name="permissionName">The permission name.</param>
	/// <returns>
	/// The task object containing the <c>TPermission</c> object.
	/// </returns>
	public async Task<TPermission> GetPermissionByNameAsync(string permissionName)
	{
		// EF.Property lets the query read a Name column even though TPermission is only
		// constrained to class. The model must map a string property called Name. If several rows
		// share a name, only the first one the database returns comes back.
		return await context.Set<TPermission>()
			.FirstOrDefaultAsync(p => EF.Property<string>(p, "Name") == permissionName);
	}

	/// <summary>
	/// Gets the permissions async.
	/// </summary>
	/// <param name="predicate">The predicate.</param>
	/// <returns>
	/// The task object containing the <c> IEnumerable<TPermission></TPermission></c> object.
	/// </returns>
	public async Task<IEnumerable<TPermission>> GetPermissionsAsync(Expression<Func<TPermission, bool>> predicate = null)
	{
		// AsQueryable gives the variable the IQueryable type, so the optional Where below can be
		// assigned back to it.
		var query = context.Set<TPermission>().AsQueryable();

		if (predicate != null)
		{
			query = query.Where(predicate);
		}

		return await query.ToListAsync();
	}

	/// <summary>
	/// Creates the permission async.
	/// </summary>
	/// <param name="permission">The permission.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> CreatePermissionAsync(TPermission permission)
	{
		try
		{
			// Add and save run together, and any exception, such as a constraint violation,
			// becomes a failed result whose description is the exception message. Callers
			// therefore check the result rather than catching exceptions.
			await context.Set<TPermission>().AddAsync(permission);
			await context.SaveChangesAsync();
			return IdentityResult.Success;
		}
		catch (Exception ex)
		{
			return IdentityResult.Failed(new IdentityError
			{
				Code = "PermissionCreationFailed",
				Description = ex.Message
			});
		}
	}

	/// <summary>
	/// Updates the permission async.
	/// </summary>
	/// <param name="permission">The permission.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> UpdatePermissionAsync(TPermission permission)
	{
		try
		{
			// Update attaches the entity if it is not tracked and marks every property as
			// modified, so all columns are written. If the context already tracks another instance
			// with the same key, Update throws, and this is reported as PermissionUpdateFailed.
			context.Set<TPermission>().Update(permission);
			await context.SaveChangesAsync();
			return IdentityResult.Success;
		}
		catch (Exception ex)
		{
			return IdentityResult.Failed(new IdentityError
			{
				Code = "PermissionUpdateFailed",
				Description = ex.Message
			});
		}
	}

	/// <summary>
	/// Deletes the permission async.
	/// </summary>
	/// <param name="permissionId">The permission id.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> DeletePermissionAsync(int permissionId)
	{
		try
		{
			// The entity is loaded through the context so that it is tracked, which Remove needs.
			// A missing id returns PermissionNotFound before anything is changed.
			var permission = await GetPermissionByIdAsync(permissionId);
			if (permission == null)
			{
				return IdentityResult.Failed(new IdentityError
				{
					Code = "PermissionNotFound",
					Description = "Permission not found."
				});
			}

			context.Set<TPermission>().Remove(permission);
			await context.SaveChangesAsync();
			return IdentityResult.Success;
		}
		catch (Exception ex)
		{
			return IdentityResult.Failed(new IdentityError
			{
				Code = "PermissionDeletionFailed",
				Description = ex.Message
			});
		}
	}

	/// <summary>
	/// Gets the role permissions async.
	/// </summary>
	/// <param name="roleId">The role id.</param>
	/// <returns>
	/// The task object containing the <c> IEnumerable<TPermission></TPermission></c> object.
	/// </returns>
	public async Task<IEnumerable<TPermission>> GetRolePermissionsAsync(string roleId)
	{
		var rolePermissionType = typeof(TPermission).GetProperty("Roles") != null;

		if (rolePermissionType)
		{
			return await context.Set<TPermission>()
				.Where(p => EF.Property<IEnumerable<TRole>>(p, "Roles").Any(r => EF.Property<string>(r, "Id") == roleId))
				.ToListAsync();
		}
		else
		{
			return (await context.Set<ZallelorRolePermission>()
				.Where(rp => rp.RoleId == roleId)
				.Select(rp => rp.Permission)
				.ToListAsync()).Cast<TPermission>();
		}
	}

	/// <summary>
	/// Gets the user roles async.
	/// </summary>
	/// <param name="userId">The user id.</param>
	/// <returns>
	/// The task object containing the <c> IEnumerable<TRole></TRole></c>.
	/// </returns>
	public async Task<IEnumerable<TRole>> GetUserRolesAsync(string userId)
	{
		// An unknown user gives an empty list, not a failure, so callers cannot tell an unknown
		// user from a user with no roles.
		var user = await userManager.FindByIdAsync(userId);
		if (user == null)
		{
			return Enumerable.Empty<TRole>();
		}

		// GetRolesAsync returns role names only. Each name is turned into an entity with a
		// separate lookup, which means one query per role, and names with no matching role are
		// left out.
		var roleNames = await userManager.GetRolesAsync(user);
		var roles = new List<TRole>();

		foreach (var roleName in roleNames)
		{
			var role = await roleManager.FindByNameAsync(roleName);
			if (role != null)
			{
				roles.Add(role);
			}
		}

		return roles;
	}

	/// <summary>
	/// Assigns the role to user async.
	/// </summary>
	/// <param name="userId">The user id.</param>
	/// <param name="roleName">The role name.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> AssignRoleToUserAsync(string userId, string roleName)
	{
		var user = await userManager.FindByIdAsync(userId);
		if (user == null)
		{
			return IdentityResult.Failed(new IdentityError
			{
				Code = "UserNotFound",
				Description = "User not found."
			});
		}

		// The role is given by name, not by id. Identity returns a failed result when the user
		// already has the role.
		return await userManager.AddToRoleAsync(user, roleName);
	}

	/// <summary>
	/// Removes the role from user async.
	/// </summary>
	/// <param name="userId">The user id.</param>
	/// <param name="roleName">The role name.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> RemoveRoleFromUserAsync(string userId, string roleName)
	{
		var user = await userManager.FindByIdAsync(userId);
		if (user == null)
		{
			return IdentityResult.Failed(new IdentityError
			{
				Code = "UserNotFound",
				Description = "User not found."
			});
		}

		// The role is given by name, not by id. Identity returns a failed result when the user
		// does not have the role.
		return await userManager.RemoveFromRoleAsync(user, roleName);
	}

	/// <summary>
	/// Assigns the permission to role async.
	/// </summary>
	/// <param name="roleId">The role id.</param>
	/// <param name="permissionId">The permission id.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> AssignPermissionToRoleAsync(string roleId, int permissionId)
	{
		try
		{
			// The role is checked before the permission, so when both ids are unknown the result
			// is RoleNotFound.
			var role = await roleManager.FindByIdAsync(roleId);
			if (role == null)
			{
				return IdentityResult.Failed(new IdentityError
				{
					Code = "RoleNotFound",
					Description = "Role not found."
				});
			}

			var permission = await GetPermissionByIdAsync(permissionId);
			if (permission == null)
			{
				return IdentityResult.Failed(new IdentityError
				{
					Code = "PermissionNotFound",
					Description = "Permission not found."
				});
			}

			// An existing link is left as it is, so assigning twice is harmless.
			if (!await context.Set<ZallelorRolePermission>().AnyAsync(rp => rp.RoleId == roleId && rp.PermissionId == permissionId))
			{
				context.Add(new ZallelorRolePermission { RoleId = roleId, PermissionId = permissionId });
			}
			await context.SaveChangesAsync();
			return IdentityResult.Success;
		}
		catch (Exception ex)
		{
			return IdentityResult.Failed(new IdentityError
			{
				Code = "PermissionAssignmentFailed",
				Description = ex.Message
			});
		}
	}

	/// <summary>
	/// Removes the permission from role async.
	/// </summary>
	/// <param name="roleId">The role id.</param>
	/// <param name="permissionId">The permission id.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> RemovePermissionFromRoleAsync(string roleId, int permissionId)
	{
		try
		{
			context.RemoveRange(context.Set<ZallelorRolePermission>().Where(rp => rp.RoleId == roleId && rp.PermissionId == permissionId));
			await context.SaveChangesAsync();
			return IdentityResult.Success;
		}
		catch (Exception ex)
		{
			return IdentityResult.Failed(new IdentityError
			{
				Code = "PermissionRemovalFailed",
				Description = ex.Message
			});
		}
	}

	/// <summary>
	/// Gets the user permissions async.
	/// </summary>
	/// <param name="userId">The user id.</param>
	/// <returns>
	/// The task object containing the <c> IEnumerable<TPermission></TPermission></c>.
	/// </returns>
	public async Task<IEnumerable<TPermission>> GetUserPermissionsAsync(string userId)
	{
		// Only the permissions granted to the user directly; those of the user's roles come from
		// GetRolePermissionsAsync.
		return (await context.Set<ZallelorUserPermission>()
			.Where(up => up.UserId == userId)
			.Select(up => up.Permission)
			.ToListAsync()).Cast<TPermission>();
	}

	/// <summary>
	/// Assigns the permission to user async.
	/// </summary>
	/// <param name="userId">The user id.</param>
	/// <param name="permissionId">The permission id.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> AssignPermissionToUserAsync(string userId, int permissionId)
	{
		try
		{
			// The user is checked before the permission, so when both ids are unknown the result
			// is UserNotFound.
			var user = await userManager.FindByIdAsync(userId);
			if (user == null)
			{
				return IdentityResult.Failed(new IdentityError
				{
					Code = "UserNotFound",
					Description = "User not found."
				});
			}

			var permission = await GetPermissionByIdAsync(permissionId);
			if (permission == null)
			{
				return IdentityResult.Failed(new IdentityError
				{
					Code = "PermissionNotFound",
					Description = "Permission not found."
				});
			}

			if (!await context.Set<ZallelorUserPermission>().AnyAsync(up => up.UserId == userId && up.PermissionId == permissionId))
			{
				context.Add(new ZallelorUserPermission { UserId = userId, PermissionId = permissionId });
			}
			await context.SaveChangesAsync();
			return IdentityResult.Success;
		}
		catch (Exception ex)
		{
			return IdentityResult.Failed(new IdentityError
			{
				Code = "PermissionAssignmentFailed",
				Description = ex.Message
			});
		}
	}

	/// <summary>
	/// Removes the permission from user async.
	/// </summary>
	/// <param name="userId">The user id.</param>
	/// <param name="permissionId">The permission id.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> RemovePermissionFromUserAsync(string userId, int permissionId)
	{
		try
		{
			context.RemoveRange(context.Set<ZallelorUserPermission>().Where(up => up.UserId == userId && up.PermissionId == permissionId));
			await context.SaveChangesAsync();
			return IdentityResult.Success;
		}
		catch (Exception ex)
		{
			return IdentityResult.Failed(new IdentityError
			{
				Code = "PermissionRemovalFailed",
				Description = ex.Message
			});
		}
	}

	// API Key operations
	/// <summary>
	/// Gets the api key by id async.
	/// </summary>
	/// <param name="apiKeyId">The api key id.</param>
	/// <returns>
	/// The task object containing the <c>TApiKey</c> object.
	/// </returns>
	public async Task<TApiKey> GetApiKeyByIdAsync(int apiKeyId)
	{
		// FindAsync checks tracked entities before it queries the database. The int key must match
		// the key type mapped for TApiKey.
		return await context.Set<TApiKey>().FindAsync(apiKeyId);
	}

	/// <summary>
	/// Gets the user api keys async.
	/// </summary>
	/// <param name="userId">The user id.</param>
	/// <param name="predicate">The predicate.</param>
	/// <returns>
	/// The task object containing the <c> IEnumerable<TApiKey></TApiKey></c> object.
	/// </returns>
	public async Task<IEnumerable<TApiKey>> GetUserApiKeysAsync(string userId, Expression<Func<TApiKey, bool>> predicate = null)
	{
		// The UserId filter is applied first, so the optional predicate can only narrow the set to
		// this user's keys and never widen it. The model must map a string property called UserId.
		var query = context.Set<TApiKey>()
			.Where(k => EF.Property<string>(k, "UserId") == userId);

		if (predicate != null)
		{
			query = query.Where(predicate);
		}

		return await query.ToListAsync();
	}

	/// <summary>
	/// Gets the all api keys async.
	/// </summary>
	/// <param name="predicate">The predicate.</param>
	/// <returns>
	/// The task object containing the <c> IEnumerable<TApiKey></TApiKey></c> object.
	/// </returns>
	public async Task<IEnumerable<TApiKey>> GetAllApiKeysAsync(Expression<Func<TApiKey, bool>> predicate = null)
	{
		// AsQueryable gives the variable the IQueryable type, so the optional Where below can be
		// assigned back to it.
		var query = context.Set<TApiKey>().AsQueryable();

		if (predicate != null)
		{
			query = query.Where(predicate);
		}

		return await query.ToListAsync();
	}
	/// <summary>
	/// Gets the api keys by type async.
	/// </summary>
	/// <param name="keyType">The key type.</param>
	/// <param name="predicate">The predicate.</param>
	/// <returns>
	/// The task object containing the <c> IEnumerable<TApiKey></TApiKey></c>.
	/// </returns>
	public async Task<IEnumerable<TApiKey>> GetApiKeysByTypeAsync(ApiKeyType keyType, Expression<Func<TApiKey, bool>> predicate = null)
	{
		// KeyType must be mapped as an ApiKeyType property. The optional predicate only narrows
		// the set to keys of this type.
		var query = context.Set<TApiKey>()
			.Where(k => EF.Property<ApiKeyType>(k, "KeyType") == keyType);

		if (predicate != null)
		{
			query = query.Where(predicate);
		}

		return await query.ToListAsync();
	}

	/// <summary>
	/// Creates the api key async.
	/// </summary>
	/// <param name="apiKey">The api key.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> CreateApiKeyAsync(TApiKey apiKey)
	{
		try
		{
			await context.Set<TApiKey>().AddAsync(apiKey);
			await context.SaveChangesAsync();
			return IdentityResult.Success;
		}
		catch (Exception ex)
		{
			return IdentityResult.Failed(new IdentityError
			{
				Code = "ApiKeyCreationFailed",
				Description = ex.Message
			});
		}
	}

	/// <summary>
	/// Updates the api key async.
	/// </summary>
	/// <param name="apiKey">The api key.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> UpdateApiKeyAsync(TApiKey apiKey)
	{
		try
		{
			// Update marks every property as modified, so all columns are written. If another
			// tracked instance has the same key, it throws, and this is reported as
			// ApiKeyUpdateFailed.
			context.Set<TApiKey>().Update(apiKey);
			await context.SaveChangesAsync();
			return IdentityResult.Success;
		}
		catch (Exception ex)
		{
			return IdentityResult.Failed(new IdentityError
			{
				Code = "ApiKeyUpdateFailed",
				Description = ex.Message
			});
		}
	}

	/// <summary>
	/// Deletes the api key async.
	/// </summary>
	/// <param name="apiKeyId">The api key id.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> DeleteApiKeyAsync(int apiKeyId)
	{
		try
		{
			// The key is loaded through the context so that it is tracked for Remove. A missing id
			// returns ApiKeyNotFound before anything is changed.
			var apiKey = await GetApiKeyByIdAsync(apiKeyId);
			if (apiKey == null)
			{
				return IdentityResult.Failed(new IdentityError
				{
					Code = "ApiKeyNotFound",
					Description = "API key not found."
				});
			}

			context.Set<TApiKey>().Remove(apiKey);
			await context.SaveChangesAsync();
			return IdentityResult.Success;
		}
		catch (Exception ex)
		{
			return IdentityResult.Failed(new IdentityError
			{
				Code = "ApiKeyDeletionFailed",
				Description = ex.Message
			});
		}
	}

	/// <summary>
	/// Assigns the role to api key async.
	/// </summary>
	/// <param name="apiKeyId">The api key id.</param>
	/// <param name="roleId">The role id.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> AssignRoleToApiKeyAsync(int apiKeyId, string roleId)
	{
		if (!await context.Set<ZallelorApiKeyRole>().AnyAsync(ar => ar.ApiKeyId == apiKeyId && ar.RoleId == roleId))
		{
			context.Add(new ZallelorApiKeyRole { ApiKeyId = apiKeyId, RoleId = roleId });
			await context.SaveChangesAsync();
		}
		return IdentityResult.Success;
	}

	/// <summary>
	/// Removes the role from api key async.
	/// </summary>
	/// <param name="apiKeyId">The api key id.</param>
	/// <param name="roleId">The role id.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> RemoveRoleFromApiKeyAsync(int apiKeyId, string roleId)
	{
		await context.Set<ZallelorApiKeyRole>().Where(ar => ar.ApiKeyId == apiKeyId && ar.RoleId == roleId).ExecuteDeleteAsync();
		return IdentityResult.Success;
	}

	/// <summary>
	/// Gets the api key roles async.
	/// </summary>
	/// <param name="apiKeyId">The api key id.</param>
	/// <returns>
	/// The task object containing the <c> IEnumerable<TRole></TRole></c>.
	/// </returns>
	public async Task<IEnumerable<TRole>> GetApiKeyRolesAsync(int apiKeyId)
	{
		return (await context.Set<ZallelorApiKeyRole>()
			.Where(ar => ar.ApiKeyId == apiKeyId)
			.Select(ar => ar.Role)
			.ToListAsync()).Cast<TRole>();
	}

	/// <summary>
	/// Assigns the permission to api key async.
	/// </summary>
	/// <param name="apiKeyId">The api key id.</param>
	/// <param name="permissionId">The permission id.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> AssignPermissionToApiKeyAsync(int apiKeyId, int permissionId)
	{
		if (!await context.Set<ZallelorApiKeyPermission>().AnyAsync(ap => ap.ApiKeyId == apiKeyId && ap.PermissionId == permissionId))
		{
			context.Add(new ZallelorApiKeyPermission { ApiKeyId = apiKeyId, PermissionId = permissionId });
			await context.SaveChangesAsync();
		}
		return IdentityResult.Success;
	}

	/// <summary>
	/// Removes the permission from api key async.
	/// </summary>
	/// <param name="apiKeyId">The api key id.</param>
	/// <param name="permissionId">The permission id.</param>
	/// <returns>
	/// The task object containing the <c>IdentityResult</c> object.
	/// </returns>
	public async Task<IdentityResult> RemovePermissionFromApiKeyAsync(int apiKeyId, int permissionId)
	{
		await context.Set<ZallelorApiKeyPermission>().Where(ap => ap.ApiKeyId == apiKeyId && ap.PermissionId == permissionId).ExecuteDeleteAsync();
		return IdentityResult.Success;
	}

	/// <summary>
	/// Gets the api key permissions async.
	/// </summary>
	/// <param name="apiKeyId">The api key id.</param>
	/// <returns>
	/// The task object containing the <c> IEnumerable<TPermission></TPermission></c>.
	/// </returns>
	public async Task<IEnumerable<TPermission>> GetApiKeyPermissionsAsync(int apiKeyId)
	{
		return (await context.Set<ZallelorApiKeyPermission>()
			.Where(ap => ap.ApiKeyId == apiKeyId)
			.Select(ap => ap.Permission)
			.ToListAsync()).Cast<TPermission>();
	}
}

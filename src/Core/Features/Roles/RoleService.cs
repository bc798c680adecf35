/*
 * Manages roles and their permissions by delegating each call to the generic auth repository and
 * reducing its IdentityResult to a bool, so any error details are dropped. Values move between the
 * repository's TRole, TUser and TPermission types and the Zallelor entity types through the
 * conversion helpers. These helpers hand back the same instance when the runtime type already
 * matches and otherwise build a copy of a fixed set of fields. The name-based permission methods
 * first resolve the name to a permission and then read its integer Id by reflection before
 * assigning or removing. The closing non-generic subclass fixes all type arguments to the Zallelor
 * types, so every conversion there passes instances straight through.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Zallelor.Auth.Data;
using Zallelor.Auth.Data.Context;
using Zallelor.Auth.Core.Entities;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using System.Reflection;

namespace Zallelor.Auth.Core.Features.Roles
{
	/// <summary>
	/// Role service implementation for managing roles and their permissions
	/// </summary>
	public class RoleService<TContext, TUser, TRole, TPermission, TApiKey> : IRoleService
		where TContext : DbContext
		where TUser : IdentityUser, new()
		where TRole : IdentityRole, new()
		where TPermission : class, new()
		where TApiKey : class, new()
	{
		protected readonly IZallelorAuthRepository<TContext, TUser, TRole, TPermission, TApiKey> repository;
		protected readonly UserManager<TUser> userManager;
		protected readonly RoleManager<TRole> roleManager;
		public RoleService(
			IZallelorAuthRepository<TContext, TUser, TRole, TPermission, TApiKey> repository,
			UserManager<TUser> userManager,
			RoleManager<TRole> roleManager)
		{
			this.repository = repository;
			this.userManager = userManager;
			this.roleManager = roleManager;
		}

		public async Task<ZallelorRole?> FindByIdAsync(string roleId)
		{
			// A null result from the repository flows through ConvertToZallelorRole and comes back
			// as null.
			var role = await repository.GetRoleByIdAsync(roleId);
			return ConvertToZallelorRole(role);
		}

		public async Task<ZallelorRole?> FindByNameAsync(string roleName)
		{
			var role = await repository.GetRoleByNameAsync(roleName);
			return ConvertToZallelorRole(role);
		}

		public async Task<bool> CreateAsync(ZallelorRole role)
		{
			// When TRole is not ZallelorRole, the repository receives a new TRole copy, so changes
			// it makes to that object are not visible on the caller's role.
			var tRole = ConvertFromZallelorRole(role);
			var result = await repository.CreateRoleAsync(tRole);
			return result.Succeeded;
		}

		public async Task<bool> UpdateAsync(ZallelorRole role)
		{
			var tRole = ConvertFromZallelorRole(role);
			var result = await repository.UpdateRoleAsync(tRole);
			return result.Succeeded;
		}

		public async Task<bool> DeleteAsync(string roleId)
		{
			// Only the role id reaches the repository. Whether linked permissions or user links go
			// with the role is decided there.
			var result = await repository.DeleteRoleAsync(roleId);
			return result.Succeeded;
		}

		public async Task<bool> AddPermissionAsync(string roleId, int permissionId)
		{
			var result = await repository.AssignPermissionToRoleAsync(roleId, permissionId);
			return result.Succeeded;
		}

		public async Task<bool> AddPermissionByNameAsync(string roleId, string permissionName)
		{
			// An unknown permission name returns false without calling the repository's assign
			// method.
			var permission = await repository.GetPermissionByNameAsync(permissionName);
			if (permission == null)
			{
				return false;
			}
			
			// Assuming the permission type has an Id property
			var idProperty = typeof(TPermission).GetProperty("Id");
			if (idProperty == null)
			{
				throw new InvalidOperationException("TPermission must have an Id property");
			}
			
			// The unboxing cast requires Id to be an int. An Id of another type throws
			// InvalidCastException here, and a null value throws NullReferenceException.
			var permissionId = (int)idProperty.GetValue(permission);
			
			var result = await repository.AssignPermissionToRoleAsync(roleId, permissionId);
			return result.Succeeded;
		}

		public async Task<bool> RemovePermissionAsync(string roleId, int permissionId)
		{
			var result = await repository.RemovePermissionFromRoleAsync(roleId, permissionId);
			return result.Succeeded;
		}

		public async Task<bool> RemovePermissionByNameAsync(string roleId, string permissionName)
		{
			var permission = await repository.GetPermissionByNameAsync(permissionName);
			if (permission == null)
			{
				return false;
			}
			
			// Assuming the permission type has an Id property
			var idProperty = typeof(TPermission).GetProperty("Id");
			if (idProperty == null)
			{
				throw new InvalidOperationException("TPermission must have an Id property");
			}
			
			// The same Id lookup and int cast as in AddPermissionByNameAsync, with the same
			// exceptions for a non-int or null Id.
			var permissionId = (int)idProperty.GetValue(permission);
			
			var result = await repository.RemovePermissionFromRoleAsync(roleId, permissionId);
			return result.Succeeded;
		}

		public async Task<List<ZallelorPermission>> GetPermissionsAsync(string roleId)
		{
			var permissions = await repository.GetRolePermissionsAsync(roleId);
			// Each repository permission passes through ConvertToZallelorPermission, so for
			// foreign permission types only Id, Name and Description are filled.
			return permissions.Select(p => ConvertToZallelorPermission(p)).ToList();
		}

		public async Task<List<ZallelorRole>> GetAllAsync()
		{
			var roles = await repository.GetRolesAsync(null);
			return roles.Select(r => ConvertToZallelorRole(r)).ToList();
		}

		public async Task<List<ZallelorUser>> GetUsersInRoleAsync(string roleName)
		{
			// An unknown role name gives an empty list instead of calling UserManager, so callers
			// cannot tell a missing role from an empty one.
			var role = await repository.GetRoleByNameAsync(roleName);
			if (role == null)
			{
				return new List<ZallelorUser>();
			}
			var users = await userManager.GetUsersInRoleAsync(roleName);
			
			// Users already of type ZallelorUser are returned as is. Other types become partial
			// copies.
			return users.Select(u => ConvertToZallelorUser(u)).ToList();
		}

		#region Helper Methods

		protected ZallelorRole? ConvertToZallelorRole(TRole? role)
		{
			// Null passes straight through, which lets the find methods return null for a role
			// that is not found.
			if (role is null) return null;
			// When TRole already is ZallelorRole the same instance is returned, so changes the
			// caller makes reach the tracked entity; other role types get a detached copy.
			if (role is ZallelorRole zallelorRole) return zallelorRole;
			
			// Only the four IdentityRole fields are copied, so any extra members of a custom TRole
			// are lost in the copy.
			return new ZallelorRole
			{
				Id = role.Id,
				Name = role.Name,
				NormalizedName = role.NormalizedName,
				ConcurrencyStamp = role.ConcurrencyStamp
			};
		}

		protected TRole ConvertFromZallelorRole(ZallelorRole role)
		{
			// The reverse of ConvertToZallelorRole: a matching type is passed through as is,
			// otherwise only the four Identity fields are carried over and any extra role
			// properties are lost.
			if (role is TRole tRole) return tRole;
			
			// The new() constraint on TRole allows this construction. The copy carries the
			// caller's ConcurrencyStamp, so Identity's concurrency check compares against the
			// stamp the caller last read.
			var newRole = new TRole
			{
				Id = role.Id,
				Name = role.Name,
				NormalizedName = role.NormalizedName,
				ConcurrencyStamp = role.ConcurrencyStamp
			};
			
			return newRole;
		}

		protected ZallelorUser ConvertToZallelorUser(TUser user)
		{
			// The copy omits PasswordHash, SecurityStamp, NormalizedUserName, NormalizedEmail and
			// ConcurrencyStamp, which stay at their defaults.
			if (user is ZallelorUser zallelorUser) return zallelorUser;
			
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

		protected ZallelorPermission ConvertToZallelorPermission(TPermission permission)
		{
			// Category is not copied, so a converted foreign permission keeps ZallelorPermission's
			// default Category.
			if (permission is ZallelorPermission zallelorPermission) return zallelorPermission;
			
			var result = new ZallelorPermission();
			
			// Copy properties using reflection
			CopyProperty(permission, result, "Id");
			// Each property is copied only if both types declare it by that exact name.
			CopyProperty(permission, result, "Name");
			CopyProperty(permission, result, "Description");
			
			return result;
		}

		protected void CopyProperty(object source, object destination, string propertyName)
		{
			// The properties are looked up on the runtime types rather than the generic
			// parameters. A property missing on either side, or one the destination cannot write,
			// is silently skipped.
			var sourceProperty = source.GetType().GetProperty(propertyName);
			var destProperty = destination.GetType().GetProperty(propertyName);
			
			if (sourceProperty != null && destProperty != null && destProperty.CanWrite)
			{
				var value = sourceProperty.GetValue(source);
				// SetValue throws ArgumentException when the source value's type cannot be
				// assigned to the destination property, for example a Guid Id copied into an int
				// Id.
				destProperty.SetValue(destination, value);
			}
		}

		#endregion
	}

	/// <summary>
	/// Role service implementation for managing roles and their permissions using ZallelorAuthDbContext
	/// </summary>
	public class RoleService : RoleService<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>, IRoleService
	{
		/// <summary>
		/// With these type arguments every type check in the base class matches, so roles, users
		/// and permissions are returned as the repository's own instances.
		/// </summary>
		public RoleService(
			IZallelorAuthRepository<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey> repository,
			UserManager<ZallelorUser> userManager,
			RoleManager<ZallelorRole> roleManager) : base(repository, userManager, roleManager)
		{
		}
	}
}

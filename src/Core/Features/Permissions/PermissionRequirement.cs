using Microsoft.AspNetCore.Authorization;
using System.Collections.Generic;

namespace Zallelor.Auth.Core.Features.Permissions
{
	/// <summary>
	/// Authorization requirement for permission checks
	/// </summary>
	public class PermissionRequirement : IAuthorizationRequirement
	{
		/// <summary>
		/// Gets or sets the required permission name
		/// </summary>
		public string? Permission { get; set; }

		/// <summary>
		/// Gets or sets a collection of required permissions
		/// </summary>
		public List<string>? Permissions { get; set; }
	}
}

/*
 * Join entity linking a role, by string id, to a permission, by integer id, stamped with its UTC
 * creation time.
 */
using System;

namespace Zallelor.Auth.Core.Entities
{
    public class ZallelorRolePermission
    {
        public string RoleId { get; set; }
        public ZallelorRole Role { get; set; }

        public int PermissionId { get; set; }
        public ZallelorPermission Permission { get; set; }

        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    }
}

/*
 * Join entity granting a permission directly to a user, by string user id and integer permission
 * id, with a UTC creation time.
 */
using System;

namespace Zallelor.Auth.Core.Entities
{
    public class ZallelorUserPermission
    {
        public string UserId { get; set; }
        public ZallelorUser User { get; set; }

        public int PermissionId { get; set; }
        public ZallelorPermission Permission { get; set; }

        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    }
}

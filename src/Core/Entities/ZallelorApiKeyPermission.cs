/*
 * Join entity linking one API key to one permission by their integer ids, with a creation time set
 * in UTC.
 */
using System;

namespace Zallelor.Auth.Core.Entities
{
    public class ZallelorApiKeyPermission
    {
        public int ApiKeyId { get; set; }
        public ZallelorApiKey ApiKey { get; set; }

        public int PermissionId { get; set; }
        public ZallelorPermission Permission { get; set; }

        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    }
}

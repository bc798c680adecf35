/*
 * Join entity linking an API key, by integer id, to a role, by string id, with a UTC creation
 * time.
 */
using System;

namespace Zallelor.Auth.Core.Entities
{
    public class ZallelorApiKeyRole
    {
        public int ApiKeyId { get; set; }
        public ZallelorApiKey ApiKey { get; set; }

        public string RoleId { get; set; }
        public ZallelorRole Role { get; set; }

        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    }
}

using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Identity;

namespace Zallelor.Auth.Core.Entities
{
    // IdentityRoleを継承しつつ独自のプロパティを追加
    public class ZallelorRole : IdentityRole
    {
        // Identityの標準プロパティに加えて独自のプロパティを追加
        public string? Description { get; set; }
        /// <summary>
        /// Both flags default to false, so a role is neither default nor system unless set.
        /// </summary>
        public bool IsDefault { get; set; } = false;
        public bool IsSystem { get; set; } = false;
        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

        // ナビゲーションプロパティ
        public virtual ICollection<ZallelorRolePermission> Permissions { get; set; } = new List<ZallelorRolePermission>();
        /// <summary>
        /// Links to users through ZallelorUserRole, which also carries the creation time.
        /// </summary>
        public virtual ICollection<ZallelorUserRole> UserRoles { get; set; } = new List<ZallelorUserRole>();

        // ApiKeyRoles navigation property
        public virtual ICollection<ZallelorApiKeyRole> ApiKeyRoles { get; set; } = new List<ZallelorApiKeyRole>();
    }
}

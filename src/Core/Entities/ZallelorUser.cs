/*
 * Extends the Identity user with names, a creation time, the last login time and an active flag
 * that starts true. It adds navigation collections for claims, logins, tokens, directly granted
 * permissions, role links and owned API keys.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Identity;

namespace Zallelor.Auth.Core.Entities
{
    // IdentityUserを継承しつつ独自のプロパティを追加
    public class ZallelorUser : IdentityUser
    {
        // Identityの標準プロパティに加えて独自のプロパティを追加
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? LastLoginAt { get; set; }
        public bool IsActive { get; set; } = true;

        // ナビゲーションプロパティ
        public virtual ICollection<IdentityUserClaim<string>> Claims { get; set; }
        /// <summary>
        /// Claims, Logins and Tokens have no initializer and start null, unlike the collections
        /// below, which start as empty lists.
        /// </summary>
        public virtual ICollection<IdentityUserLogin<string>> Logins { get; set; }
        public virtual ICollection<IdentityUserToken<string>> Tokens { get; set; }
        public virtual ICollection<ZallelorUserPermission> Permissions { get; set; } = new List<ZallelorUserPermission>();
        public virtual ICollection<ZallelorUserRole> UserRoles { get; set; } = new List<ZallelorUserRole>();

        public virtual ICollection<ZallelorApiKey> ApiKeys { get; set; } = new List<ZallelorApiKey>();
    }
}

/*
 * Entity for one API key as stored: only a hash of the key is persisted, while PlainTextKey is
 * marked NotMapped and exists only on the in-memory object. The key may point to a user through
 * UserId and User. It carries a type, an active flag, and creation, expiry and last-use times. It
 * links to roles and permissions through join-entity collections that start as empty lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Zallelor.Auth.Core.Entities
{
    public class ZallelorApiKey
    {
        public int Id { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        [Required]
        public string KeyHash { get; set; } // ハッシュ化されたAPIキー

        // User-associated key
        public string? UserId { get; set; } // Nullable for standalone and system keys
        public ZallelorUser? User { get; set; }

        [MaxLength(255)]
        public string? Description { get; set; }

        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
        
        public DateTimeOffset? ExpiresAt { get; set; }

        public DateTimeOffset? LastUsedAt { get; set; }

        public bool IsActive { get; set; } = true;

        // 生成されたAPIキー（ハッシュ化前）を一時的に保持するためのプロパティ
        // このプロパティはデータベースに保存されません
        [NotMapped]
        public string PlainTextKey { get; set; }

        /// <summary>
        /// Defaults to UserAssociated, so a key meant to be Standalone or System must have its type
        /// set explicitly.
        /// </summary>
        public ApiKeyType KeyType { get; set; } = ApiKeyType.UserAssociated;

        // Navigation for roles and permissions associated directly with this API key
        public virtual ICollection<ZallelorApiKeyRole> ApiKeyRoles { get; set; } = new List<ZallelorApiKeyRole>();
        public virtual ICollection<ZallelorApiKeyPermission> ApiKeyPermissions { get; set; } = new List<ZallelorApiKeyPermission>();
    }
}

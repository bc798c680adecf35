/*
 * Entity for a named permission with an optional description and category. Its three lists hold
 * the join rows that grant it to roles, to users directly and to API keys. Each list starts empty,
 * so items can be added without a null check.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Zallelor.Auth.Core.Entities
{
    public class ZallelorPermission
    {
        public int Id { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        [MaxLength(255)]
        public string? Description { get; set; }

        public string? Category { get; set; }

        // ナビゲーションプロパティ
        public List<ZallelorRolePermission> RolePermissions { get; set; } = new List<ZallelorRolePermission>();
        public List<ZallelorUserPermission> UserPermissions { get; set; } = new List<ZallelorUserPermission>();
        public List<ZallelorApiKeyPermission> ApiKeyPermissions { get; set; } = new List<ZallelorApiKeyPermission>();
    }
}

/*
 * Extends Identity's user-role link, which already carries UserId and RoleId, with navigations to
 * both sides and a UTC creation time.
 */
using System;
using Microsoft.AspNetCore.Identity;

namespace Zallelor.Auth.Core.Entities
{
    public class ZallelorUserRole : IdentityUserRole<string>
    {
        public virtual ZallelorUser User { get; set; }
        public virtual ZallelorRole Role { get; set; }
        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    }
}

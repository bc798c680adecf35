using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Zallelor.Auth.Core.Entities;

namespace Zallelor.Auth.Data.Context
{
    /// <summary>
    /// Main database context for the Zallelor Authentication library.
    /// Extends ASP.NET Core Identity with roles, permissions, and API key functionality.
    /// </summary>
    public class ZallelorAuthDbContext : IdentityDbContext<
        ZallelorUser,
        ZallelorRole,
        string,
        IdentityUserClaim<string>,
        ZallelorUserRole,
        IdentityUserLogin<string>,
        IdentityRoleClaim<string>,
        IdentityUserToken<string>>
    {
        public ZallelorAuthDbContext(DbContextOptions<ZallelorAuthDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// Lets a derived context pass its own options type, because the public constructor only
        /// accepts options built for this class.
        /// </summary>
        protected ZallelorAuthDbContext(DbContextOptions options) : base(options)
        {
        }

        /// <summary>
        /// Gets or sets the permissions in the system.
        /// </summary>
        public DbSet<ZallelorPermission> Permissions { get; set; }

        /// <summary>
        /// Gets or sets the role-permission mappings.
        /// </summary>
        public DbSet<ZallelorRolePermission> RolePermissions { get; set; }

        /// <summary>
        /// Gets or sets the user-permission mappings.
        /// </summary>
        public DbSet<ZallelorUserPermission> UserPermissions { get; set; }

        /// <summary>
        /// Gets or sets the API keys.
        /// </summary>
        public DbSet<ZallelorApiKey> ApiKeys { get; set; }

        /// <summary>
        /// Gets or sets the API key-role mappings.
        /// </summary>
        public DbSet<ZallelorApiKeyRole> ApiKeyRoles { get; set; }

        /// <summary>
        /// Gets or sets the API key-permission mappings.
        /// </summary>
        public DbSet<ZallelorApiKeyPermission> ApiKeyPermissions { get; set; }

        /// <summary>
        /// The relationships, keys and table names set here define the schema, so any change needs
        /// a new migration.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder builder)
        {
            // Runs first so Identity sets up its own keys, indexes and table names; the mappings
            // below override them, and calling base last would bring back Identity's own table
            // names.
            base.OnModelCreating(builder);
            
            // Configure Zallelor Auth entities
            builder.Entity<ZallelorUser>(b =>
            {
                // Each User can have many UserClaims
                b.HasMany(e => e.Claims)
                    .WithOne()
                    .HasForeignKey(uc => uc.UserId)
                    .IsRequired();

                // Each User can have many UserLogins
                b.HasMany(e => e.Logins)
                    .WithOne()
                    .HasForeignKey(ul => ul.UserId)
                    .IsRequired();

                // Each User can have many UserTokens
                b.HasMany(e => e.Tokens)
                    .WithOne()
                    .HasForeignKey(ut => ut.UserId)
                    .IsRequired();

                // Each User can have many UserRoles
                b.HasMany(e => e.UserRoles)
                    .WithOne(e => e.User)
                    .HasForeignKey(ur => ur.UserId)
                    .IsRequired();

                // Each User can have many API Keys
                b.HasMany(e => e.ApiKeys)
                    .WithOne(e => e.User)
                    .HasForeignKey(ak => ak.UserId)
                    .IsRequired(false); // UserId is nullable for API keys

                // Each User can have many UserPermissions
                b.HasMany(e => e.Permissions)
                    .WithOne(e => e.User)
                    .HasForeignKey(up => up.UserId)
                    .IsRequired();
            });

            // Required foreign keys mean a user-role, role-permission or API key-role row cannot
            // exist without its role.
            builder.Entity<ZallelorRole>(b =>
            {
                // Each Role can have many UserRoles
                b.HasMany(e => e.UserRoles)
                    .WithOne(e => e.Role)
                    .HasForeignKey(ur => ur.RoleId)
                    .IsRequired();

                // Each Role can have many RolePermissions
                b.HasMany(e => e.Permissions)
                    .WithOne(e => e.Role)
                    .HasForeignKey(rp => rp.RoleId)
                    .IsRequired();

                // Each Role can have many ApiKey relationships
                b.HasMany(e => e.ApiKeyRoles)
                    .WithOne(e => e.Role)
                    .HasForeignKey(ar => ar.RoleId)
                    .IsRequired();
            });

            // All three mapping tables need an existing permission. Under EF Core's default for
            // required links, deleting a permission also deletes its mapping rows.
            builder.Entity<ZallelorPermission>(b =>
            {
                // Each Permission can have many RolePermissions
                b.HasMany(p => p.RolePermissions)
                    .WithOne(rp => rp.Permission)
                    .HasForeignKey(rp => rp.PermissionId)
                    .IsRequired();

                // Each Permission can have many UserPermissions
                b.HasMany(p => p.UserPermissions)
                    .WithOne(up => up.Permission)
                    .HasForeignKey(up => up.PermissionId)
                    .IsRequired();

                // Each Permission can have many ApiKeyPermissions
                b.HasMany(p => p.ApiKeyPermissions)
                    .WithOne(ap => ap.Permission)
                    .HasForeignKey(ap => ap.PermissionId)
                    .IsRequired();
            });

            // UserId on an API key is optional, so a key can exist with no owning user. Under EF
            // Core's default for optional links, deleting a user does not delete its keys.
            builder.Entity<ZallelorApiKey>(b =>
            {
                // Each API Key can have many roles
                b.HasMany(e => e.ApiKeyRoles)
                    .WithOne(e => e.ApiKey)
                    .HasForeignKey(ar => ar.ApiKeyId)
                    .IsRequired();

                // Each API Key can have many permissions
                b.HasMany(e => e.ApiKeyPermissions)
                    .WithOne(e => e.ApiKey)
                    .HasForeignKey(ap => ap.ApiKeyId)
                    .IsRequired();
            });

            // Configure composite keys for mapping tables
            builder.Entity<ZallelorRolePermission>()
                .HasKey(rp => new { rp.RoleId, rp.PermissionId });

            // The composite key allows one row per user and permission, so granting the same
            // permission twice is rejected.
            builder.Entity<ZallelorUserPermission>()
                .HasKey(up => new { up.UserId, up.PermissionId });

            // Allows one row per key and role pair.
            builder.Entity<ZallelorApiKeyRole>()
                .HasKey(ar => new { ar.ApiKeyId, ar.RoleId });

            // Allows one row per key and permission pair.
            builder.Entity<ZallelorApiKeyPermission>()
                .HasKey(ap => new { ap.ApiKeyId, ap.PermissionId });

            // Configure table names
            builder.Entity<ZallelorUser>().ToTable("ZallelorUsers");
            // Permissions, RolePermissions, UserPermissions and ApiKeys are not named here, so EF
            // Core names their tables after their DbSet properties.
            builder.Entity<ZallelorRole>().ToTable("ZallelorRoles");
            builder.Entity<ZallelorUserRole>().ToTable("ZallelorUserRoles");
            // Identity's generic claim, login and token types are renamed too, so every table uses
            // the Zallelor prefix.
            builder.Entity<IdentityUserClaim<string>>().ToTable("ZallelorUserClaims");
            builder.Entity<IdentityRoleClaim<string>>().ToTable("ZallelorRoleClaims");
            builder.Entity<IdentityUserLogin<string>>().ToTable("ZallelorUserLogins");
            builder.Entity<IdentityUserToken<string>>().ToTable("ZallelorUserTokens");
            // SQL Server filters unique indexes on nullable columns by default; the shipped
            // migrations serve every provider, so these two stay unfiltered.
            builder.Entity<ZallelorUser>().HasIndex(u => u.NormalizedUserName).HasFilter(null);
            builder.Entity<ZallelorRole>().HasIndex(r => r.NormalizedName).HasFilter(null);
            builder.Entity<ZallelorApiKeyRole>().ToTable("ZallelorApiKeyRoles");
            builder.Entity<ZallelorApiKeyPermission>().ToTable("ZallelorApiKeyPermissions");
        }
    }
}

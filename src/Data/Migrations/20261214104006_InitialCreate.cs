/*
 * Builds the auth schema in one migration: Up creates thirteen tables for users, roles,
 * permissions, claims, external logins, stored tokens and API keys, and then their indexes, while
 * Down drops the same thirteen tables. Up creates Permissions, ZallelorRoles and ZallelorUsers
 * before any table with a foreign key to them, and ApiKeys before its two link tables, because a
 * foreign key can only name a table that already exists. Down runs in the reverse order and drops
 * ZallelorUsers last. Each auto-increment column carries one annotation per provider prefix
 * (Sqlite, Npgsql, MySQL, SqlServer), and each provider reads only its own.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using MySql.EntityFrameworkCore.Metadata;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Zallelor.Auth.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id is an int that the database generates; "1, 1" is the SQL Server identity seed and
            // step, so the first row gets 1 and the next gets 2. Name is required but has no
            // unique index, so two permissions may share a name.
            migrationBuilder.CreateTable(
                name: "Permissions",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                        .Annotation("MySQL:ValueGenerationStrategy", MySQLValueGenerationStrategy.IdentityColumn)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(maxLength: 100, nullable: false),
                    Description = table.Column<string>(maxLength: 255, nullable: true),
                    Category = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Permissions", x => x.Id);
                });

            // Role and user Ids are non-null strings with no generation annotation, so the
            // application must supply an Id for every insert into ZallelorRoles and ZallelorUsers.
            migrationBuilder.CreateTable(
                name: "ZallelorRoles",
                columns: table => new
                {
                    Id = table.Column<string>(nullable: false),
                    Description = table.Column<string>(nullable: true),
                    IsDefault = table.Column<bool>(nullable: false),
                    IsSystem = table.Column<bool>(nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(nullable: false),
                    Name = table.Column<string>(maxLength: 256, nullable: true),
                    NormalizedName = table.Column<string>(maxLength: 256, nullable: true),
                    ConcurrencyStamp = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ZallelorRoles", x => x.Id);
                });

            // Along with the columns of the standard ASP.NET Core Identity user, this table adds
            // FirstName, LastName, CreatedAt, LastLoginAt and IsActive; only CreatedAt and
            // IsActive are required.
            migrationBuilder.CreateTable(
                name: "ZallelorUsers",
                columns: table => new
                {
                    Id = table.Column<string>(nullable: false),
                    FirstName = table.Column<string>(nullable: true),
                    LastName = table.Column<string>(nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(nullable: false),
                    LastLoginAt = table.Column<DateTimeOffset>(nullable: true),
                    IsActive = table.Column<bool>(nullable: false),
                    UserName = table.Column<string>(maxLength: 256, nullable: true),
                    NormalizedUserName = table.Column<string>(maxLength: 256, nullable: true),
                    Email = table.Column<string>(maxLength: 256, nullable: true),
                    NormalizedEmail = table.Column<string>(maxLength: 256, nullable: true),
                    EmailConfirmed = table.Column<bool>(nullable: false),
                    PasswordHash = table.Column<string>(nullable: true),
                    SecurityStamp = table.Column<string>(nullable: true),
                    ConcurrencyStamp = table.Column<string>(nullable: true),
                    PhoneNumber = table.Column<string>(nullable: true),
                    PhoneNumberConfirmed = table.Column<bool>(nullable: false),
                    TwoFactorEnabled = table.Column<bool>(nullable: false),
                    LockoutEnd = table.Column<DateTimeOffset>(nullable: true),
                    LockoutEnabled = table.Column<bool>(nullable: false),
                    AccessFailedCount = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ZallelorUsers", x => x.Id);
                });

            // Links roles to permissions many to many; the key is the (RoleId, PermissionId) pair,
            // so granting a role a permission it already holds fails with a key violation instead
            // of adding a second row.
            migrationBuilder.CreateTable(
                name: "RolePermissions",
                columns: table => new
                {
                    RoleId = table.Column<string>(nullable: false),
                    PermissionId = table.Column<int>(nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RolePermissions", x => new { x.RoleId, x.PermissionId });
                    // Both foreign keys cascade, so deleting a permission or a role also deletes
                    // its link rows and no grant is left pointing at a missing row.
                    table.ForeignKey(
                        name: "FK_RolePermissions_Permissions_PermissionId",
                        column: x => x.PermissionId,
                        principalTable: "Permissions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_RolePermissions_ZallelorRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "ZallelorRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each claim row has its own int Id, so one role may hold several claims with the same
            // type and value, and ClaimType and ClaimValue may both be null.
            migrationBuilder.CreateTable(
                name: "ZallelorRoleClaims",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                        .Annotation("MySQL:ValueGenerationStrategy", MySQLValueGenerationStrategy.IdentityColumn)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RoleId = table.Column<string>(nullable: false),
                    ClaimType = table.Column<string>(nullable: true),
                    ClaimValue = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ZallelorRoleClaims", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ZallelorRoleClaims_ZallelorRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "ZallelorRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // UserId may be null, so a key does not have to belong to a user; KeyHash is required,
            // and KeyType is stored as a plain int.
            migrationBuilder.CreateTable(
                name: "ApiKeys",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                        .Annotation("MySQL:ValueGenerationStrategy", MySQLValueGenerationStrategy.IdentityColumn)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(maxLength: 100, nullable: false),
                    KeyHash = table.Column<string>(nullable: false),
                    UserId = table.Column<string>(nullable: true),
                    Description = table.Column<string>(maxLength: 255, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(nullable: true),
                    LastUsedAt = table.Column<DateTimeOffset>(nullable: true),
                    IsActive = table.Column<bool>(nullable: false),
                    KeyType = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApiKeys", x => x.Id);
                    // Unlike the other foreign keys, this one names no delete rule, which the
                    // migration builder takes as no action: deleting a user does not delete the
                    // user's keys, and the database's no-action rule applies while a key still
                    // points at that user.
                    table.ForeignKey(
                        name: "FK_ApiKeys_ZallelorUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "ZallelorUsers",
                        principalColumn: "Id");
                });

            // Grants a permission directly to one user, keyed like RolePermissions by a pair, here
            // (UserId, PermissionId).
            migrationBuilder.CreateTable(
                name: "UserPermissions",
                columns: table => new
                {
                    UserId = table.Column<string>(nullable: false),
                    PermissionId = table.Column<int>(nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserPermissions", x => new { x.UserId, x.PermissionId });
                    // Both sides cascade, as in RolePermissions.
                    table.ForeignKey(
                        name: "FK_UserPermissions_Permissions_PermissionId",
                        column: x => x.PermissionId,
                        principalTable: "Permissions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_UserPermissions_ZallelorUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "ZallelorUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same layout as ZallelorRoleClaims but per user; the cascade below removes a user's
            // claims when the user is deleted.
            migrationBuilder.CreateTable(
                name: "ZallelorUserClaims",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                        .Annotation("MySQL:ValueGenerationStrategy", MySQLValueGenerationStrategy.IdentityColumn)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    UserId = table.Column<string>(nullable: false),
                    ClaimType = table.Column<string>(nullable: true),
                    ClaimValue = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ZallelorUserClaims", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ZallelorUserClaims_ZallelorUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "ZallelorUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The (LoginProvider, ProviderKey) key lets one external account belong to at most one
            // user, while one user may have many logins. The separate UserId index serves lookups
            // of a user's logins, which the key cannot serve because UserId is not its first
            // column.
            migrationBuilder.CreateTable(
                name: "ZallelorUserLogins",
                columns: table => new
                {
                    LoginProvider = table.Column<string>(nullable: false),
                    ProviderKey = table.Column<string>(nullable: false),
                    ProviderDisplayName = table.Column<string>(nullable: true),
                    UserId = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ZallelorUserLogins", x => new { x.LoginProvider, x.ProviderKey });
                    table.ForeignKey(
                        name: "FK_ZallelorUserLogins_ZallelorUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "ZallelorUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ZallelorUserRoles",
                columns: table => new
                {
                    UserId = table.Column<string>(nullable: false),
                    RoleId = table.Column<string>(nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(nullable: false)
                },
                constraints: table =>
                {
                    // The (UserId, RoleId) key stops the same role from being given twice to one
                    // user.
                    table.PrimaryKey("PK_ZallelorUserRoles", x => new { x.UserId, x.RoleId });
                    table.ForeignKey(
                        name: "FK_ZallelorUserRoles_ZallelorRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "ZallelorRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ZallelorUserRoles_ZallelorUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "ZallelorUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds one Value for each user, provider and token name, so storing a token again
            // under the same three parts must update the row and cannot add one. UserId leads the
            // key, so this table needs no separate UserId index.
            migrationBuilder.CreateTable(
                name: "ZallelorUserTokens",
                columns: table => new
                {
                    UserId = table.Column<string>(nullable: false),
                    LoginProvider = table.Column<string>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    Value = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ZallelorUserTokens", x => new { x.UserId, x.LoginProvider, x.Name });
                    table.ForeignKey(
                        name: "FK_ZallelorUserTokens_ZallelorUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "ZallelorUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This table and ZallelorApiKeyRoles give API keys their own permissions and roles.
            // Each is keyed by the (ApiKeyId, other id) pair and cascades from both sides, so
            // deleting a key, a permission or a role removes the matching link rows.
            migrationBuilder.CreateTable(
                name: "ZallelorApiKeyPermissions",
                columns: table => new
                {
                    ApiKeyId = table.Column<int>(nullable: false),
                    PermissionId = table.Column<int>(nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ZallelorApiKeyPermissions", x => new { x.ApiKeyId, x.PermissionId });
                    table.ForeignKey(
                        name: "FK_ZallelorApiKeyPermissions_ApiKeys_ApiKeyId",
                        column: x => x.ApiKeyId,
                        principalTable: "ApiKeys",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ZallelorApiKeyPermissions_Permissions_PermissionId",
                        column: x => x.PermissionId,
                        principalTable: "Permissions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ZallelorApiKeyRoles",
                columns: table => new
                {
                    ApiKeyId = table.Column<int>(nullable: false),
                    RoleId = table.Column<string>(nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ZallelorApiKeyRoles", x => new { x.ApiKeyId, x.RoleId });
                    table.ForeignKey(
                        name: "FK_ZallelorApiKeyRoles_ApiKeys_ApiKeyId",
                        column: x => x.ApiKeyId,
                        principalTable: "ApiKeys",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ZallelorApiKeyRoles_ZallelorRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "ZallelorRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each IX_ index covers a foreign key column that is not the first column of its
            // table's primary key, so finding the child rows of a parent, as a cascade delete
            // does, can use an index. Foreign keys that lead a composite key, such as
            // RolePermissions.RoleId, get none.
            migrationBuilder.CreateIndex(
                name: "IX_ApiKeys_UserId",
                table: "ApiKeys",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_RolePermissions_PermissionId",
                table: "RolePermissions",
                column: "PermissionId");

            migrationBuilder.CreateIndex(
                name: "IX_UserPermissions_PermissionId",
                table: "UserPermissions",
                column: "PermissionId");

            migrationBuilder.CreateIndex(
                name: "IX_ZallelorApiKeyPermissions_PermissionId",
                table: "ZallelorApiKeyPermissions",
                column: "PermissionId");

            migrationBuilder.CreateIndex(
                name: "IX_ZallelorApiKeyRoles_RoleId",
                table: "ZallelorApiKeyRoles",
                column: "RoleId");

            migrationBuilder.CreateIndex(
                name: "IX_ZallelorRoleClaims_RoleId",
                table: "ZallelorRoleClaims",
                column: "RoleId");

            // Unique on NormalizedName, so two roles whose names normalize to the same value, for
            // example Admin and ADMIN under an upper-casing normalizer, cannot both exist.
            migrationBuilder.CreateIndex(
                name: "RoleNameIndex",
                table: "ZallelorRoles",
                column: "NormalizedName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ZallelorUserClaims_UserId",
                table: "ZallelorUserClaims",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_ZallelorUserLogins_UserId",
                table: "ZallelorUserLogins",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_ZallelorUserRoles_RoleId",
                table: "ZallelorUserRoles",
                column: "RoleId");

            // EmailIndex is not unique, unlike UserNameIndex below, so the database by itself does
            // not stop two users from sharing a normalized email.
            migrationBuilder.CreateIndex(
                name: "EmailIndex",
                table: "ZallelorUsers",
                column: "NormalizedEmail");

            migrationBuilder.CreateIndex(
                name: "UserNameIndex",
                table: "ZallelorUsers",
                column: "NormalizedUserName",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables that hold foreign keys go first (link, claim, login and token tables), so no
            // drop removes a table that a remaining table still references.
            migrationBuilder.DropTable(
                name: "RolePermissions");

            migrationBuilder.DropTable(
                name: "UserPermissions");

            migrationBuilder.DropTable(
                name: "ZallelorApiKeyPermissions");

            migrationBuilder.DropTable(
                name: "ZallelorApiKeyRoles");

            migrationBuilder.DropTable(
                name: "ZallelorRoleClaims");

            migrationBuilder.DropTable(
                name: "ZallelorUserClaims");

            migrationBuilder.DropTable(
                name: "ZallelorUserLogins");

            migrationBuilder.DropTable(
                name: "ZallelorUserRoles");

            migrationBuilder.DropTable(
                name: "ZallelorUserTokens");

            // Permissions can go now, because RolePermissions, UserPermissions and
            // ZallelorApiKeyPermissions, the only tables that reference it, are already gone.
            migrationBuilder.DropTable(
                name: "Permissions");

            // ApiKeys goes after its two link tables, which point at it, and before ZallelorUsers,
            // which it points at.
            migrationBuilder.DropTable(
                name: "ApiKeys");

            // ZallelorRoles is dropped after RolePermissions, ZallelorRoleClaims,
            // ZallelorUserRoles and ZallelorApiKeyRoles, and ZallelorUsers comes last.
            migrationBuilder.DropTable(
                name: "ZallelorRoles");

            migrationBuilder.DropTable(
                name: "ZallelorUsers");
        }
    }
}

/*
 * Builds the seeder's settings: users, roles, permissions, API keys and three flags, either from a
 * built-in default set or from outside sources. FromEnvironment turns prefixed environment
 * variables into an IConfiguration and hands it to FromConfiguration, which binds it and then
 * applies an admin password override. The JSON and YAML loaders read the whole file and
 * deserialize it directly, so the override is never applied to them. Each loader returns a new
 * instance and uses an empty one when deserialization yields null. Roles and permissions refer to
 * each other only by name strings, from both sides, so seeding code must resolve those names.
 */
using Microsoft.Extensions.Configuration;
using System.Text.Json;
using System.Text.Json.Serialization;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Zallelor.Auth.Data.Seeding.Configuration;

/// <summary>
/// Main options class for configuring the ZallelorAuthSeeder
/// </summary>
public class ZallelorAuthSeederOptions
{
    /// <summary>
    /// List of users to seed
    /// </summary>
    public List<UserSeedConfiguration> Users { get; set; } = new();

    /// <summary>
    /// List of roles to seed
    /// </summary>
    public List<RoleSeedConfiguration> Roles { get; set; } = new();

    /// <summary>
    /// List of permissions to seed
    /// </summary>
    public List<PermissionSeedConfiguration> Permissions { get; set; } = new();

    /// <summary>
    /// List of API keys to seed
    /// </summary>
    public List<ApiKeyConfiguration> ApiKeys { get; set; } = new();

    /// <summary>
    /// Whether to throw an exception on error or just log and continue
    /// </summary>
    public bool ThrowOnError { get; set; } = false;

    /// <summary>
    /// Whether to recreate default entities if they already exist
    /// </summary>
    public bool RecreateDefaults { get; set; } = false;

    /// <summary>
    /// Whether to use a transaction for seeding
    /// </summary>
    public bool UseTransaction { get; set; } = true;

    /// <summary>
    /// Create a new instance with default configurations
    /// </summary>
    /// <returns>ZallelorAuthSeederOptions with default values</returns>
    public static ZallelorAuthSeederOptions CreateDefaultOptions()
    {
        // Each call builds new lists and objects, so a caller can change the result without
        // affecting later calls. ApiKeys stays empty, and the flags keep their property defaults:
        // ThrowOnError false, RecreateDefaults false, UseTransaction true.
        return new ZallelorAuthSeederOptions
        {
            Users = new List<UserSeedConfiguration>
            {
                new UserSeedConfiguration
                {
                    // The "Admin" entry in this user's Roles is resolved by name, so it must match
                    // the Name of the first role below exactly.
                    Username = "admin",
                    Email = "admin@example.com",
                    Password = "Admin123!",
                    FirstName = "System",
                    LastName = "Administrator",
                    IsActive = true,
                    EmailConfirmed = true,
                    Roles = new List<string> { "Admin" }
                }
            },
            Roles = new List<RoleSeedConfiguration>
            {
                new RoleSeedConfiguration
                {
                    // The role entries leave Permissions empty; all links come from each
                    // permission's Roles list. Tracing that list gives Admin all 18 permissions,
                    // Manager 11 (three Users, Roles:View, Permissions:View, four Content, two
                    // MyProfile) and User 3 (Content:View and the two MyProfile permissions). Only
                    // "User" is flagged IsDefault.
                    Name = "Admin",
                    Description = "Administrator with full access",
                    IsSystem = true,
                    IsDefault = false
                },
                new RoleSeedConfiguration
                {
                    Name = "User",
                    Description = "Regular user with basic access",
                    IsSystem = true,
                    IsDefault = true
                },
                new RoleSeedConfiguration
                {
                    Name = "Manager",
                    Description = "Manager with elevated permissions",
                    IsSystem = true,
                    IsDefault = false
                }
            },
            Permissions = new List<PermissionSeedConfiguration>
            {
                // Admin permissions
                new PermissionSeedConfiguration
                {
                    // This permission has the same name as the "Admin" role. Permissions and roles
                    // are kept in separate lists, so the two strings do not clash.
                    Name = "Admin",
                    Description = "Full administrative access",
                    Category = "Administration",
                    Roles = new List<string> { "Admin" }
                },

                // User management permissions
                new PermissionSeedConfiguration
                {
                    Name = "Users:View",
                    Description = "View users",
                    Category = "User Management",
                    Roles = new List<string> { "Admin", "Manager" }
                },
                new PermissionSeedConfiguration
                {
                    Name = "Users:Create",
                    Description = "Create users",
                    Category = "User Management",
                    Roles = new List<string> { "Admin", "Manager" }
                },
                new PermissionSeedConfiguration
                {
                    Name = "Users:Edit",
                    Description = "Edit users",
                    Category = "User Management",
                    Roles = new List<string> { "Admin", "Manager" }
                },
                new PermissionSeedConfiguration
                {
                    Name = "Users:Delete",
                    Description = "Delete users",
                    Category = "User Management",
                    Roles = new List<string> { "Admin" }
                },

                // Role management permissions
                new PermissionSeedConfiguration
                {
                    Name = "Roles:View",
                    Description = "View roles",
                    Category = "Role Management",
                    Roles = new List<string> { "Admin", "Manager" }
                },
                new PermissionSeedConfiguration
                {
                    Name = "Roles:Create",
                    Description = "Create roles",
                    Category = "Role Management",
                    Roles = new List<string> { "Admin" }
                },
                new PermissionSeedConfiguration
                {
                    Name = "Roles:Edit",
                    Description = "Edit roles",
                    Category = "Role Management",
                    Roles = new List<string> { "Admin" }
                },
                new PermissionSeedConfiguration
                {
                    Name = "Roles:Delete",
                    Description = "Delete roles",
                    Category = "Role Management",
                    Roles = new List<string> { "Admin" }
                },

                // Permission management
                new PermissionSeedConfiguration
                {
                    Name = "Permissions:View",
                    Description = "View permissions",
                    Category = "Permission Management",
                    Roles = new List<string> { "Admin", "Manager" }
                },
                new PermissionSeedConfiguration
                {
                    Name = "Permissions:Assign",
                    Description = "Assign permissions",
                    Category = "Permission Management",
                    Roles = new List<string> { "Admin" }
                },

                // Content permissions
                new PermissionSeedConfiguration
                {
                    Name = "Content:View",
                    Description = "View content",
                    Category = "Content Management",
                    Roles = new List<string> { "Admin", "Manager", "User" }
                },
                new PermissionSeedConfiguration
                {
                    Name = "Content:Create",
                    Description = "Create content",
                    Category = "Content Management",
                    Roles = new List<string> { "Admin", "Manager" }
                },
                new PermissionSeedConfiguration
                {
                    Name = "Content:Edit",
                    Description = "Edit content",
                    Category = "Content Management",
                    Roles = new List<string> { "Admin", "Manager" }
                },
                new PermissionSeedConfiguration
                {
                    Name = "Content:Delete",
                    Description = "Delete content",
                    Category = "Content Management",
                    Roles = new List<string> { "Admin", "Manager" }
                },

                // API keys permissions
                new PermissionSeedConfiguration
                {
                    Name = "ApiKeys:Manage",
                    Description = "Manage API keys",
                    Category = "API Keys",
                    Roles = new List<string> { "Admin" }
                },

                // User profile permissions
                new PermissionSeedConfiguration
                {
                    Name = "MyProfile:View",
                    Description = "View own profile",
                    Category = "User Profile",
                    Roles = new List<string> { "Admin", "Manager", "User" }
                },
                new PermissionSeedConfiguration
                {
                    Name = "MyProfile:Edit",
                    Description = "Edit own profile",
                    Category = "User Profile",
                    Roles = new List<string> { "Admin", "Manager", "User" }
                }
            }
        };
    }

    /// <summary>
    /// Load configuration from environment variables
    /// </summary>
    /// <param name="prefix">Prefix for environment variables</param>
    /// <returns>Options loaded from environment variables</returns>
    public static ZallelorAuthSeederOptions FromEnvironment(string prefix = "ZALLELOR_AUTH_")
    {
        // AddEnvironmentVariables strips the prefix, and a double underscore becomes the section
        // separator, so ZALLELOR_AUTH_USERS__0__USERNAME binds to Users[0].Username. The stripped
        // name ADMIN_PASSWORD does not match the "AdminPassword" key, so the admin password
        // override reaches FromConfiguration only through its direct environment variable lookup.
        var configBuilder = new ConfigurationBuilder()
            .AddEnvironmentVariables(prefix);

        // Only the prefixed variables are loaded. With none set, the configuration is empty and
        // binding leaves every list empty.
        var configuration = configBuilder.Build();

        // FromConfiguration's direct lookup always uses ZALLELOR_AUTH_ADMIN_PASSWORD, whatever
        // prefix is passed here.
        return FromConfiguration(configuration);
    }

    /// <summary>
    /// Load configuration from a JSON file
    /// </summary>
    /// <param name="jsonFilePath">Path to JSON file</param>
    /// <returns>Options loaded from JSON file</returns>
    public static ZallelorAuthSeederOptions FromJsonFile(string jsonFilePath)
    {
        // File.Exists also returns false for a null, empty or malformed path, so those inputs end
        // up here too instead of failing inside ReadAllText.
        if (!File.Exists(jsonFilePath))
        {
            // The path is passed as FileName so the caller can see which file was missing.
            throw new FileNotFoundException("JSON configuration file not found", jsonFilePath);
        }

        // The whole file is read into memory at once; seed files are small enough for this.
        var json = File.ReadAllText(jsonFilePath);
        // Property names match regardless of case, so "users" and "Users" both bind. Comments and
        // trailing commas are accepted. A file that is empty or not valid JSON makes Deserialize
        // throw JsonException, which propagates to the caller.
        var options = JsonSerializer.Deserialize<ZallelorAuthSeederOptions>(json, new JsonSerializerOptions
        {
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
        });

        // A document that is just the literal null deserializes to null and is replaced by an
        // empty instance. That instance has no users and none of the CreateDefaultOptions content.
        return options ?? new ZallelorAuthSeederOptions();
    }

    /// <summary>
    /// Load configuration from a YAML file
    /// </summary>
    /// <param name="yamlFilePath">Path to YAML file</param>
    /// <returns>Options loaded from YAML file</returns>
    public static ZallelorAuthSeederOptions FromYamlFile(string yamlFilePath)
    {
        // This mirrors the JSON loader's check, so a missing file fails the same way whichever
        // format is chosen.
        if (!File.Exists(yamlFilePath))
        {
            // The message names YAML so the two loaders' errors can be told apart.
            throw new FileNotFoundException("YAML configuration file not found", yamlFilePath);
        }

        // Like the JSON path, the file is read in full before parsing.
        var yaml = File.ReadAllText(yamlFilePath);

        // With the camel-case convention, YAML keys must look like throwOnError or emailConfirmed.
        // No IgnoreUnmatchedProperties is set, so YamlDotNet rejects a key that matches no
        // property instead of skipping it.
        var deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();

        // An empty YAML document deserializes to null, so here too it falls back to empty options
        // rather than defaults.
        return deserializer.Deserialize<ZallelorAuthSeederOptions>(yaml) ?? new ZallelorAuthSeederOptions();
    }

    /// <summary>
    /// Load configuration from IConfiguration
    /// </summary>
    /// <param name="configuration">Configuration instance</param>
    /// <returns>Options loaded from configuration</returns>
    public static ZallelorAuthSeederOptions FromConfiguration(IConfiguration configuration)
    {
        // Binding starts from a plain instance, not CreateDefaultOptions. Any section absent from
        // the configuration stays as an empty list or at its property default.
        var options = new ZallelorAuthSeederOptions();
        // Bind matches keys to property names case-insensitively. It fills list elements from
        // indexed sections such as Users:0:Username.
        configuration.Bind(options);

        // Apply special handling for environment variables
        var adminPassword = configuration["AdminPassword"] ??
                            Environment.GetEnvironmentVariable("ZALLELOR_AUTH_ADMIN_PASSWORD");

        // The override runs only for a non-empty value. The configuration key AdminPassword is
        // checked before the environment variable.
        if (!string.IsNullOrEmpty(adminPassword))
        {
            // The match is an ordinal, case-sensitive comparison with "admin", so a user named
            // "Admin" is not found. If several users share the name, Find returns the first.
            var adminUser = options.Users.Find(u => u.Username == "admin");
            // When users exist but none is named "admin", neither branch runs and the password is
            // dropped. For example, a configuration that defines only "alice" stays unchanged.
            if (adminUser != null)
            {
                // The object returned by Find is the one in the list, so this assignment changes
                // the options being returned.
                adminUser.Password = adminPassword;
            }
            else if (options.Users.Count == 0) // Only add if no users are defined
            {
                // Example: with only ZALLELOR_AUTH_ADMIN_PASSWORD set, binding leaves Users empty,
                // so this creates the single admin user with that password. It refers to the
                // "Admin" role by name, but no role entry is added here, so Roles may still be
                // empty.
                options.Users.Add(new UserSeedConfiguration
                {
                    Username = "admin",
                    Email = "admin@example.com",
                    Password = adminPassword,
                    FirstName = "System",
                    LastName = "Administrator",
                    IsActive = true,
                    EmailConfirmed = true,
                    Roles = new List<string> { "Admin" }
                });
            }
        }

        // The result carries no checks that role and permission names resolve; that is left to
        // whatever consumes these options.
        return options;
    }
}

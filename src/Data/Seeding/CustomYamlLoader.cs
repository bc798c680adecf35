/*
 * Builds seeder options from a YAML file. The file is first read into a loose dictionary, and the
 * three boolean flags are read from it with fallbacks. The roles, permissions and API key sections
 * are each turned back into YAML and deserialized into typed lists, while the users section is
 * walked by hand into ExtendedUserSeedConfiguration<TUser> objects. Per-user custom properties are
 * not applied during loading: they are held in a delegate that sets matching TUser properties by
 * reflection when the seeder later invokes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Data.Seeding.Configuration;
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Zallelor.Auth.Data.Seeding;

public static class CustomYamlLoader
{
    /// <summary>
    /// TUser is used only to type the user configurations and to look up properties for
    /// customProperties. A missing file throws before any parsing starts.
    /// </summary>
    public static ZallelorAuthSeederOptions LoadFromYaml<TUser>(string yamlFilePath) where TUser : ZallelorUser, new()
    {
        if (!File.Exists(yamlFilePath))
        {
            throw new FileNotFoundException("YAML configuration file not found", yamlFilePath);
        }

        var yamlContent = File.ReadAllText(yamlFilePath);
        // The camel-case convention binds YAML keys such as displayName to PascalCase properties
        // when the typed sections are deserialized. This one deserializer is reused for all of
        // them.
        var deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();

        // Deserialize the YAML into a dictionary to avoid type conflicts
        var yamlObject = deserializer.Deserialize<Dictionary<string, object>>(yamlContent) ?? new Dictionary<string, object>();
        
        // A flag that is missing, null or not convertible keeps the default given here, so
        // useTransaction is on unless the file turns it off. Scalars arrive as strings, so "true"
        // and "False" parse, but "yes" throws inside ChangeType and falls back to the default.
        var options = new ZallelorAuthSeederOptions
        {
            ThrowOnError = GetValueOrDefault(yamlObject, "throwOnError", false),
            RecreateDefaults = GetValueOrDefault(yamlObject, "recreateDefaults", false),
            UseTransaction = GetValueOrDefault(yamlObject, "useTransaction", true)
        };

        // Deserialize each section individually to avoid type issues
        options.Roles = deserializer.Deserialize<List<RoleSeedConfiguration>>(
            SerializeSection(yamlObject, "roles") ?? "[]");
        
        // As with roles, a missing or null section becomes "[]", which leaves an empty list rather
        // than null.
        options.Permissions = deserializer.Deserialize<List<PermissionSeedConfiguration>>(
            SerializeSection(yamlObject, "permissions") ?? "[]");
        
        options.ApiKeys = deserializer.Deserialize<List<ApiKeyConfiguration>>(
            SerializeSection(yamlObject, "apiKeys") ?? "[]");

        // Handle users section specially since it contains extended configurations
        options.Users = new List<UserSeedConfiguration>();
        // Loose deserialization returns sequences as List<object> and mappings as
        // IDictionary<object, object>. If users is absent or not a sequence, Users stays empty.
        if (yamlObject.TryGetValue("users", out var usersObject) && usersObject is List<object> usersList)
        {
            foreach (var userItem in usersList)
            {
                // Items that are not mappings, such as a bare scalar, are skipped without error.
                if (userItem is IDictionary<object, object> userDict)
                {
                    // Username, email and password fall back to empty strings and the two names to
                    // null. Both flags default to true when they are absent or cannot be parsed.
                    var userConfig = new ExtendedUserSeedConfiguration<TUser>
                    {
                        Username = GetDictValue<string>(userDict, "username", string.Empty),
                        Email = GetDictValue<string>(userDict, "email", string.Empty),
                        Password = GetDictValue<string>(userDict, "password", string.Empty),
                        FirstName = GetDictValue<string>(userDict, "firstName", null),
                        LastName = GetDictValue<string>(userDict, "lastName", null),
                        IsActive = GetDictValue<bool>(userDict, "isActive", true),
                        EmailConfirmed = GetDictValue<bool>(userDict, "emailConfirmed", true)
                    };
                    
                    // Each of roles, permissions and apiKeys is assigned only when it is present
                    // as a sequence; otherwise that property is left as it is.
                    if (userDict.TryGetValue("roles", out var rolesObj) && rolesObj is List<object> rolesList)
                    {
                        // Null list items (a bare "-") and empty strings are filtered out.
                        userConfig.Roles = rolesList.Select(r => r?.ToString()).Where(r => !string.IsNullOrEmpty(r)).ToList();
                    }
                    
                    if (userDict.TryGetValue("permissions", out var permissionsObj) && permissionsObj is List<object> permissionsList)
                    {
                        userConfig.Permissions = permissionsList.Select(p => p?.ToString()).Where(p => !string.IsNullOrEmpty(p)).ToList();
                    }
                    
                    if (userDict.TryGetValue("apiKeys", out var apiKeysObj) && apiKeysObj is List<object> apiKeysList)
                    {
                        userConfig.ApiKeys = apiKeysList.Select(a => a?.ToString()).Where(a => !string.IsNullOrEmpty(a)).ToList();
                    }
                    
                    // Handle customProperties if they exist
                    if (userDict.TryGetValue("customProperties", out var customPropsObj) && customPropsObj is IDictionary<object, object> customProps)
                    {
                        // The closure captures the mapping and converts nothing yet. A bad key or
                        // value therefore surfaces only when CustomizeUser is invoked, not while
                        // the file is being loaded.
                        userConfig.CustomizeUser = (user) =>
                        {
                            foreach (var kvp in customProps)
                            {
                                var propertyName = kvp.Key.ToString();
                                var propertyValue = kvp.Value;
                                
                                // The lookup ignores case, so the key isActive matches IsActive. A
                                // key with no matching public instance property, or with a null
                                // value, is skipped silently.
                                var propertyInfo = typeof(TUser).GetProperty(propertyName, 
                                    System.Reflection.BindingFlags.Public | 
                                    System.Reflection.BindingFlags.Instance | 
                                    System.Reflection.BindingFlags.IgnoreCase);
                                
                                if (propertyInfo != null && propertyValue != null)
                                {
                                    try
                                    {
                                        // A scalar is read by the type converter of the property's
                                        // (underlying, for a nullable) type, so Guid, enum and date
                                        // values convert too. Anything else goes through
                                        // Convert.ChangeType, which needs IConvertible, so a nested
                                        // mapping or sequence under customProperties fails here and
                                        // surfaces as the exception below.
                                        var propertyType = Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType;
                                        // For example, loginCount: 3 arrives as the string "3",
                                        // and for an int property Int32Converter turns it into 3.
                                        var convertedValue = propertyValue is string text
                                            ? System.ComponentModel.TypeDescriptor.GetConverter(propertyType).ConvertFromInvariantString(text)
                                            : Convert.ChangeType(propertyValue, propertyType);
                                        propertyInfo.SetValue(user, convertedValue);
                                    }
                                    catch (Exception ex)
                                    {
                                        // The message names the key and value that failed,
                                        // alongside the conversion error's own message.
                                        throw new InvalidOperationException(
                                            $"Failed to set property '{propertyName}' with value '{propertyValue}': {ex.Message}");
                                    }
                                }
                            }
                        };
                    }

                    options.Users.Add(userConfig);
                }
            }
        }

        return options;
    }

    /// <summary>
    /// Reads a top-level key. It returns the default when the key is missing or null, or when
    /// Convert.ChangeType throws, for instance with a FormatException on text that is not a
    /// boolean.
    /// </summary>
    private static T GetValueOrDefault<T>(Dictionary<string, object> dict, string key, T defaultValue)
    {
        if (dict.TryGetValue(key, out var value) && value != null)
        {
            try
            {
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }
        return defaultValue;
    }

    /// <summary>
    /// Works the same way as GetValueOrDefault, but for nested mappings whose keys are typed as
    /// object. A string key still matches because the dictionary compares keys by value equality.
    /// </summary>
    private static T GetDictValue<T>(IDictionary<object, object> dict, string key, T defaultValue)
    {
        if (dict.TryGetValue(key, out var value) && value != null)
        {
            try
            {
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }
        return defaultValue;
    }

    /// <summary>
    /// Turns a loosely typed section back into YAML text so the typed deserializer can bind it. A
    /// null return lets the caller substitute "[]".
    /// </summary>
    private static string? SerializeSection(Dictionary<string, object> yaml, string sectionName)
    {
        // A section left empty in the file is treated as a missing one.
        if (yaml.TryGetValue(sectionName, out var section) && section != null)
        {
            var serializer = new SerializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();
            
            return serializer.Serialize(section);
        }
        return null;
    }
}

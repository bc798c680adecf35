using Zallelor.Auth.Core.Entities;

namespace Zallelor.Auth.Data.Seeding.Configuration;

/// <summary>
/// Extended configuration for seeding users with custom customization functionality
/// </summary>
/// <typeparam name="TUser">The user type to seed that extends ZallelorUser</typeparam>
public class ExtendedUserSeedConfiguration<TUser> : UserSeedConfiguration where TUser : ZallelorUser
{
    /// <summary>
    /// Custom initializer for user properties
    /// </summary>
    public CustomUserInitializer<TUser>? CustomizeUser { get; set; }
}

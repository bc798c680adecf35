/*
 * Groups the identity settings into four nullable sections. Each section is a nested class whose
 * property initializers supply a value whenever that section object exists but a property is left
 * unset, for example when bound configuration names only some of the keys.
 */
namespace Zallelor.Auth.Core.Features.Auth;

/// <summary>
/// Identity system settings; a section left null gets the library's defaults.
/// </summary>
public class ZallelorIdentityOptions
{
    public PasswordSettings? Password { get; set; }
    public LockoutSettings? Lockout { get; set; }
    public UserSettings? User { get; set; }
    public SignInSettings? SignIn { get; set; }

    public class PasswordSettings
    {
        public bool RequireDigit { get; set; } = true;
        public bool RequireLowercase { get; set; } = true;
        public bool RequireUppercase { get; set; } = true;
        public bool RequireNonAlphanumeric { get; set; } = true;
        public int RequiredLength { get; set; } = 8;
        public int RequiredUniqueChars { get; set; } = 1;
    }

    public class LockoutSettings
    {
        /// <summary>
        /// The lockout span is counted in whole minutes, so 15 gives a quarter hour and a span
        /// shorter than one minute cannot be set.
        /// </summary>
        public int DefaultLockoutTimeSpanMinutes { get; set; } = 15;
        public int MaxFailedAccessAttempts { get; set; } = 5;
        public bool AllowedForNewUsers { get; set; } = true;
    }

    public class UserSettings
    {
        public bool RequireUniqueEmail { get; set; } = true;
        public string? AllowedUserNameCharacters { get; set; }
    }

    public class SignInSettings
    {
        public bool RequireConfirmedEmail { get; set; }
        public bool RequireConfirmedPhoneNumber { get; set; }
        public bool RequireConfirmedAccount { get; set; }
    }
}

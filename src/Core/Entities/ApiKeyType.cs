namespace Zallelor.Auth.Core.Entities
{
    /// <summary>
    /// Represents the type of an API key.
    /// </summary>
    public enum ApiKeyType
    {
        /// <summary>
        /// An API key that is associated with a specific user.
        /// </summary>
        UserAssociated,

        /// <summary>
        /// A standalone API key, not tied to any specific user, with its own roles and permissions.
        /// </summary>
        Standalone,

        /// <summary>
        /// A system-level API key, typically used for automated tasks or internal services.
        /// </summary>
        System
    }
}

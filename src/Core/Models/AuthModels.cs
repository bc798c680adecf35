/*
 * Immutable positional records that carry the input for logging in and for registering an account.
 */
namespace Zallelor.Auth.Core.Models
{
    /// <summary>
    /// RememberMe is false unless the caller passes it.
    /// </summary>
    public record LoginRequest(
        string Username,
        string Password,
        bool RememberMe = false);

    /// <summary>
    /// FirstName and LastName are optional and default to null.
    /// </summary>
    public record RegisterRequest(
        string Username,
        string Email,
        string Password,
        string? FirstName = null,
        string? LastName = null);
}

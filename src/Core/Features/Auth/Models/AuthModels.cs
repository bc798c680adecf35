namespace Zallelor.Auth.Core.Features.Auth.Models;

/// <summary>
/// Body of a successful login or refresh: the tokens, their expiry times and the signed-in user.
/// </summary>
public class LoginResponse
{
    public string? Token { get; set; }
    public DateTime? Expiration { get; set; }
    public string? RefreshToken { get; set; }
    public DateTime? RefreshTokenExpiration { get; set; }
    public UserResponse User { get; set; } = new();
}

/// <summary>
/// The user part of a login response.
/// </summary>
public class UserResponse
{
    public string Id { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
}

/// <summary>
/// Refresh token exchange request.
/// </summary>
public record RefreshTokenRequest(string RefreshToken);

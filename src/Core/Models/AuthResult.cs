/*
 * Holds the outcome of an authentication attempt: a success flag, access and refresh tokens with
 * their expiry times, the user, an error message and optional extra string data.
 */
using System.Security.Claims;
using Zallelor.Auth.Core.Entities;

namespace Zallelor.Auth.Core.Models;

public class AuthResult
{
    public bool Succeeded { get; set; }
    public string? Token { get; set; }
    public string? RefreshToken { get; set; }
    public DateTime? Expiration { get; set; }
    public DateTime? RefreshTokenExpiration { get; set; }
    public ZallelorUser? User { get; set; }
    public string? ErrorMessage { get; set; }
    public IDictionary<string, string>? AdditionalData { get; set; }
}

/*
 * Carries an authentication outcome: success flag, access and refresh tokens with expiry times,
 * the user, an error message and extra string pairs.
 */
using System;
using System.Collections.Generic;
using Zallelor.Auth.Core.Entities;

namespace Zallelor.Auth.Core.Features.Auth;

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

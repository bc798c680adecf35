namespace Zallelor.Auth.Core.Features.Impersonation;

/// <summary>
/// Represents information about an active impersonation session.
/// </summary>
/// <param name="OriginalUserId">The ID of the original user.</param>
/// <param name="ImpersonatedUserId">The ID of the impersonated user.</param>
/// <param name="ImpersonationStartTime">The time when impersonation started.</param>
public record ImpersonationInfo(
    string OriginalUserId,
    string ImpersonatedUserId,
    DateTimeOffset ImpersonationStartTime
); 

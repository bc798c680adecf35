using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Zallelor.Auth.Core.Entities;

namespace Zallelor.Auth.Core.Features.Impersonation;

/// <summary>
/// Middleware for enhancing the UI experience during user impersonation.
/// Adds headers that can be used by the front-end to display impersonation status.
/// </summary>
public class ImpersonationUiMiddleware
{
    /// <summary>
    /// Next stage of the pipeline; the headers below are added when its response starts.
    /// </summary>
    private readonly RequestDelegate _next;
    
    /// <summary>
    /// Creates a new instance of the ImpersonationUiMiddleware.
    /// </summary>
    /// <param name="next">The next request delegate in the pipeline.</param>
    public ImpersonationUiMiddleware(RequestDelegate next)
    {
        _next = next;
    }
    
    /// <summary>
    /// Processes the HTTP request.
    /// </summary>
    /// <param name="context">The HTTP context.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task InvokeAsync(HttpContext context)
    {
        // The headers are added when the response starts, since they can't be changed after that.
        context.Response.OnStarting(() =>
        {
            // Check if there's an impersonation in progress
            if (context.Items.TryGetValue("IsImpersonating", out var isImpersonating) && 
                isImpersonating is bool && (bool)isImpersonating)
            {
                // Add header to indicate impersonation
                context.Response.Headers.Append("X-Impersonating", "true");
            
                // Add headers with user information if available
                if (context.Items.TryGetValue("OriginalUser", out var originalUserObj) && 
                    originalUserObj is ZallelorUser originalUser)
                {
                    // A user with no UserName still gets the header, with an empty value.
                    context.Response.Headers.Append("X-Original-User", originalUser.UserName ?? string.Empty);
                }
            
                // Each user header is independent: X-Impersonating is sent whenever the flag is true,
                // even when neither user object is present in Items or is a ZallelorUser.
                if (context.Items.TryGetValue("ImpersonatedUser", out var impersonatedUserObj) && 
                    impersonatedUserObj is ZallelorUser impersonatedUser)
                {
                    context.Response.Headers.Append("X-Impersonated-User", impersonatedUser.UserName ?? string.Empty);
                }
            }
            return Task.CompletedTask;
        });

        await _next(context);
    }
} 

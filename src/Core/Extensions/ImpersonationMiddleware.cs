using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zallelor.Auth.Core.Services;
using System;
using System.Threading.Tasks;

namespace Zallelor.Auth.Core.Extensions
{
    /// <summary>
    /// Middleware for handling user impersonation
    /// </summary>
    public class ImpersonationMiddleware
    {
        private readonly RequestDelegate _next;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImpersonationMiddleware"/> class.
        /// </summary>
        /// <param name="next">The next middleware in the pipeline</param>
        public ImpersonationMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// Invokes the middleware to handle impersonation context
        /// </summary>
        /// <param name="context">HTTP context</param>
        /// <param name="impersonationService">The impersonation service</param>
        /// <returns>A task representing the asynchronous operation</returns>
        public async Task InvokeAsync(HttpContext context, ImpersonationService impersonationService)
        {
            // Check if we're impersonating before the request
            if (impersonationService.IsImpersonating())
            {
                // Get the original and impersonated users
                var originalUser = await impersonationService.GetOriginalUserAsync();
                // Both users are looked up on every request while impersonation is active, which
                // costs two calls per request.
                var impersonatedUser = await impersonationService.GetImpersonatedUserAsync();

                // Impersonation is flagged only when both users resolve; if either lookup returns
                // null the request runs as if not impersonating.
                if (originalUser != null && impersonatedUser != null)
                {
                    // Store impersonation info in the context for request processing
                    context.Items["IsImpersonating"] = true;
                    // These keys must match the ones ImpersonationUiMiddleware reads, and the
                    // stored objects must be ZallelorUser for the header names to be added.
                    context.Items["OriginalUser"] = originalUser;
                    context.Items["ImpersonatedUser"] = impersonatedUser;
                }
            }

            // Call the next middleware in the pipeline
            await _next(context);
        }
    }

    /// <summary>
    /// Middleware for UI notification of impersonation
    /// </summary>
    public class ImpersonationUiMiddleware
    {
        private readonly RequestDelegate _next;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImpersonationUiMiddleware"/> class.
        /// </summary>
        /// <param name="next">The next middleware in the pipeline</param>
        public ImpersonationUiMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// Invokes the middleware to add impersonation UI components
        /// </summary>
        /// <param name="context">HTTP context</param>
        /// <returns>A task representing the asynchronous operation</returns>
        public async Task InvokeAsync(HttpContext context)
        {
            // Inject UI headers if impersonating, while the headers are still writable
            context.Response.OnStarting(() =>
            {
                // The callback runs when the response starts, after later middleware has run, so
                // it sees Items set anywhere earlier in the same request. The value must be a
                // boxed true bool to count.
                if (context.Items.TryGetValue("IsImpersonating", out var isImpersonating) && 
                    isImpersonating is bool && (bool)isImpersonating)
                {
                    // Add a header for UI components to detect impersonation
                    context.Response.Headers.Append("X-Impersonating", "true");
                    
                    // Add the user names for UI clients
                    if (context.Items.TryGetValue("OriginalUser", out var originalUserObj))
                    {
                        // An item that is not a ZallelorUser is skipped quietly, so the
                        // X-Impersonating header can be sent without a name header.
                        var originalUser = originalUserObj as Entities.ZallelorUser;
                        if (originalUser != null)
                        {
                            // A null UserName is sent as an empty header value rather than leaving
                            // the header out.
                            context.Response.Headers.Append("X-Original-User", originalUser.UserName ?? string.Empty);
                        }
                    }
                    
                    if (context.Items.TryGetValue("ImpersonatedUser", out var impersonatedUserObj))
                    {
                        var impersonatedUser = impersonatedUserObj as Entities.ZallelorUser;
                        if (impersonatedUser != null)
                        {
                            context.Response.Headers.Append("X-Impersonated-User", impersonatedUser.UserName ?? string.Empty);
                        }
                    }
                }

                // The callback is synchronous work wrapped in a completed task, as OnStarting
                // needs a Task-returning delegate.
                return Task.CompletedTask;
            });

            // Let the request complete
            await _next(context);
        }
    }

    /// <summary>
    /// Extension methods for impersonation middleware
    /// </summary>
    public static class ImpersonationMiddlewareExtensions
    {
        /// <summary>
        /// Adds the impersonation middleware to the application pipeline
        /// </summary>
        /// <param name="builder">The application builder</param>
        /// <returns>The application builder for chaining</returns>
        public static IApplicationBuilder UseImpersonation(this IApplicationBuilder builder)
        {
            // For the UI middleware to see the flags, this must run in the same request before the
            // response starts; pipeline order decides which middleware writes Items first.
            return builder.UseMiddleware<ImpersonationMiddleware>();
        }

        /// <summary>
        /// Adds the impersonation UI middleware to the application pipeline
        /// </summary>
        /// <param name="builder">The application builder</param>
        /// <returns>The application builder for chaining</returns>
        public static IApplicationBuilder UseImpersonationUi(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ImpersonationUiMiddleware>();
        }
    }
}

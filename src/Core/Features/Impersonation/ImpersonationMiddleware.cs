/*
 * When the impersonation cookie is present, loads the original and impersonated users through
 * IImpersonationService and puts them in HttpContext.Items for later components, then always
 * passes the request on. The extension methods add this middleware and ImpersonationUiMiddleware
 * to a pipeline.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Zallelor.Auth.Core.Entities;
using System.Threading.Tasks;
using System.Security.Claims;
using System.Text.Encodings.Web;

namespace Zallelor.Auth.Core.Features.Impersonation
{
    public class ImpersonationMiddleware
    {
        private readonly RequestDelegate _next;

        public ImpersonationMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// The service is an InvokeAsync parameter, not a constructor one, so it is resolved from
        /// the request's services on each call.
        /// </summary>
        public async Task InvokeAsync(HttpContext context, IImpersonationService impersonationService)
        {
            if (impersonationService.IsImpersonating())
            {
                var originalUser = await impersonationService.GetOriginalUserAsync();
                var impersonatedUser = await impersonationService.GetImpersonatedUserAsync();

                // If either lookup fails nothing is written, so readers must treat a missing
                // IsImpersonating key as not impersonating.
                if (originalUser != null && impersonatedUser != null)
                {
                    // Store impersonation info in HttpContext.Items
                    context.Items["IsImpersonating"] = true;
                    context.Items["OriginalUser"] = originalUser;
                    context.Items["ImpersonatedUser"] = impersonatedUser;
                }
            }

            await _next(context);
        }
    }

    public static class ImpersonationMiddlewareExtensions
    {
        public static IApplicationBuilder UseImpersonation(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ImpersonationMiddleware>();
        }
        
        public static IApplicationBuilder UseImpersonationUi(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ImpersonationUiMiddleware>();
        }
    }
}

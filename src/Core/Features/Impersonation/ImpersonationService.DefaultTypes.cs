using Microsoft.AspNetCore.Http;
using Zallelor.Auth.Core.Features.Auth.Interfaces;
using Zallelor.Auth.Core.Features.Users;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Data.Context;
using System;
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Zallelor.Auth.Core.Features.Auth.Models;
using Zallelor.Auth.Core.Features.ApiKeys;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Zallelor.Auth.Core.Features.Impersonation;

/// <summary>
/// Service for managing user impersonation functionality with a custom user type.
/// </summary>
public class ImpersonationService<TUser> : ImpersonationService<ZallelorAuthDbContext, TUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>, IImpersonationService 
    where TUser : IdentityUser, new()
{
    /// <summary>
    /// Creates a new instance of the ImpersonationService.
    /// </summary>
    /// <param name="signInManager">The sign-in manager for user authentication.</param>
    /// <param name="userManager">The user manager for user identity operations.</param>
    /// <param name="httpContextAccessor">The HTTP context accessor for accessing request context.</param>
    /// <param name="authService">The authentication service for generating JWT tokens.</param>
    /// <param name="userService">The user service for loading roles and permissions.</param>
    public ImpersonationService(
        SignInManager<TUser> signInManager,
        UserManager<TUser> userManager,
        IHttpContextAccessor httpContextAccessor,
        IAuthService authService,
        IUserService userService)
        : base(signInManager, userManager, httpContextAccessor, authService, userService)
    {
    }
}

/// <summary>
/// Service for managing user impersonation functionality.
/// </summary>
public class ImpersonationService : ImpersonationService<ZallelorUser>, IImpersonationService
{
    /// <summary>
    /// Creates a new instance of the ImpersonationService.
    /// </summary>
    /// <param name="signInManager">The sign-in manager for user authentication.</param>
    /// <param name="userManager">The user manager for user identity operations.</param>
    /// <param name="httpContextAccessor">The HTTP context accessor for accessing request context.</param>
    /// <param name="authService">The authentication service for generating JWT tokens.</param>
    /// <param name="userService">The user service for loading roles and permissions.</param>
    public ImpersonationService(
        SignInManager<ZallelorUser> signInManager,
        UserManager<ZallelorUser> userManager,
        IHttpContextAccessor httpContextAccessor,
        IAuthService authService,
        IUserService userService)
        : base(signInManager, userManager, httpContextAccessor, authService, userService)
    {
    }
    
    /// <summary>
    /// Factory method to create a new instance of the ImpersonationService from an IServiceProvider.
    /// </summary>
    /// <param name="serviceProvider">The service provider to resolve dependencies from.</param>
    /// <returns>A new instance of ImpersonationService.</returns>
    public static ImpersonationService Create(IServiceProvider serviceProvider)
    {
        // Resolves the same five dependencies the constructor takes, for callers that build the
        // service outside the container. GetRequiredService throws if any one is not registered,
        // so a missing SignInManager or IAuthService fails here rather than later during
        // impersonation. Only the ZallelorUser variant is built here, so hosts using a custom user
        // type need the generic registration instead.
        return new ImpersonationService(
            serviceProvider.GetRequiredService<SignInManager<ZallelorUser>>(),
            serviceProvider.GetRequiredService<UserManager<ZallelorUser>>(),
            serviceProvider.GetRequiredService<IHttpContextAccessor>(),
            serviceProvider.GetRequiredService<IAuthService>(),
            serviceProvider.GetRequiredService<IUserService>());
    }
} 

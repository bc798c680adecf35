/*
 * Binds the generic UserService base to the concrete context, user, role, permission and API key
 * types, passing the repository and UserManager through its primary constructor and exposing it as
 * IUserService.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Interfaces;
using Zallelor.Auth.Data;
using Zallelor.Auth.Data.Context;

namespace Zallelor.Auth.Core.Services;

public class UserService(
    IZallelorAuthRepository<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey> repository,
    UserManager<ZallelorUser> userManager)
    : UserService<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>(repository, userManager),
        IUserService;

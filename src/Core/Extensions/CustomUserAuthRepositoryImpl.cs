/*
 * Closes the generic Entity Framework repository over the default context, role, permission and
 * API key types while leaving the user type open. The constructor only forwards its context, user
 * manager and role manager to the base.
 */
using Microsoft.AspNetCore.Identity;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Data;
using Zallelor.Auth.Data.Context;

namespace Zallelor.Auth.Core.Extensions
{
    public class CustomUserAuthRepositoryImpl<TUser> : EntityFrameworkZallelorAuthRepository<ZallelorAuthDbContext, TUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>,
        IZallelorAuthRepository<ZallelorAuthDbContext, TUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>
    where TUser : IdentityUser, new()
    {
        public CustomUserAuthRepositoryImpl(
            ZallelorAuthDbContext context,
            UserManager<TUser> userManager,
            RoleManager<ZallelorRole> roleManager)
            : base(context, userManager, roleManager)
        {

        }
    }
}

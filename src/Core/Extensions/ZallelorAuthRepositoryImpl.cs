/*
 * Closes the generic Entity Framework repository over all the default types, giving the
 * non-generic AddZallelorAuthCoreServices a concrete class to bind the repository interface to.
 */
using Microsoft.AspNetCore.Identity;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Data;
using Zallelor.Auth.Data.Context;

namespace Zallelor.Auth.Core.Extensions
{
    /// <summary>
    /// Lists the repository interface again beside the base class; the constructor adds nothing and
    /// only passes its three dependencies to the base.
    /// </summary>
    public class ZallelorAuthRepositoryImpl : EntityFrameworkZallelorAuthRepository<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>,
        IZallelorAuthRepository<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>
    {
        /// <summary>
        /// UserManager&lt;ZallelorUser&gt; and RoleManager&lt;ZallelorRole&gt; must be registered for these
        /// types, or resolving the repository fails.
        /// </summary>
        public ZallelorAuthRepositoryImpl(
            ZallelorAuthDbContext context,
            UserManager<ZallelorUser> userManager,
            RoleManager<ZallelorRole> roleManager)
            : base(context, userManager, roleManager)
        {
        }
    }
}

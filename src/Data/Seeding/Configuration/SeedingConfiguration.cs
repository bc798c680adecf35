/*
 * Declares a callback that receives a ZallelorUser-derived user to modify.
 */
using Zallelor.Auth.Core.Entities;

namespace Zallelor.Auth.Data.Seeding.Configuration;

public delegate void CustomUserInitializer<TUser>(TUser user)
    where TUser : ZallelorUser;

using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Models;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Zallelor.Auth.Core.Interfaces
{
    /// <summary>
    /// Core authentication service interface
    /// </summary>
    public interface IAuthService
    {
        /// <summary>
        /// Authenticate a user with username/password
        /// </summary>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        /// <returns>Authentication result</returns>
        Task<AuthResult> AuthenticateAsync(string username, string password);
        
        /// <summary>
        /// Generate authentication token for a user
        /// </summary>
        /// <param name="user">User entity</param>
        /// <returns>JWT token</returns>
        Task<string> GenerateTokenAsync(ZallelorUser user);

        /// <summary>
        /// Create a ClaimsPrincipal from user entity
        /// </summary>
        /// <param name="user">User entity</param>
        /// <returns>ClaimsPrincipal for use with authentication</returns>
        Task<ClaimsPrincipal> CreateClaimsPrincipalAsync(ZallelorUser user);
    }
    
    /// <summary>
    /// JWT authentication service interface
    /// </summary>
    public interface IJwtAuthService : IAuthService
    {
        /// <summary>
        /// Refresh an authentication token
        /// </summary>
        /// <param name="refreshToken">Refresh token</param>
        /// <returns>Authentication result with new token</returns>
        Task<AuthResult> RefreshTokenAsync(string refreshToken);
    }
}

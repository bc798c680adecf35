/*
 * Issues and checks HMAC-SHA256 signed JWTs for ASP.NET Core Identity users, and keeps a random
 * refresh token as a pair of user claims in the identity store. AuthenticateAsync and
 * RefreshTokenAsync both end in GenerateTokenAsync, which gathers identity fields, stored claims,
 * roles and effective permissions from UserManager and IUserService into one signed token.
 * CreateClaimsPrincipalForUserAsync builds the same claim set, minus the jti, as an in-memory
 * principal. Reflection lets user types other than ZallelorUser supply IsActive, LastLoginAt,
 * FirstName and LastName when they declare them. Sign-in and sign-out do nothing, so session state
 * lives only in the token and the two refresh-token claims.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Interfaces;
using Zallelor.Auth.Core.Models;
using Zallelor.Auth.Core.Options;
using Zallelor.Auth.Data.Context;

namespace Zallelor.Auth.Providers.JWT
{
    /// <summary>
    /// The new() constraint on TUser is what lets GenerateTokenAsync(ZallelorUser) build a fresh
    /// TUser from copied fields when the store has no matching user.
    /// </summary>
    public class JwtAuthService<TContext, TUser, TRole, TPermission, TApiKey> : IJwtAuthService
        where TContext : DbContext
        where TUser : IdentityUser, new()
        where TRole : IdentityRole, new()
        where TPermission : class, new()
        where TApiKey : class, new()
    {
        private readonly UserManager<TUser> _userManager;
        private readonly IUserService _userService;
        private readonly JwtOptions _options;

        public JwtAuthService(
            UserManager<TUser> userManager,
            IUserService userService,
            IOptions<JwtOptions> options)
        {
            _userManager = userManager;
            _userService = userService;
            // Options are read once here, and every method in this instance uses this same
            // snapshot of Key, Issuer, Audience and the expiration settings.
            _options = options.Value;
        }

        private string GenerateRefreshToken()
        {
            // Sixty-four random bytes encode to an 88-character Base64 string: 21 full three-byte
            // groups plus one leftover byte give 22 four-character blocks, the last ending in
            // "==".
            var randomNumber = new byte[64];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomNumber);
                return Convert.ToBase64String(randomNumber);
            }
        }

        public async Task<AuthResult> AuthenticateAsync(string username, string password)
        {
            // The input is tried first as a user name and only then as an email, so a value
            // matching one user's name and another user's email resolves to the name match.
            var user = await _userManager.FindByNameAsync(username);
            if (user == null)
            {
                user = await _userManager.FindByEmailAsync(username);
            }

            // An unknown user and a wrong password return the same message, so the caller cannot
            // tell the two cases apart.
            if (user == null || !await _userManager.CheckPasswordAsync(user, password))
            {
                return new AuthResult { Succeeded = false, ErrorMessage = "Invalid username or password" };
            }

            // Handle IsActive check generically - try to get it through reflection if needed
            bool isActive = true;
            // Same rule as IsUserActive: if the property is missing or is not a bool, the account
            // counts as active.
            if (user is ZallelorUser zallelorUser)
            {
                isActive = zallelorUser.IsActive;
            }
            else
            {
                var isActiveProperty = user.GetType().GetProperty("IsActive");
                if (isActiveProperty != null)
                {
                    var value = isActiveProperty.GetValue(user);
                    if (value is bool boolValue)
                    {
                        isActive = boolValue;
                    }
                }
            }

            if (!isActive)
            {
                return new AuthResult { Succeeded = false, ErrorMessage = "Account is disabled" };
            }

            // Update LastLoginAt - try to set it if the property exists
            if (user is ZallelorUser zallelorUserForUpdate)
            {
                // LastLoginAt is only written after the active check passes, so a disabled account
                // keeps its previous value.
                zallelorUserForUpdate.LastLoginAt = DateTimeOffset.UtcNow;
                await _userManager.UpdateAsync(user);
            }
            else
            {
                // Try to set LastLoginAt through reflection if it exists
                var lastLoginAtProperty = user.GetType().GetProperty("LastLoginAt");
                // The reflection path writes only a settable property typed exactly
                // DateTimeOffset; a property typed DateTimeOffset? fails the type comparison and
                // is left untouched.
                if (lastLoginAtProperty != null && lastLoginAtProperty.PropertyType == typeof(DateTimeOffset) && lastLoginAtProperty.CanWrite)
                {
                    lastLoginAtProperty.SetValue(user, DateTimeOffset.UtcNow);
                    await _userManager.UpdateAsync(user);
                }
            }

            // The token's own exp claim comes from a separate clock read inside
            // GenerateTokenAsync. With ExpirationMinutes = 30, both that claim and this Expiration
            // land about thirty minutes ahead, with this value read slightly later.
            var token = await GenerateTokenAsync(user);
            var expiration = DateTime.UtcNow.AddMinutes(_options.ExpirationMinutes);

            // Convert user to ZallelorUser for the result
            var castedUser = user as ZallelorUser;
            ZallelorUser? resultUser;
            if (castedUser != null)
            {
                resultUser = castedUser;
            }
            else
            {
                // IsActive is set to true first, but CopyCommonProperties can overwrite it with
                // the source's own IsActive when that property is a bool; either way the account
                // already passed the active check above.
                resultUser = new ZallelorUser
                {
                    Id = user.Id,
                    UserName = user.UserName,
                    Email = user.Email,
                    IsActive = true
                };

                // Copy over any additional properties
                CopyCommonProperties(user, resultUser);
            }

            var result = new AuthResult
            {
                Succeeded = true,
                Token = token,
                Expiration = expiration,
                User = resultUser,
                AdditionalData = new Dictionary<string, string>
                {
                    { "token_type", "Bearer" }
                }
            };

            // Generate and store refresh token if enabled
            if (_options.EnableRefreshTokens)
            {
                // The expiration is counted in whole days from now in UTC; with
                // RefreshTokenExpirationDays = 7 it falls seven days after this call.
                result.RefreshToken = GenerateRefreshToken();
                result.RefreshTokenExpiration = DateTime.UtcNow.AddDays(_options.RefreshTokenExpirationDays);

                // Store refresh token in the database
                var refreshTokenClaim = new Claim("refresh_token", result.RefreshToken);
                // The "O" format writes a round-trip ISO 8601 string; since the value is UTC it
                // ends in Z, which RefreshTokenAsync parses back with RoundtripKind as a UTC
                // DateTime.
                var refreshTokenExpClaim = new Claim("refresh_token_expiration", result.RefreshTokenExpiration.Value.ToString("O"));

                // Only the earlier refresh-token claims are replaced; the user's other claims stay.
                await _userManager.RemoveClaimsAsync(user, (await _userManager.GetClaimsAsync(user))
                    .Where(c => c.Type == "refresh_token" || c.Type == "refresh_token_expiration"));
                // The new pair is added only after the old pair is removed, so after this path the
                // user holds exactly one refresh_token and one refresh_token_expiration claim.
                await _userManager.AddClaimsAsync(user, new[] { refreshTokenClaim, refreshTokenExpClaim });
            }

            return result;
        }

        /// <summary>
        /// Checks run in a fixed order, each with its own failure message: the feature switch, the
        /// owner lookup, the active flag, then expiry. Only after all four pass is the pair
        /// rotated, so the presented token stops matching any stored claim.
        /// </summary>
        public async Task<AuthResult> RefreshTokenAsync(string refreshToken)
        {
            if (!_options.EnableRefreshTokens)
            {
                return new AuthResult { Succeeded = false, ErrorMessage = "Refresh tokens are not enabled" };
            }

            // Find user by refresh token
            var users = _userManager.Users.AsEnumerable();
            // Walks every user in turn, waiting synchronously on each user's claims, and stops at
            // the first user holding a refresh_token claim equal to the presented value.
            var user = users.FirstOrDefault(u =>
                _userManager.GetClaimsAsync(u).Result.Any(c =>
                    c.Type == "refresh_token" && c.Value == refreshToken));

            if (user == null)
            {
                return new AuthResult { Succeeded = false, ErrorMessage = "Invalid refresh token" };
            }

            if (!IsUserActive(user))
            {
                return new AuthResult { Succeeded = false, ErrorMessage = "Account is disabled" };
            }

            // Check if refresh token has expired
            var claims = await _userManager.GetClaimsAsync(user);
            var refreshTokenExpClaim = claims.FirstOrDefault(c => c.Type == "refresh_token_expiration");

            // A missing expiration claim, an unparseable value and a past date all give the same
            // "expired" result. The parsed value keeps Kind Utc, so it compares directly with
            // DateTime.UtcNow.
            if (refreshTokenExpClaim == null ||
                !DateTime.TryParse(refreshTokenExpClaim.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var refreshTokenExpiration) ||
                refreshTokenExpiration < DateTime.UtcNow)
            {
                return new AuthResult { Succeeded = false, ErrorMessage = "Refresh token has expired" };
            }

            // Generate new tokens
            var token = await GenerateTokenAsync(user);
            // The access token and the replacement refresh token are created before the stored
            // claims change, so a throw here leaves the old pair in place.
            var expiration = DateTime.UtcNow.AddMinutes(_options.ExpirationMinutes);

            // Generate new refresh token
            var newRefreshToken = GenerateRefreshToken();
            var newRefreshTokenExpiration = DateTime.UtcNow.AddDays(_options.RefreshTokenExpirationDays);

            // Update stored refresh token
            await _userManager.RemoveClaimsAsync(user, claims
                .Where(c => c.Type == "refresh_token" || c.Type == "refresh_token_expiration"));
            // Removal uses the claims list read before the expiry check; it holds the old pair,
            // which is what gets replaced here.
            await _userManager.AddClaimsAsync(user, new[]
            {
                new Claim("refresh_token", newRefreshToken),
                new Claim("refresh_token_expiration", newRefreshTokenExpiration.ToString("O"))
            });

            // Convert user to ZallelorUser for the result
            var castedUser = user as ZallelorUser;
            // Same conversion as in AuthenticateAsync, so both paths hand back a ZallelorUser
            // whatever TUser is.
            ZallelorUser? resultUser;
            if (castedUser != null)
            {
                resultUser = castedUser;
            }
            else
            {
                resultUser = new ZallelorUser
                {
                    Id = user.Id,
                    UserName = user.UserName,
                    Email = user.Email,
                    IsActive = true
                };

                // Copy over any additional properties
                CopyCommonProperties(user, resultUser);
            }

            return new AuthResult
            {
                Succeeded = true,
                Token = token,
                RefreshToken = newRefreshToken,
                Expiration = expiration,
                RefreshTokenExpiration = newRefreshTokenExpiration,
                User = resultUser,
                AdditionalData = new Dictionary<string, string>
                {
                    { "token_type", "Bearer" }
                }
            };
        }

        /// <summary>
        /// Inside the generic class the calls below bind to the TUser overload. For JwtAuthService,
        /// where TUser is ZallelorUser, any non-null argument takes the first branch.
        /// </summary>
        public async Task<string> GenerateTokenAsync(ZallelorUser user)
        {
            if (user is TUser typedUser)
            {
                return await GenerateTokenAsync(typedUser);
            }

            // If it's not the expected type, try to find the corresponding user in our context
            var foundUser = await _userManager.FindByIdAsync(user.Id);
            // The store lookup by Id is preferred, so a user found there contributes stored claims
            // and roles instead of only the three copied fields.
            if (foundUser != null)
            {
                return await GenerateTokenAsync(foundUser);
            }

            // If no user found, create a new instance of the database-specific user type
            var newUser = new TUser
            {
                Id = user.Id,
                UserName = user.UserName,
                Email = user.Email
            };

            // Use the database-specific user type for token generation
            return await GenerateTokenAsync(newUser);
        }

        public async Task<string> GenerateTokenAsync(TUser user)
        {
            // Identity claims come first, then the name claims, then jti, stored claims, roles and
            // permissions, in that order.
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id),
                new Claim(ClaimTypes.Name, user.UserName ?? string.Empty),
                new Claim(ClaimTypes.Email, user.Email ?? string.Empty),
            };

            // Handle ZallelorUser with its specific properties
            if (user is ZallelorUser zallelorUser)
            {
                claims.Add(new Claim("firstName", zallelorUser.FirstName ?? string.Empty));
                claims.Add(new Claim("lastName", zallelorUser.LastName ?? string.Empty));
            }
            else
            {
                // If it's not a ZallelorUser, try to get the properties via reflection
                var firstNameProperty = user.GetType().GetProperty("FirstName");
                if (firstNameProperty != null)
                {
                    var value = firstNameProperty.GetValue(user) as string;
                    claims.Add(new Claim("firstName", value ?? string.Empty));
                }

                var lastNameProperty = user.GetType().GetProperty("LastName");
                if (lastNameProperty != null)
                {
                    var value = lastNameProperty.GetValue(user) as string;
                    claims.Add(new Claim("lastName", value ?? string.Empty));
                }
            }

            // A new Guid per call makes every token's jti unique, even when two tokens are issued
            // for the same user in the same second.
            claims.Add(new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()));

            // Stored claims are appended as they are, with no filtering by type and no removal of
            // duplicates.
            var userClaims = await _userManager.GetClaimsAsync(user);
            claims.AddRange(userClaims);

            var roles = await _userManager.GetRolesAsync(user);
            foreach (var role in roles)
            {
                claims.Add(new Claim(ClaimTypes.Role, role));
            }

            // Each effective permission becomes its own "permission" claim carrying the
            // permission's Name, so a user with three permissions gets three claims.
            var permissions = await _userService.GetEffectivePermissionsAsync(user.Id);
            foreach (var permission in permissions)
            {
                claims.Add(new Claim("permission", permission.Name));
            }

            // ValidateTokenAsync builds its key the same way from the same option, so both sides
            // must see the same Key string for signatures to match.
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_options.Key));
            var credentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

            // An empty Issuer or Audience is left out of the token, which matches
            // ValidateTokenAsync turning off those checks when the option is empty.
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(claims),
                Expires = DateTime.UtcNow.AddMinutes(_options.ExpirationMinutes),
                SigningCredentials = credentials,
                Issuer = string.IsNullOrEmpty(_options.Issuer) ? null : _options.Issuer,
                Audience = string.IsNullOrEmpty(_options.Audience) ? null : _options.Audience
            };

            var tokenHandler = new JwtSecurityTokenHandler();
            var token = tokenHandler.CreateToken(tokenDescriptor);
            // WriteToken serializes the token to the compact header.payload.signature form
            // returned to callers.
            return tokenHandler.WriteToken(token);
        }

        /// <summary>
        /// Follows the same lookup order as GenerateTokenAsync(ZallelorUser), but when the store
        /// has no user it builds a principal from the argument alone instead of constructing a
        /// TUser.
        /// </summary>
        public async Task<ClaimsPrincipal> CreateClaimsPrincipalAsync(ZallelorUser user)
        {
            // Try to get the TUser from the user ID since the ZallelorUser passed may not be the same type
            if (user is TUser typedUser)
            {
                return await CreateClaimsPrincipalForUserAsync(typedUser);
            }

            // If it's not the expected type, try to find the corresponding user in our context
            var foundUser = await _userManager.FindByIdAsync(user.Id);
            if (foundUser != null)
            {
                return await CreateClaimsPrincipalForUserAsync(foundUser);
            }

            // If no user found, return a minimal principal with the available data
            return CreateDefaultClaimsPrincipal(user);
        }

        public async Task<ClaimsPrincipal> CreateClaimsPrincipalForUserAsync(TUser user)
        {
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id),
                new Claim(ClaimTypes.Name, user.UserName ?? string.Empty),
                new Claim(ClaimTypes.Email, user.Email ?? string.Empty),
            };

            // Handle ZallelorUser with its specific properties
            if (user is ZallelorUser zallelorUser)
            {
                claims.Add(new Claim("firstName", zallelorUser.FirstName ?? string.Empty));
                claims.Add(new Claim("lastName", zallelorUser.LastName ?? string.Empty));
            }
            else
            {
                // If it's not a ZallelorUser, try to get the properties via reflection
                var firstNameProperty = user.GetType().GetProperty("FirstName");
                if (firstNameProperty != null)
                {
                    var value = firstNameProperty.GetValue(user) as string;
                    claims.Add(new Claim("firstName", value ?? string.Empty));
                }

                var lastNameProperty = user.GetType().GetProperty("LastName");
                if (lastNameProperty != null)
                {
                    var value = lastNameProperty.GetValue(user) as string;
                    claims.Add(new Claim("lastName", value ?? string.Empty));
                }
            }

            var userClaims = await _userManager.GetClaimsAsync(user);
            claims.AddRange(userClaims);

            var roles = await _userManager.GetRolesAsync(user);
            foreach (var role in roles)
            {
                claims.Add(new Claim(ClaimTypes.Role, role));
            }

            var permissions = await _userService.GetEffectivePermissionsAsync(user.Id);
            foreach (var permission in permissions)
            {
                claims.Add(new Claim("permission", permission.Name));
            }

            // Giving the identity an authentication type of "Bearer" makes IsAuthenticated true on
            // the resulting principal.
            var identity = new ClaimsIdentity(claims, "Bearer");
            return new ClaimsPrincipal(identity);
        }

        /// <summary>
        /// Carries only the five fields of the argument, with no stored claims, roles or
        /// permissions, since no store record was found.
        /// </summary>
        private ClaimsPrincipal CreateDefaultClaimsPrincipal(ZallelorUser user)
        {
            var defaultClaims = new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id),
                new Claim(ClaimTypes.Name, user.UserName ?? string.Empty),
                new Claim(ClaimTypes.Email, user.Email ?? string.Empty),
                new Claim("firstName", user.FirstName ?? string.Empty),
                new Claim("lastName", user.LastName ?? string.Empty)
            };

            var defaultIdentity = new ClaimsIdentity(defaultClaims, "Bearer");
            return new ClaimsPrincipal(defaultIdentity);
        }

        /// <summary>
        /// Nothing is stored server-side, so this completes at once and ignores both arguments.
        /// </summary>
        public Task SignInAsync(ZallelorUser user, bool isPersistent = false)
        {
            // JWT tokens don't need explicit sign-in like cookies
            return Task.CompletedTask;
        }

        /// <summary>
        /// No session exists to clear, so this completes at once.
        /// </summary>
        public Task SignOutAsync()
        {
            // JWT tokens are stateless, so no explicit sign-out is needed
            return Task.CompletedTask;
        }

        public Task<bool> ValidateTokenAsync(string token)
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            try
            {
                // Issuer and audience are checked only when configured. ClockSkew is zero,
                // replacing the library's default five-minute tolerance, so a token fails the
                // instant its exp passes.
                var validationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_options.Key)),
                    ValidateIssuer = !string.IsNullOrEmpty(_options.Issuer),
                    ValidIssuer = _options.Issuer,
                    ValidateAudience = !string.IsNullOrEmpty(_options.Audience),
                    ValidAudience = _options.Audience,
                    ValidateLifetime = true,
                    ClockSkew = TimeSpan.Zero
                };

                // The validated principal is discarded; callers learn only whether validation
                // passed.
                tokenHandler.ValidateToken(token, validationParameters, out _);
                return Task.FromResult(true);
            }
            catch
            {
                // Any exception, including a null, malformed, expired or wrongly signed token, is
                // reported as false.
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Checks the ZallelorUser type first, then a readable bool IsActive property found by
        /// reflection.
        /// </summary>
        private static bool IsUserActive(TUser user)
        {
            if (user is ZallelorUser zallelorUser)
            {
                return zallelorUser.IsActive;
            }

            var isActiveProperty = user.GetType().GetProperty("IsActive");
            if (isActiveProperty != null && isActiveProperty.GetValue(user) is bool boolValue)
            {
                return boolValue;
            }

            // A user type with no bool IsActive property is treated as active.
            return true;
        }

        private void CopyCommonProperties(TUser source, ZallelorUser destination)
        {
            // Use reflection to copy common properties between different user types
            var sourceProperties = source.GetType().GetProperties();
            // Destination candidates are the public instance properties of ZallelorUser, read once
            // and searched per source property.
            var destProperties = typeof(ZallelorUser).GetProperties();

            foreach (var sourceProp in sourceProperties)
            {
                // A property is copied only if name and type match exactly and the destination is
                // writable. A source FirstName of type string copies, while one of another type is
                // skipped; Id, UserName and Email are also copied again with the same values.
                var destProp = destProperties.FirstOrDefault(p => p.Name == sourceProp.Name && p.PropertyType == sourceProp.PropertyType && p.CanWrite);
                if (destProp != null)
                {
                    var value = sourceProp.GetValue(source);
                    destProp.SetValue(destination, value);
                }
            }
        }
    }

    // Non-generic version using the default entity types
    public class JwtAuthService : JwtAuthService<ZallelorAuthDbContext, ZallelorUser, ZallelorRole, ZallelorPermission, ZallelorApiKey>
    {
        /// <summary>
        /// Closes the generic service over the default entity types so it can be registered without
        /// naming the type arguments.
        /// </summary>
        public JwtAuthService(
            UserManager<ZallelorUser> userManager,
            IUserService userService,
            IOptions<JwtOptions> options) : base(userManager, userService, options)
        {
        }
    }
}

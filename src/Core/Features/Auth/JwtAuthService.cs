/*
 * Issues and checks HMAC-signed JWT access tokens for Identity users, and manages refresh tokens
 * stored as user claims. AuthenticateAsync looks the user up by name and then by email, checks the
 * password and an optional IsActive flag, and records a login time. It then builds the token
 * through GenerateTokenAsync and, when refresh tokens are on, replaces the user's refresh_token
 * and refresh_token_expiration claims. RefreshTokenAsync finds the user holding a matching
 * refresh_token claim, checks the stored expiry and active flag, and rotates both claims while
 * issuing a new access token. User types other than ZallelorUser are read and written through
 * reflection on like-named properties, and successful results carry a ZallelorUser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Zallelor.Auth.Core.Entities;
using Zallelor.Auth.Core.Features.Auth.Interfaces;
using Zallelor.Auth.Core.Features.Users;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace Zallelor.Auth.Core.Features.Auth
{
    /// <summary>
    /// JWT-based authentication service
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
        /// <summary>
        /// Options are read once in the constructor, and Key, Issuer, Audience and both expiry
        /// lengths are taken from this copy on every call.
        /// </summary>
        private readonly JwtOptions _options;

        public JwtAuthService(
            UserManager<TUser> userManager,
            IUserService userService,
            IOptions<JwtOptions> options)
        {
            _userManager = userManager;
            _userService = userService;
            _options = options.Value;
        }

        /// <summary>
        /// Generates a refresh token
        /// </summary>
        /// <returns>Refresh token string</returns>
        private string GenerateRefreshToken()
        {
            // 64 bytes from the cryptographic random generator become 88 Base64 characters (22
            // groups of 4, the last padded with ==). That exact string is stored as the
            // refresh_token claim and later matched by RefreshTokenAsync.
            var randomNumber = new byte[64];
            using var rng = RandomNumberGenerator.Create();
            rng.GetBytes(randomNumber);
            return Convert.ToBase64String(randomNumber);
        }

        /// <summary>
        /// Authenticates a user with username and password
        /// </summary>
        public async Task<AuthResult> AuthenticateAsync(string username, string password)
        {
            // The one argument is tried first as a user name and, only if that finds nobody, as an
            // email address, so a user whose name equals another user's email wins the lookup.
            TUser? user = await _userManager.FindByNameAsync(username);

            if (user == null)
            {
                user = await _userManager.FindByEmailAsync(username);
            }

            // An unknown user and a wrong password give identical results, so the caller can't
            // tell which check failed.
            if (user == null)
            {
                return new AuthResult
                {
                    Succeeded = false,
                    ErrorMessage = "Invalid username or password"
                };
            }

            if (!await _userManager.CheckPasswordAsync(user, password))
            {
                return new AuthResult
                {
                    Succeeded = false,
                    ErrorMessage = "Invalid username or password"
                };
            }

            // Check if user is active - first try to cast to our ZallelorUser type
            bool isActive = true; // Default to true if we can't determine
            // Without a ZallelorUser, IsActive is read by reflection. A missing property or a
            // non-bool value leaves isActive true, so such accounts count as enabled.
            if (user is ZallelorUser zallelorUser)
            {
                isActive = zallelorUser.IsActive;
            }
            else
            {
                // Try to get IsActive property using reflection if not our ZallelorUser
                var prop = user.GetType().GetProperty("IsActive");
                if (prop != null)
                {
                    var value = prop.GetValue(user);
                    if (value is bool boolValue)
                    {
                        isActive = boolValue;
                    }
                }
            }

            // This check runs after the password check, so "Account is disabled" is only returned
            // to callers who gave the right password.
            if (!isActive)
            {
                return new AuthResult
                {
                    Succeeded = false,
                    ErrorMessage = "Account is disabled"
                };
            }

            // Update last login time
            if (user is ZallelorUser zallelorUserForUpdate)
            {
                // The login time is saved before the token is built. The UpdateAsync result isn't
                // checked, so a failed save does not stop the sign-in.
                zallelorUserForUpdate.LastLoginAt = DateTimeOffset.UtcNow;
                await _userManager.UpdateAsync(user);
            }
            else
            {
                // Attempt to set LastLoginAt via reflection if not our ZallelorUser
                var prop = user.GetType().GetProperty("LastLoginAt");
                // Only a writable DateTimeOffset LastLoginAt is set. A property of that name with
                // another type, such as DateTime, is left alone and no update is made.
                if (prop != null && prop.PropertyType == typeof(DateTimeOffset) && prop.CanWrite)
                {
                    prop.SetValue(user, DateTimeOffset.UtcNow);
                    await _userManager.UpdateAsync(user);
                }
            }

            string token = await GenerateTokenAsync(user);
            // This is computed separately from the token's own Expires in GenerateTokenAsync, so
            // the two can differ by the time the token took to build. With ExpirationMinutes 60,
            // both land about an hour from now.
            DateTime expiration = DateTime.UtcNow.AddMinutes(_options.ExpirationMinutes);

            // Cast or create a ZallelorUser
            ZallelorUser? resultUser = user as ZallelorUser;
            if (resultUser == null)
            {
                // IsActive is true here because the inactive case has already returned.
                // CopyCommonProperties can still overwrite it, and Id, UserName and Email, with
                // source values of the same name and type.
                resultUser = new ZallelorUser
                {
                    Id = user.Id,
                    UserName = user.UserName,
                    Email = user.Email,
                    IsActive = true
                };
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

            // Add refresh token if enabled
            if (_options.EnableRefreshTokens)
            {
                result.RefreshToken = GenerateRefreshToken();
                // With RefreshTokenExpirationDays 7, the refresh token is accepted until seven
                // days after this call.
                result.RefreshTokenExpiration = DateTime.UtcNow.AddDays(_options.RefreshTokenExpirationDays);
                
                // Store refresh token in user claims
                var refreshTokenClaim = new Claim("refresh_token", result.RefreshToken);
                // The expiry is stored in round-trip "O" format, which for a UTC time ends in Z
                // and parses back exactly in RefreshTokenAsync. Removing the old pair before
                // adding the new one keeps one refresh token per user, so each login invalidates
                // the previous one.
                var refreshTokenExpClaim = new Claim("refresh_token_expiration", result.RefreshTokenExpiration.Value.ToString("O"));
                
                // Remove existing refresh token claims
                await _userManager.RemoveClaimsAsync(user, (await _userManager.GetClaimsAsync(user))
                    .Where(c => c.Type == "refresh_token" || c.Type == "refresh_token_expiration"));
                
                // Add new refresh token claims
                await _userManager.AddClaimsAsync(user, new[] { refreshTokenClaim, refreshTokenExpClaim });
            }

            return result;
        }

        /// <summary>
        /// Refreshes an access token using a refresh token
        /// </summary>
        public async Task<AuthResult> RefreshTokenAsync(string refreshToken)
        {
            // This is checked first, so with refresh tokens off no lookup happens, even if users
            // still hold old refresh claims.
            if (!_options.EnableRefreshTokens)
            {
                return new AuthResult
                {
                    Succeeded = false,
                    ErrorMessage = "Refresh tokens are not enabled"
                };
            }

            // Find user by refresh token claim
            var user = (await _userManager.GetUsersForClaimAsync(new Claim("refresh_token", refreshToken))).FirstOrDefault();

            // The lookup matches claim type and value exactly. If several users held the same
            // value, the first returned is used, and no match, including an already rotated token,
            // gives this error.
            if (user == null)
            {
                return new AuthResult
                {
                    Succeeded = false,
                    ErrorMessage = "Invalid refresh token"
                };
            }

            // Check if refresh token has expired
            var claims = await _userManager.GetClaimsAsync(user);
            var refreshTokenExpClaim = claims.FirstOrDefault(c => c.Type == "refresh_token_expiration");
            
            // Missing, unparsable and past expiries all give one message. DateTime comparison
            // ignores Kind and compares ticks, so it is correct because the value was written from
            // a UTC time. Example: a stored expiry ten seconds ago is less than UtcNow and fails.
            if (refreshTokenExpClaim == null || 
                !DateTime.TryParse(refreshTokenExpClaim.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime refreshTokenExpiration) ||
                refreshTokenExpiration < DateTime.UtcNow)
            {
                return new AuthResult
                {
                    Succeeded = false,
                    ErrorMessage = "Refresh token has expired"
                };
            }

            // Check if user is still active
            bool isActive = true;
            // This is the same IsActive probe as in AuthenticateAsync, so an account disabled
            // after login can no longer refresh, while types without a bool IsActive always pass.
            if (user is ZallelorUser zallelorUser)
            {
                isActive = zallelorUser.IsActive;
            }
            else
            {
                var prop = user.GetType().GetProperty("IsActive");
                if (prop != null)
                {
                    var value = prop.GetValue(user);
                    if (value is bool boolValue)
                    {
                        isActive = boolValue;
                    }
                }
            }

            if (!isActive)
            {
                return new AuthResult
                {
                    Succeeded = false,
                    ErrorMessage = "Account is disabled"
                };
            }

            // Generate new tokens
            string token = await GenerateTokenAsync(user);
            DateTime expiration = DateTime.UtcNow.AddMinutes(_options.ExpirationMinutes);
            // Each refresh swaps in a fresh value, so a refresh token works once. The window
            // restarts from now, not from the old expiry.
            string newRefreshToken = GenerateRefreshToken();
            DateTime newRefreshTokenExpiration = DateTime.UtcNow.AddDays(_options.RefreshTokenExpirationDays);

            // Update refresh token in user claims
            await _userManager.RemoveClaimsAsync(user, claims
                .Where(c => c.Type == "refresh_token" || c.Type == "refresh_token_expiration"));
            // Removal uses the claims list fetched before the expiry check, which still holds the
            // old pair, so the consumed token is dropped before the new one is added.
            await _userManager.AddClaimsAsync(user, new[]
            {
                new Claim("refresh_token", newRefreshToken),
                new Claim("refresh_token_expiration", newRefreshTokenExpiration.ToString("O"))
            });

            // Cast or create a ZallelorUser
            ZallelorUser? resultUser = user as ZallelorUser;
            if (resultUser == null)
            {
                resultUser = new ZallelorUser
                {
                    Id = user.Id,
                    UserName = user.UserName,
                    Email = user.Email,
                    IsActive = true
                };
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
        /// Generates a JWT token for a user
        /// </summary>
        public async Task<string> GenerateTokenAsync(ZallelorUser user)
        {
            // Cast or create a TUser
            var tUser = user as TUser;
            // A ZallelorUser that already is a TUser goes straight to the TUser overload.
            // Otherwise the stored user with the same Id is preferred, so its stored claims, roles
            // and permissions are included.
            if (tUser != null)
            {
                return await GenerateTokenAsync(tUser);
            }
            
            // Try to find the user by ID
            TUser? foundUser = await _userManager.FindByIdAsync(user.Id);
            if (foundUser != null)
            {
                return await GenerateTokenAsync(foundUser);
            }
            
            // Create a new TUser if not found
            var newUser = new TUser
            {
                Id = user.Id,
                UserName = user.UserName,
                Email = user.Email
            };
            
            // As a last resort, a TUser is built from Id, UserName and Email only. It is not saved
            // here and goes through the same overload.
            return await GenerateTokenAsync(newUser);
        }

        /// <summary>
        /// Generates a JWT token for a user
        /// </summary>
        public async Task<string> GenerateTokenAsync(TUser user)
        {
            // Claims are added in a fixed order: id, name and email (null becomes an empty
            // string), then first and last name, a fresh jti, stored claims, roles and
            // permissions. Duplicates are not removed, so a stored claim of an existing type
            // appears alongside the built one.
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id),
                new Claim(ClaimTypes.Name, user.UserName ?? string.Empty),
                new Claim(ClaimTypes.Email, user.Email ?? string.Empty)
            };

            // Add user-specific claims
            if (user is ZallelorUser zallelorUser)
            {
                claims.Add(new Claim("firstName", zallelorUser.FirstName ?? string.Empty));
                claims.Add(new Claim("lastName", zallelorUser.LastName ?? string.Empty));
            }
            else
            {
                // Try to get FirstName and LastName using reflection
                var firstNameProperty = user.GetType().GetProperty("FirstName");
                // This branch adds a name claim only when the property exists, and a non-string
                // property reads as null and gives an empty value. The ZallelorUser branch always
                // adds both.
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

            // Add JTI (JWT ID) claim
            claims.Add(new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()));

            // Add user claims from the identity framework
            var userClaims = await _userManager.GetClaimsAsync(user);
            // Every claim stored for this user through the Identity claim store is copied into the
            // token as it is. The jti above is a new Guid per call, so two tokens for the same
            // user never share one.
            claims.AddRange(userClaims);

            // Add role claims
            var roles = await _userManager.GetRolesAsync(user);
            // One claim per role, using ClaimTypes.Role, which a ClaimsIdentity treats as its role
            // claim type by default, so IsInRole works on a principal built from this token.
            foreach (var role in roles)
            {
                claims.Add(new Claim(ClaimTypes.Role, role));
            }

            // Add permission claims
            var permissions = await _userService.GetEffectivePermissionsAsync(user.Id);
            // Each effective permission from IUserService becomes its own "permission" claim
            // carrying its Name.
            foreach (var permission in permissions)
            {
                claims.Add(new Claim("permission", permission.Name));
            }

            // The key is the UTF-8 bytes of the configured Key string, the same bytes
            // ValidateTokenAsync checks against, so changing Key makes every outstanding token
            // fail validation.
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_options.Key));
            var credentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

            // An empty Issuer or Audience is passed as null, so the token carries no iss or aud
            // claim. This matches ValidateTokenAsync, which skips those checks when the option is
            // empty.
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
            // WriteToken gives the compact header.payload.signature string returned to callers.
            return tokenHandler.WriteToken(token);
        }

        /// <summary>
        /// Creates a ClaimsPrincipal for a user
        /// </summary>
        public async Task<ClaimsPrincipal> CreateClaimsPrincipalAsync(ZallelorUser user)
        {
            // Cast or create a TUser
            var tUser = user as TUser;
            // Same resolution order as the GenerateTokenAsync(ZallelorUser) overload: direct cast,
            // then the stored user by Id.
            if (tUser != null)
            {
                return await CreateClaimsPrincipalForUserAsync(tUser);
            }
            
            // Try to find the user by ID
            TUser? foundUser = await _userManager.FindByIdAsync(user.Id);
            if (foundUser != null)
            {
                // If no stored user matches, the fallback principal has only identity and name
                // claims, with no roles, permissions or stored claims.
                return await CreateClaimsPrincipalForUserAsync(foundUser);
            }
            
            // Create a minimal claims principal
            return CreateDefaultClaimsPrincipal(user);
        }

        /// <summary>
        /// Builds the same claim list as GenerateTokenAsync(TUser) but without jti or signing. The
        /// identity gets authentication type Bearer, which makes IsAuthenticated true. The two
        /// claim lists are kept in step only by hand.
        /// </summary>
        public async Task<ClaimsPrincipal> CreateClaimsPrincipalForUserAsync(TUser user)
        {
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id),
                new Claim(ClaimTypes.Name, user.UserName ?? string.Empty),
                new Claim(ClaimTypes.Email, user.Email ?? string.Empty)
            };

            // Add user-specific claims
            if (user is ZallelorUser zallelorUser)
            {
                claims.Add(new Claim("firstName", zallelorUser.FirstName ?? string.Empty));
                claims.Add(new Claim("lastName", zallelorUser.LastName ?? string.Empty));
            }
            else
            {
                // Try to get FirstName and LastName using reflection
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

            // Add user claims from the identity framework
            var userClaims = await _userManager.GetClaimsAsync(user);
            claims.AddRange(userClaims);

            // Add role claims
            var roles = await _userManager.GetRolesAsync(user);
            foreach (var role in roles)
            {
                claims.Add(new Claim(ClaimTypes.Role, role));
            }

            // Add permission claims
            var permissions = await _userService.GetEffectivePermissionsAsync(user.Id);
            foreach (var permission in permissions)
            {
                claims.Add(new Claim("permission", permission.Name));
            }

            var identity = new ClaimsIdentity(claims, "Bearer");
            return new ClaimsPrincipal(identity);
        }

        /// <summary>
        /// Uses only the fields of the passed object. Unlike the reflection path, firstName and
        /// lastName are always added, empty when null.
        /// </summary>
        private ClaimsPrincipal CreateDefaultClaimsPrincipal(ZallelorUser user)
        {
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id),
                new Claim(ClaimTypes.Name, user.UserName ?? string.Empty),
                new Claim(ClaimTypes.Email, user.Email ?? string.Empty),
                new Claim("firstName", user.FirstName ?? string.Empty),
                new Claim("lastName", user.LastName ?? string.Empty)
            };

            var identity = new ClaimsIdentity(claims, "Bearer");
            return new ClaimsPrincipal(identity);
        }

        /// <summary>
        /// Signs in a user - typically for cookie authentication
        /// </summary>
        public Task SignInAsync(ZallelorUser user, bool isPersistent = false)
        {
            // For JWT authentication, the token is issued directly
            return Task.CompletedTask;
        }

        /// <summary>
        /// Signs out a user - typically for cookie authentication
        /// </summary>
        public Task SignOutAsync()
        {
            // For JWT authentication, nothing is tracked on the server
            return Task.CompletedTask;
        }

        /// <summary>
        /// Validates a token
        /// </summary>
        public Task<bool> ValidateTokenAsync(string token)
        {
            // Returns true only if the signature, the lifetime and, when configured, the issuer
            // and audience all pass. ClockSkew zero rejects a token the moment exp passes, instead
            // of allowing the library's default five-minute grace.
            var tokenHandler = new JwtSecurityTokenHandler();
            try
            {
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

                tokenHandler.ValidateToken(token, validationParameters, out _);
                return Task.FromResult(true);
            }
            catch
            {
                // Any exception, from a bad signature to a malformed or null token string, maps to
                // false, so callers get no reason for the failure.
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Copies each public property of the source's runtime type onto a ZallelorUser property
        /// with the same name and exact type that has a setter. It runs after the object
        /// initializer, so matched values replace those set there.
        /// </summary>
        private void CopyCommonProperties(TUser source, ZallelorUser destination)
        {
            var sourceProps = source.GetType().GetProperties();
            var destProps = typeof(ZallelorUser).GetProperties();
            
            foreach (var sourceProp in sourceProps)
            {
                // Matching needs the exact type, so for example int and int? of the same name
                // don't match and that value is not copied.
                var destProp = destProps.FirstOrDefault(p => 
                    p.Name == sourceProp.Name && 
                    p.PropertyType == sourceProp.PropertyType &&
                    p.CanWrite);
                
                if (destProp != null)
                {
                    var value = sourceProp.GetValue(source);
                    destProp.SetValue(destination, value);
                }
            }
        }
    }

    /// <summary>
    /// JWT-based authentication service implementation with default Zallelor.Auth types
    /// </summary>
    public class JwtAuthService : JwtAuthService<
        Data.Context.ZallelorAuthDbContext, 
        ZallelorUser, 
        ZallelorRole, 
        ZallelorPermission, 
        ZallelorApiKey>
    {
        /// <summary>
        /// Fixes the generic parameters to the default context and entity types and passes the
        /// dependencies to the base unchanged. All behaviour is inherited.
        /// </summary>
        public JwtAuthService(
            UserManager<ZallelorUser> userManager,
            IUserService userService,
            IOptions<JwtOptions> options) : base(userManager, userService, options)
        {
        }
    }
}

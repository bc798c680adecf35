using System.Security.Claims;
using Zallelor.Auth.Core.Entities;

namespace Zallelor.Auth.Core.Features.Auth.Interfaces;

/// <summary>
/// JWT認証サービスのインターフェース（トークン認証機能）
/// </summary>
public interface IJwtAuthService : IAuthService
{
    /// <summary>
    /// リフレッシュトークンを使用してアクセストークンを再生成する
    /// </summary>
    /// <param name="refreshToken">リフレッシュトークン</param>
    /// <returns>新しい認証結果</returns>
    Task<AuthResult> RefreshTokenAsync(string refreshToken);
}

using System.Security.Claims;
using Zallelor.Auth.Core.Entities;

namespace Zallelor.Auth.Core.Features.Auth.Interfaces;

/// <summary>
/// 認証サービスのインターフェース（基本的な認証機能）
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// 認証を行う
    /// </summary>
    /// <param name="username">ユーザー名（メールアドレス）</param>
    /// <param name="password">パスワード</param>
    /// <returns>認証結果</returns>
    Task<AuthResult> AuthenticateAsync(string username, string password);

    /// <summary>
    /// ユーザーの認証トークンを生成する
    /// </summary>
    /// <param name="user">ユーザー情報</param>
    /// <returns>認証トークン</returns>
    Task<string> GenerateTokenAsync(ZallelorUser user);

    /// <summary>
    /// クレームプリンシパルを作成する
    /// </summary>
    /// <param name="user">ユーザー情報</param>
    /// <returns>クレームプリンシパル</returns>
    Task<ClaimsPrincipal> CreateClaimsPrincipalAsync(ZallelorUser user);
}

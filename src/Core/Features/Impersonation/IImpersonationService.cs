using Zallelor.Auth.Core.Entities;

namespace Zallelor.Auth.Core.Features.Impersonation;

/// <summary>
/// なりすましサービスのインターフェース
/// </summary>
public interface IImpersonationService
{
    /// <summary>
    /// なりすましを開始
    /// </summary>
    /// <param name="targetUserId">なりすます対象のユーザーID</param>
    /// <returns>成功/失敗を表すタプル</returns>
    Task<(bool Success, string? Token)> ImpersonateUserAsync(string targetUserId);

    /// <summary>
    /// なりすましを終了
    /// </summary>
    /// <returns>成功/失敗を表すタプル</returns>
    Task<(bool Success, string? Token)> EndImpersonationAsync();

    /// <summary>
    /// 現在なりすまし中かどうか
    /// </summary>
    /// <returns>なりすまし中の場合はtrue</returns>
    bool IsImpersonating();

    /// <summary>
    /// 元のユーザーを取得
    /// </summary>
    /// <returns>元のユーザー</returns>
    Task<ZallelorUser?> GetOriginalUserAsync();

    /// <summary>
    /// なりすまし先のユーザーを取得
    /// </summary>
    /// <returns>なりすまし先のユーザー</returns>
    Task<ZallelorUser?> GetImpersonatedUserAsync();
}

using Zallelor.Auth.Core.Entities;

namespace Zallelor.Auth.Core.Features.Users;

/// <summary>
/// ユーザーサービスのインターフェース
/// </summary>
public interface IUserService
{
    /// <summary>
    /// 指定されたIDのユーザーを検索
    /// </summary>
    /// <param name="userId">ユーザーID</param>
    /// <returns>ユーザー情報、存在しない場合はnull</returns>
    Task<ZallelorUser> FindByIdAsync(string userId);

    /// <summary>
    /// 指定された名前のユーザーを検索
    /// </summary>
    /// <param name="userName">ユーザー名</param>
    /// <returns>ユーザー情報、存在しない場合はnull</returns>
    Task<ZallelorUser?> FindByNameAsync(string userName);

    /// <summary>
    /// 指定されたメールアドレスのユーザーを検索
    /// </summary>
    /// <param name="email">メールアドレス</param>
    /// <returns>ユーザー情報、存在しない場合はnull</returns>
    Task<ZallelorUser> FindByEmailAsync(string email);

    /// <summary>
    /// ユーザーを作成
    /// </summary>
    /// <param name="user">作成するユーザー</param>
    /// <param name="password">パスワード</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> CreateAsync(ZallelorUser user, string password);

    /// <summary>
    /// ユーザーを更新
    /// </summary>
    /// <param name="user">更新するユーザー</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> UpdateAsync(ZallelorUser user);

    /// <summary>
    /// ユーザーを削除
    /// </summary>
    /// <param name="userId">削除するユーザーのID</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> DeleteAsync(string userId);

    /// <summary>
    /// ユーザーにロールを追加
    /// </summary>
    /// <param name="userId">ユーザーID</param>
    /// <param name="roleName">ロール名</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> AddToRoleAsync(string userId, string roleName);

    /// <summary>
    /// ユーザーからロールを削除
    /// </summary>
    /// <param name="userId">ユーザーID</param>
    /// <param name="roleName">ロール名</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> RemoveFromRoleAsync(string userId, string roleName);

    /// <summary>
    /// ユーザーに権限を直接付与
    /// </summary>
    /// <param name="userId">ユーザーID</param>
    /// <param name="permissionId">権限ID</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> AddPermissionAsync(string userId, int permissionId);

    /// <summary>
    /// ユーザーに権限を名前で直接付与
    /// </summary>
    /// <param name="userId">ユーザーID</param>
    /// <param name="permissionName">権限名</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> AddPermissionByNameAsync(string userId, string permissionName);

    /// <summary>
    /// ユーザーから権限を直接削除
    /// </summary>
    /// <param name="userId">ユーザーID</param>
    /// <param name="permissionId">権限ID</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> RemovePermissionAsync(string userId, int permissionId);

    /// <summary>
    /// ユーザーから権限を名前で直接削除
    /// </summary>
    /// <param name="userId">ユーザーID</param>
    /// <param name="permissionName">権限名</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> RemovePermissionByNameAsync(string userId, string permissionName);

    /// <summary>
    /// ユーザーのロール一覧を取得
    /// </summary>
    /// <param name="userId">ユーザーID</param>
    /// <returns>ロール名リスト</returns>
    Task<List<string>> GetRolesAsync(string userId);

    /// <summary>
    /// ユーザーが直接持つ権限一覧を取得（ロール経由ではない）
    /// </summary>
    /// <param name="userId">ユーザーID</param>
    /// <returns>権限リスト</returns>
    Task<List<ZallelorPermission>> GetPermissionsAsync(string userId);

    /// <summary>
    /// ユーザーが持つすべての権限一覧を取得（ロール経由も含む）
    /// </summary>
    /// <param name="userId">ユーザーID</param>
    /// <returns>権限リスト</returns>
    Task<List<ZallelorPermission>> GetEffectivePermissionsAsync(string userId);

    /// <summary>
    /// すべてのユーザーを取得
    /// </summary>
    /// <param name="limit">取得数の上限</param>
    /// <param name="offset">開始位置</param>
    /// <returns>ユーザーリスト</returns>
    Task<List<ZallelorUser>> GetAllUsersAsync(int limit = 100, int offset = 0);

    /// <summary>
    /// APIキーを作成
    /// </summary>
    /// <param name="userId">ユーザーID</param>
    /// <param name="name">キー名</param>
    /// <param name="expiresAt">有効期限（オプション）</param>
    /// <returns>生成されたAPIキー</returns>
    Task<ZallelorApiKey> CreateApiKeyAsync(string userId, string name, DateTimeOffset? expiresAt = null);

    /// <summary>
    /// APIキーを削除
    /// </summary>
    /// <param name="apiKeyId">APIキーID</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> DeleteApiKeyAsync(int apiKeyId);

    /// <summary>
    /// ユーザーのAPIキー一覧を取得
    /// </summary>
    /// <param name="userId">ユーザーID</param>
    /// <returns>APIキーリスト</returns>
    Task<List<ZallelorApiKey>> GetApiKeysAsync(string userId);

    /// <summary>
    /// APIキーを検証
    /// </summary>
    /// <param name="apiKey">検証するAPIキー</param>
    /// <returns>有効なAPIキー、無効な場合はnull</returns>
    Task<ZallelorApiKey?> ValidateApiKeyAsync(string apiKey);

    /// <summary>
    /// APIキーをハッシュ化
    /// </summary>
    /// <param name="apiKey">APIキー</param>
    /// <returns>ハッシュ化されたAPIキー</returns>
    string HashApiKey(string apiKey);
}

using Zallelor.Auth.Core.Entities;

namespace Zallelor.Auth.Core.Features.Roles;

/// <summary>
/// ロールサービスのインターフェース
/// </summary>
public interface IRoleService
{
    /// <summary>
    /// 指定されたIDのロールを検索
    /// </summary>
    /// <param name="roleId">ロールID</param>
    /// <returns>ロール情報、存在しない場合はnull</returns>
    Task<ZallelorRole> FindByIdAsync(string roleId);

    /// <summary>
    /// 指定された名前のロールを検索
    /// </summary>
    /// <param name="roleName">ロール名</param>
    /// <returns>ロール情報、存在しない場合はnull</returns>
    Task<ZallelorRole?> FindByNameAsync(string roleName);

    /// <summary>
    /// ロールを作成
    /// </summary>
    /// <param name="role">作成するロール</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> CreateAsync(ZallelorRole role);

    /// <summary>
    /// ロールを更新
    /// </summary>
    /// <param name="role">更新するロール</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> UpdateAsync(ZallelorRole role);

    /// <summary>
    /// ロールを削除
    /// </summary>
    /// <param name="roleId">削除するロールのID</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> DeleteAsync(string roleId);

    /// <summary>
    /// ロールに権限を追加
    /// </summary>
    /// <param name="roleId">ロールID</param>
    /// <param name="permissionId">権限ID</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> AddPermissionAsync(string roleId, int permissionId);

    /// <summary>
    /// ロールに権限を名前で追加
    /// </summary>
    /// <param name="roleId">ロールID</param>
    /// <param name="permissionName">権限名</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> AddPermissionByNameAsync(string roleId, string permissionName);

    /// <summary>
    /// ロールから権限を削除
    /// </summary>
    /// <param name="roleId">ロールID</param>
    /// <param name="permissionId">権限ID</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> RemovePermissionAsync(string roleId, int permissionId);

    /// <summary>
    /// ロールから権限を名前で削除
    /// </summary>
    /// <param name="roleId">ロールID</param>
    /// <param name="permissionName">権限名</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> RemovePermissionByNameAsync(string roleId, string permissionName);

    /// <summary>
    /// ロールの権限一覧を取得
    /// </summary>
    /// <param name="roleId">ロールID</param>
    /// <returns>権限リスト</returns>
    Task<List<ZallelorPermission>> GetPermissionsAsync(string roleId);

    /// <summary>
    /// すべてのロールを取得
    /// </summary>
    /// <returns>ロールリスト</returns>
    Task<List<ZallelorRole>> GetAllAsync();

    /// <summary>
    /// 指定されたロールを持つユーザーを取得
    /// </summary>
    /// <param name="roleName">ロール名</param>
    /// <returns>ユーザーリスト</returns>
    Task<List<ZallelorUser>> GetUsersInRoleAsync(string roleName);
}

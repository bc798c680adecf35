using Zallelor.Auth.Core.Entities;

namespace Zallelor.Auth.Core.Features.Permissions;

/// <summary>
/// 権限サービスのインターフェース
/// </summary>
public interface IPermissionService
{
    /// <summary>
    /// 指定されたIDの権限を検索
    /// </summary>
    /// <param name="permissionId">権限ID</param>
    /// <returns>権限情報、存在しない場合はnull</returns>
    Task<ZallelorPermission> FindByIdAsync(int permissionId);

    /// <summary>
    /// 指定された名前の権限を検索
    /// </summary>
    /// <param name="permissionName">権限名</param>
    /// <returns>権限情報、存在しない場合はnull</returns>
    Task<ZallelorPermission?> FindByNameAsync(string permissionName);

    /// <summary>
    /// 権限を作成
    /// </summary>
    /// <param name="permission">作成する権限</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> CreateAsync(ZallelorPermission permission);

    /// <summary>
    /// 権限を更新
    /// </summary>
    /// <param name="permission">更新する権限</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> UpdateAsync(ZallelorPermission permission);

    /// <summary>
    /// 権限を削除
    /// </summary>
    /// <param name="permissionId">削除する権限のID</param>
    /// <returns>成功した場合はtrue</returns>
    Task<bool> DeleteAsync(int permissionId);

    /// <summary>
    /// すべての権限を取得
    /// </summary>
    /// <returns>権限のリスト</returns>
    Task<List<ZallelorPermission>> GetAllAsync();

    /// <summary>
    /// 指定されたカテゴリの権限を取得
    /// </summary>
    /// <param name="category">カテゴリ名</param>
    /// <returns>指定カテゴリの権限リスト</returns>
    Task<List<ZallelorPermission>> GetByCategory(string category);

    /// <summary>
    /// ユーザーが指定した権限を持っているかチェック
    /// </summary>
    /// <param name="userId">ユーザーID</param>
    /// <param name="permissionName">権限名</param>
    /// <returns>権限を持っている場合はtrue</returns>
    Task<bool> CheckPermissionAsync(string userId, string permissionName);

    /// <summary>
    /// 指定したユーザーが複数の権限のうち少なくとも1つを持っているかチェック
    /// </summary>
    /// <param name="userId">ユーザーID</param>
    /// <param name="permissionNames">権限名のリスト</param>
    /// <returns>少なくとも1つの権限を持っている場合はtrue</returns>
    Task<bool> HasAnyPermissionAsync(string userId, IEnumerable<string> permissionNames);
}

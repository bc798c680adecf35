/*
 * Holds the settings for the auth endpoints: a route prefix that defaults to "/api/auth", a switch
 * per endpoint group that turns it on, and, for every group but auth, a second switch saying
 * whether it needs authorization. It also holds the role name given to new users, whether email
 * confirmation is required, and a nested set of permission-name lists. All switches default to
 * true except RequireEmailConfirmation, which defaults to false. EndpointPermissionOptions holds
 * one string array per action, and every default array includes "Admin".
 */
namespace Zallelor.Auth.Core.Endpoints;

/// <summary>
/// 認証・認可エンドポイントのオプション設定
/// </summary>
public class ZallelorEndpointOptions
{
    /// <summary>
    /// ベースルートパス
    /// </summary>
    public string RoutePrefix { get; set; } = "/api/auth";

    /// <summary>
    /// 認証エンドポイントを有効にするかどうか
    /// </summary>
    public bool EnableAuthEndpoints { get; set; } = true;

    /// <summary>
    /// ユーザー管理エンドポイントを有効にするかどうか
    /// </summary>
    public bool EnableUserEndpoints { get; set; } = true;

    /// <summary>
    /// ロール管理エンドポイントを有効にするかどうか
    /// </summary>
    public bool EnableRoleEndpoints { get; set; } = true;

    /// <summary>
    /// 権限管理エンドポイントを有効にするかどうか
    /// </summary>
    public bool EnablePermissionEndpoints { get; set; } = true;

    /// <summary>
    /// APIキー管理エンドポイントを有効にするかどうか
    /// </summary>
    public bool EnableApiKeyEndpoints { get; set; } = true;

    /// <summary>
    /// なりすましエンドポイントを有効にするかどうか
    /// </summary>
    public bool EnableImpersonationEndpoints { get; set; } = true;

    /// <summary>
    /// ユーザーエンドポイントに認証が必要かどうか
    /// </summary>
    public bool RequireAuthorizationForUserEndpoints { get; set; } = true;

    /// <summary>
    /// ロールエンドポイントに認証が必要かどうか
    /// </summary>
    public bool RequireAuthorizationForRoleEndpoints { get; set; } = true;

    /// <summary>
    /// 権限エンドポイントに認証が必要かどうか
    /// </summary>
    public bool RequireAuthorizationForPermissionEndpoints { get; set; } = true;

    /// <summary>
    /// APIキーエンドポイントに認証が必要かどうか
    /// </summary>
    public bool RequireAuthorizationForApiKeyEndpoints { get; set; } = true;

    /// <summary>
    /// なりすましエンドポイントに認証が必要かどうか
    /// </summary>
    public bool RequireAuthorizationForImpersonationEndpoints { get; set; } = true;

    /// <summary>
    /// デフォルトのユーザーロール（新規ユーザー登録時）
    /// </summary>
    public string DefaultUserRole { get; set; } = "User";

    /// <summary>
    /// メール確認が必要かどうか
    /// </summary>
    public bool RequireEmailConfirmation { get; set; } = false;

    /// <summary>
    /// エンドポイントごとの権限設定
    /// </summary>
    public EndpointPermissionOptions Permissions { get; set; } = new();
}

/// <summary>
/// エンドポイントごとの権限設定オプション
/// </summary>
public class EndpointPermissionOptions
{
    // ユーザー管理関連
    public string[] ViewUserPermissions { get; set; } = ["Users:View", "Admin"];
    /// <summary>
    /// Each array is replaced whole through its setter, so assigning a new array drops the default
    /// entries, including "Admin", unless they are listed again.
    /// </summary>
    public string[] CreateUserPermissions { get; set; } = ["Users:Create", "Admin"];
    public string[] EditUserPermissions { get; set; } = ["Users:Edit", "Admin"];
    public string[] DeleteUserPermissions { get; set; } = ["Users:Delete", "Admin"];

    // ロール管理関連
    public string[] ViewRolePermissions { get; set; } = ["Roles:View", "Admin"];
    /// <summary>
    /// Role actions follow the same pattern as user actions: one "Roles:" name per action plus
    /// "Admin".
    /// </summary>
    public string[] CreateRolePermissions { get; set; } = ["Roles:Create", "Admin"];
    public string[] EditRolePermissions { get; set; } = ["Roles:Edit", "Admin"];
    public string[] DeleteRolePermissions { get; set; } = ["Roles:Delete", "Admin"];

    // 権限管理関連
    public string[] ViewPermissionPermissions { get; set; } = ["Permissions:View", "Admin"];
    /// <summary>
    /// Assigning permissions has its own name, "Permissions:Assign", separate from the name for
    /// viewing them.
    /// </summary>
    public string[] AssignPermissionPermissions { get; set; } = ["Permissions:Assign", "Admin"];

    // APIキー管理関連
    public string[] ManageApiKeyPermissions { get; set; } = ["ApiKeys:Manage", "Admin"];

    // なりすまし関連
    public string[] ImpersonateUserPermissions { get; set; } = ["Users:Impersonate", "Admin"];

    // プロフィール関連
    public string[] ViewProfilePermissions { get; set; } = ["MyProfile:View", "ApiKeys:Manage", "Admin"];
    /// <summary>
    /// Like the view list above, the edit list also contains "ApiKeys:Manage", so that name appears
    /// in three default arrays.
    /// </summary>
    public string[] EditProfilePermissions { get; set; } = ["MyProfile:Edit", "ApiKeys:Manage", "Admin"];
}

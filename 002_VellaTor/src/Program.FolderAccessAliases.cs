/// <summary>
/// Folder-access checks under the names the handlers use; each one reads the caller's live
/// membership through <see cref="HasAccessRole"/>.
/// </summary>
internal partial class Program
{
    /// <summary>The same check as <see cref="UserHasFolderAccessAsync"/>, under the name older handlers use.</summary>
    internal static Task<bool> IsFolderAccessibleAsync(string dbPath, string userId, string folderId, bool requirePending = false) =>
        HasAccessRole(dbPath, userId, folderId, requirePending);

    /// <summary>The same check as <see cref="UserHasFolderAccessAsync"/>, under the name older handlers use.</summary>
    internal static Task<bool> FolderIsActiveForUserAsync(string dbPath, string userId, string folderId, bool requirePending = false) =>
        HasAccessRole(dbPath, userId, folderId, requirePending);

    /// <summary>The same check as <see cref="UserHasFolderAccessAsync"/>, under the name older handlers use.</summary>
    internal static Task<bool> IsFolderMemberAsync(string dbPath, string userId, string folderId, bool requirePending = false) =>
        HasAccessRole(dbPath, userId, folderId, requirePending);

    /// <summary>Whether the bearer's user holds an active membership of the folder.</summary>
    internal static Task<bool> BearerHasFolderAccessAsync(string dbPath, string userId, string folderId) =>
        HasAccessRole(dbPath, userId, folderId);
}

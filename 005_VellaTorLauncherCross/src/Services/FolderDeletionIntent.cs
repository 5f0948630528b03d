namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A folder deletion the user asked for that is not settled yet, kept in the deletion journal so a
/// restart finishes it: the account scope it was asked under, the folder, and whether the server has
/// already confirmed the deletion (then only the local clean-up is left).
/// </summary>
internal sealed record FolderDeletionIntent(
    string Scope,
    string FolderId,
    bool ServerDeleted = false);

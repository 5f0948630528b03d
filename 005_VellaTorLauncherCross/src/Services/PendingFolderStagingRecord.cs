namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Durable lifecycle marker for a locally staged Direct-Encrypted-Folder generation. It
/// is preregistered before recursive copy or create/wrap/publish work and removed only
/// after authenticated key publication/finalization can no longer release files.
/// </summary>
public sealed record PendingFolderStagingRecord(
    string FolderId,
    string LocalPath,
    string DisplayName,
    bool AllowExistingDirectory = false);

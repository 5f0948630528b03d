namespace VellaTor.Core.Folders;

/// <summary>
/// Why this device no longer has access to a folder it still lists. None is zero, so folders saved
/// before the field existed read as still accessible.
/// </summary>
public enum FolderAccessRemovalReason
{
    None = 0,
    /// <summary>The signed-in user left the shared folder from this device.</summary>
    LeftByCurrentUser = 1,
}

using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Point-in-time authority snapshot retained locally. Apply <see cref="Empty"/> when no authority
/// snapshot exists yet.
/// </summary>
public sealed record ContactFolderSnapshot(
    long SnapshotRevision,
    IReadOnlyList<ContactListItem> Contacts,
    IReadOnlyList<FolderAccessItem> Folders)
{
    /// <summary>No contacts or folders: the default before any authority refresh.</summary>
    public static ContactFolderSnapshot Empty { get; } = new(
        SnapshotRevision: 0,
        Contacts: Array.Empty<ContactListItem>(),
        Folders: Array.Empty<FolderAccessItem>());

    /// <summary>Folders whose membership for this account is still pending.</summary>
    public IReadOnlyList<FolderAccessItem> IncomingFolderInvitations =>
        Folders.Where(f => f.IsMyMembershipPending).ToList();
}

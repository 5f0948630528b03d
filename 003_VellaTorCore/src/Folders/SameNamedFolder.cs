namespace VellaTor.Core.Folders;

/// <summary>
/// A server folder with the same name as one being added. <paramref name="LiveFileCount"/> is
/// negative when it could not be read; <paramref name="ConfirmedEmptyStray"/> is true only when the
/// relay confirmed the folder can be removed as an empty stray.
/// </summary>
public sealed record SameNamedFolder(
    string FolderId,
    DateTimeOffset CreatedAtUtc,
    long LiveFileCount,
    bool ConnectedInThisApp,
    bool ConfirmedEmptyStray)
{
    /// <summary>The folder is synced by this app on this device.</summary>
    public bool ConnectedOnThisDevice => ConnectedInThisApp;

    /// <summary>Empty, not connected here, and confirmed removable by the relay.</summary>
    public bool CanRemoveAsEmptyStray => ConfirmedEmptyStray && LiveFileCount == 0 && !ConnectedInThisApp;
}

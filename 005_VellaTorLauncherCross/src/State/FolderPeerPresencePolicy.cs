namespace VellaTor.Launcher.Cross.State;

/// <summary>Whether a folder has a peer to sync with: always outside the selected scope; inside it
/// when another enabled account device exists; and whenever an active collaborator exists.</summary>
internal static class FolderPeerPresencePolicy
{
    /// <summary>
    /// A collaborator makes a peer even inside the selected scope when no other account device is
    /// enabled.
    /// </summary>
    public static bool HasSyncPeer(bool isSelectedScope, int otherEnabledAccountDevices, bool hasActiveCollaborator)
        => (!isSelectedScope || otherEnabledAccountDevices > 0) || hasActiveCollaborator;
}

namespace VellaTor.Core.Sync;

public static class SyncCausePriority
{
    /// <summary>
    /// The more specific/dominant cause wins for user messaging. Remote peer
    /// sync/offline status is lower than local server/file conditions so the
    /// app does not tell the user to wait on the peer when their own server is
    /// unreachable.
    /// </summary>
    public static SyncCause SelectPrimary(SyncCause first, SyncCause second)
    {
        // Every ranked cause has a distinct value, so a tie means the same cause (or None twice),
        // and first is kept.
        return Rank(second) > Rank(first) ? second : first;
    }

    /// <summary>
    /// A device-level peer-state fact is useful only as background context.
    /// It competes with other background status but never displaces a more
    /// specific folder symptom.
    /// </summary>
    public static SyncCause SelectPeerProgressCause(
        SyncCause current,
        bool peerStateKnown,
        bool peerSyncing,
        bool manifestBehind)
    {
        // Poll 2 has the concrete per-folder manifest deficit. Do not let a
        // generic peer syncing/status bit replace it when the tray sends
        // instead of polling manifests.
        if (manifestBehind)
            return current;
        // PeerSyncing ranks 10, so it replaces only None.
        if (peerSyncing)
            return SelectPrimary(current, SyncCause.PeerSyncing);
        return current;
    }

    /// <summary>
    /// Only the listed waits and healthy states are non-blocking. Unknown, LocalChangesNotShared and any new member
    /// count as blocking.
    /// </summary>
    public static bool IsBlocking(SyncCause cause) => cause is
        not SyncCause.None and
        not SyncCause.ServerUnreachable and
        not SyncCause.PeerOffline and
        not SyncCause.PeerSyncing and
        not SyncCause.DonorWait and
        not SyncCause.RateLimited and
        not SyncCause.FileInUse and
        not SyncCause.PeerStatusUnknown and
        not SyncCause.UploadsHeld and
        not SyncCause.EncryptedUploadWaitingForRelay and
        not SyncCause.UpToDate and
        not SyncCause.Syncing;

    /// <summary>
    /// Only None reaches the 0 default. A new member left out here would rank below PeerSyncing.
    /// </summary>
    private static int Rank(SyncCause cause) => cause switch
    {
        SyncCause.RootMissing => 140,
        SyncCause.AuthExpired => 130,
        SyncCause.DiskFull => 120,
        SyncCause.DownloadIntegrityFailure => 115,
        SyncCause.QuotaExceeded => 110,
        SyncCause.LocalFolderUnreadable => 105,
        SyncCause.FolderNotWritable => 104,
        SyncCause.LocalChangesNotShared => 100,
        SyncCause.PathCollision => 95,
        SyncCause.LocalDivergence => 90,
        SyncCause.DonorWait => 80,
        SyncCause.FolderKeyUnavailable => 75,
        SyncCause.E2eDeviceWithoutEncryption => 74,
        SyncCause.JoinedNotSyncing => 70,
        SyncCause.NoSubscriber => 60,
        SyncCause.UploadsHeld => 58,
        SyncCause.Unknown => 55,
        SyncCause.FileInUse => 50,
        SyncCause.ServerUnreachable => 40,
        SyncCause.E2ePolicyDowngradeRefused => 39,
        SyncCause.E2ePlaintextRevisionRefused => 37,
        SyncCause.EncryptedUploadWaitingForRelay => 36,
        SyncCause.FileOverRelayLimit => 35,
        SyncCause.RateLimited => 30,
        SyncCause.PeerOffline => 20,
        SyncCause.PeerStatusUnknown => 15,
        SyncCause.PeerSyncing => 10,
        _ => 0
    };
}

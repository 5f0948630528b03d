namespace VellaTor.Core.Sync;

/// <summary>
/// Declaration order sets no priority. SyncCausePriority.Rank orders causes, and IsBlocking treats
/// any member it does not list as blocking, including ones added later.
/// </summary>
public enum SyncCause
{
    None,
    LocalChangesNotShared,
    /// <summary>
    /// Unknown ranks 55, above FileInUse and every relay or peer wait, and it blocks.
    /// </summary>
    Unknown,
    /// <summary>
    /// ServerUnreachable (40) outranks every peer cause, so a dead server is reported before
    /// waiting on a peer. It does not block.
    /// </summary>
    ServerUnreachable,
    RateLimited,
    /// <summary>
    /// PeerOffline, PeerStatusUnknown and PeerSyncing hold the three lowest non-zero ranks, and
    /// none of them blocks.
    /// </summary>
    PeerOffline,
    PeerStatusUnknown,
    PeerSyncing,

    /// <summary>
    /// Blocking, fail-closed. E2E is selected but this device's host cannot
    /// encrypt (no OS protected-key store / no XChaCha native). Like the
    /// DownloadIntegrityFailure stance: the remedy is a full sync client, so
    /// it ranks above the relay/server holds that are merely waiting.
    /// </summary>
    E2eDeviceWithoutEncryption,
    JoinedNotSyncing,
    NoSubscriber,
    /// <summary>
    /// UploadsHeld and EncryptedUploadWaitingForRelay do not block. FileOverRelayLimit, ranked just
    /// below them, does.
    /// </summary>
    UploadsHeld,
    FileInUse,
    FileOverRelayLimit,
    EncryptedUploadWaitingForRelay,
    QuotaExceeded,
    DiskFull,
    PathCollision,
    LocalFolderUnreadable,
    FolderNotWritable,
    AuthExpired,
    /// <summary>
    /// RootMissing has the top rank, 140, so it shows over every other cause.
    /// </summary>
    RootMissing,
    LocalDivergence,

    /// <summary>
    /// This device's local files are the roster's current state for a folder
    /// whose only holder is offline, and every missing file is mid-relay. A
    /// donor is actively moving them; the remote peer is not at fault. Non-
    /// blocking: the folder still reads "Syncing" on this device while it
    /// waits, which is the truth (these bytes are not on the agent yet). Ranks
    /// above generic PeerOffline so the user is told WHY rather than "relay
    /// offline", and STILL below a real device fault - a wrong root or a
    /// non-writable folder outranks waiting on a peer.
    /// </summary>
    DonorWait,

    /// <summary>
    /// Another device uploaded only local-key ciphertext for an E2E folder, but
    /// this device has not yet received an appropriately wrapped folder key.
    /// It cannot fall back to plaintext and cannot read the ciphertext, so this
    /// is blocking. The remedy is to wait for an already-enrolled device (or an
    /// explicit future enrollment flow) rather than to retry randomly.
    /// </summary>
    FolderKeyUnavailable,

    /// <summary>
    /// E2E policy/key refusals originate inside the relay but are user-facing
    /// different from ordinary availability. Rank them with the other on-device
    /// policy refusals rather than as generic relay availability.
    /// </summary>
    E2ePolicyDowngradeRefused,
    E2ePlaintextRevisionRefused,

    /// <summary>
    /// Blocking, fail-closed. A shared folder holds content this device could
    /// not use (a corrupt or otherwise rejected download). Outranks the generic
    /// states: a peer being online or the relay being reachable does not repair
    /// it, and the remedy (practically always) is running a VellaTor client.
    /// </summary>
    DownloadIntegrityFailure
}

namespace VellaTor.Core.Sync;

/// Stable diagnostic/accessibility tokens for the closed sync-cause enum.
/// The user-visible strings live in VellaTor.Core.Platform.VellaTorStrings;
/// this locale-neutral token set adds no JSON tags or stored wire values.
public enum SyncCause {
    /// <summary>
    /// None is 0, so an unset cause reads as no cause at all.
    /// </summary>
    None,
    DiskFull,
    ServerUnreachable,
    PeerOffline,
    PeerSyncing,
    AuthExpired,
    RateLimited,
    RootMissing,
    /// A fixed relay/account/global storage hold.
    QuotaExceeded,
    FileInUse,
    LocalFolderUnreadable,
    /// Client-side join recovery: the relay service path lacks a prepared
    /// filesystem replica, so no local root mapping exists yet.
    JoinedNotSyncing,
    LocalDivergence,
    /// Two current records claim one normalized path in a retained generation.
    PathCollision,
    /// Incoming changes are withheld until this device publishes its local edits.
    LocalChangesNotShared,
    /// No active editor or rostered viewer can receive these held changes.
    NoSubscriber,
    DonorWait,
    Unknown,
    /// Preserved for compatibility of saved filter metadata only. Its enum name
    /// and append-only macro tag cannot be reused, and native UI must never group
    /// it with unknown observations as "checking access".
    PeerStatusUnknown,
    /// A sibling device's response lacked its complete signed key bundle.
    FolderKeyUnavailable,
    /// A version was recorded but its payload was absent, rolling, or mismatched (TB-CORE-006).
    DownloadIntegrityFailure,
    /// In-flight uploads are held under their retained draft scope until resolution (TB-CORE-006).
    UploadsHeld,
    /// Local or authoritative membership no longer grants write access (MG0.4).
    FolderNotWritable,
    /// <summary>
    /// These later causes sit after FolderNotWritable. Inserting a member earlier in the enum would
    /// shift the numeric value of every member that follows it.
    /// </summary>
    FileOverRelayLimit,
    E2ePolicyDowngradeRefused,
    E2ePlaintextRevisionRefused,
    E2eDeviceWithoutEncryption,
    EncryptedUploadWaitingForRelay,
    /// The agent's own local state store could not be opened, so no sync worker runs.
    LocalStorageUnavailable,
    /// A sibling that held the folder left it, so it no longer serves these files.
    PeerWithdrawn,
    /// Offline sync for this account waits on a subscription.
    OfflineSubscriptionRequired,
    /// Offline sync for this account waits on an entitlement the account lacks.
    OfflineEntitlementRequired,
    /// The folder key was replaced and this device does not hold the new one yet.
    FolderKeyChanged,
    /// The agent could not compute this folder's progress.
    ProgressUnavailable,
    /// <summary>Further causes the launcher reads, appended before the aliases below.</summary>
    AgentBlocked,
    AgentOffline,
    AllPeersOffline,
    AndroidKeepMyPhoneUnsupported,
    ApplyResource,
    ConflictDecisionRequired,
    Conflicts,
    DiskAdmission,
    FolderScopeBlocked,
    MixedOutcome,
    NoOwnerPresent,
    NoSharedDevices,
    PeerPresentUnusable,
    PermanentlyFailed,
    Rebalancing,
    RootBinding,
    Syncing,
    UpToDate,
    VerifyDeferredToLargerPeer,
    WaitingForAcceptance,
    WaitingForColdStartPeers,
    WaitingForDevices,
    WaitingForSubscriptionsRefresh,
    WaitingPeer,
    WaitingServer,

    // The launcher's names for causes above.
    Auth = AuthExpired,
    SignedOut = AuthExpired,
    KeyupNoSpace = DiskFull,
    Quota = QuotaExceeded,
    PartialReplacement = LocalDivergence,
    CaseCollision = PathCollision,
    TcpBackoff = FileInUse,
    UploadQueued = UploadsHeld,
    BackpressureHeld = UploadsHeld,
    DownloadIntegrity = DownloadIntegrityFailure,
    WaitingForDonorFiles = DonorWait,
    PeerConnectionLost = PeerStatusUnknown,
}

/// Closed matrix projection states.
public enum SyncCheckCellState {
    /// <summary>
    /// Busy is 3 here but 1 in SyncCheckStatus. Map between the two enums by name, never by value.
    /// </summary>
    Match,
    Differs,
    NotSubscribed,
    Busy,
    WaitingForDonor,
    Offline,
    MissingFolder,
    Blocked,

    // The launcher's names: a cell whose digest matches, one still sending, one whose folder is
    // not available on that device.
    SentMatches = Match,
    Sending = Busy,
    Unavailable = MissingFolder,

    // The sync-check dialog's names for the same cells.
    Agree = Match,
    Disagree = Differs,
    ResponseThenBusy = Busy,
    Donor = WaitingForDonor,
    Missing = MissingFolder,
    Quarantined = Blocked,
    // The folder detail's name for a matching cell.
    Matched = Match,
}

/// <summary>
/// Pass is 0. PassOffline is its own member, not Pass combined with a flag.
/// </summary>
public enum SyncCheckStatus {
    Pass,
    Busy,
    WaitingForDonor,
    Incomplete,
    Divergence,
    PassOffline,
    Blocked,

    // The launcher's names for the statuses above.
    Checking = Busy,
    Waiting = WaitingForDonor,
    LocalUnindexed = Divergence,
    Unavailable = Blocked,

    // The sync-check service's and dialog's names for the statuses above.
    Divergent = Divergence,
    Match = Pass,
    MatchOffline = PassOffline,
    NotResponding = Incomplete,
    InProgress = Busy,
    Donor = WaitingForDonor,
    TimedOut = Incomplete,
}

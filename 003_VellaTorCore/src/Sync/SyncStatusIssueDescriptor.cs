namespace VellaTor.Core.Sync;

/// <summary>Surface behind one user-visible sync issue.</summary>
public enum SyncStatusIssueScope
{
    /// <summary>Peer copy waiting to be received here.</summary>
    LocalReceive,

    /// <summary>Local copy waiting to be shared to peers.</summary>
    LocalPublish,

    /// <summary>Received version differs or could not be compared.</summary>
    Verification,

    /// <summary>Local-only preserved conflict copy needs a decision.</summary>
    PreservedCopy,

    /// <summary>Join handshake could not confirm a healthy approved membership.</summary>
    Membership,

    /// <summary>Sync service itself could not refresh or deliver work.</summary>
    Transport,

    /// <summary>The account (quota, plan, subscription or sign-in) holds the work.</summary>
    Account,

    /// <summary>This device's agent or its local files hold the work.</summary>
    Agent,

    /// <summary>Work is blocked until the named condition is removed.</summary>
    Blocked,

    /// <summary>Conflicting versions wait for the user's review.</summary>
    ConflictReview,

    /// <summary>Local changes cannot be sent to the relay yet.</summary>
    LocalSend,
}

/// <summary>Bounded explanation for why work could not continue.</summary>
public enum SyncStatusIssueReason
{
    /// <summary>Relay said this device is not allowed to access the file or folder.</summary>
    AccessRequired,

    /// <summary>Relay or selected device would not respond in time.</summary>
    SourceUnavailable,

    /// <summary>This computer could not read, hash, or write the file or folder.</summary>
    PermissionDenied,

    /// <summary>Needed sources or records are missing, blocked, expired, or still loading.</summary>
    CoverageIncomplete,
    /// <summary>
    /// Unknown is 4, not the last member: RelayStoragePressure is 5 and GlobalRelayCapacity is 6,
    /// so moving Unknown to the end would renumber both. default(SyncStatusIssueReason) is
    /// AccessRequired, not Unknown.
    /// </summary>
    Unknown,

    /// <summary>Connected relay is near, at, or configured beyond its authoritative byte threshold.</summary>
    RelayStoragePressure,

    /// <summary>Relay's global non-overridable capacity guardrail is the reason, not account quota alone.</summary>
    GlobalRelayCapacity,

    /// <summary>The peer that holds the content refused this device access.</summary>
    PeerDenied,

    /// <summary>The peer that holds the content could not be reached.</summary>
    Unreachable,

    /// <summary>The relay's block storage could not be used.</summary>
    BlockStorageUnavailable,

    /// <summary>This device lacks the folder's encryption key.</summary>
    FolderKeyUnavailable,
}

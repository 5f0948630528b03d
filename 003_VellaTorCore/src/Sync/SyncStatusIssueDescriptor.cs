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
}

namespace VellaTor.Agent;

/// <summary>
/// What the upload-identity history says about earlier dispatches of one queued upload: whether
/// it may already have reached the relay under a keyed (encrypted) identity, never did, or cannot
/// be told. Callers of different ages read it with different names for the same facts, so the
/// aliases below stand side by side.
/// </summary>
internal enum UploadIdentityEvidence
{
    /// <summary>The history cannot be read or is malformed; nothing may be assumed.</summary>
    Unavailable,
    /// <summary>The history row belongs to another scope (folder, device or key).</summary>
    ScopeMismatch,
    /// <summary>A legacy row that never recorded whether a keyed dispatch happened.</summary>
    Unknown,
    /// <summary>No keyed dispatch was recorded or intended.</summary>
    None,
    /// <summary>A keyed dispatch was recorded, or an open keyed intent exists.</summary>
    Keyed,
    /// <summary>The queue store's reading of <see cref="None" />: the upload was never dispatched.</summary>
    DefinitelyNoDispatch,
    /// <summary>The queue store's reading of a recorded dispatch.</summary>
    DispatchObserved,
    /// <summary>The history is keyed for this scope.</summary>
    KeyedHistory,
    /// <summary>A legacy keyed history row.</summary>
    KeyedHistoryLegacy,
    /// <summary>The history belongs to another scope.</summary>
    OtherScope,
    /// <summary>The current scope could not be established.</summary>
    ScopeUnavailable,
    /// <summary>The history belongs to a different scope.</summary>
    DifferentScope,
    /// <summary>The history admits more than one reading.</summary>
    Ambiguous,
    /// <summary>No history row exists for the current identity.</summary>
    CurrentMiss,
    /// <summary>The history records a different upload identity.</summary>
    DifferentIdentity
}

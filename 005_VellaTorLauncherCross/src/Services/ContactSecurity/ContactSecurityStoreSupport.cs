namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

/// <summary>
/// Starts at 1.
/// </summary>
internal enum ContactSecurityMutationStatus
{
    Created = 1,
    Updated,
    Unchanged,
    Stale,
    Blocked,
    Unavailable,
    // The confirmation path's names: a saved decision is Updated, one already in place is Unchanged.
    Persisted = Updated,
    AlreadyApplied = Unchanged,
    // Saved, but telling the contact failed; this store does not notify, so it never answers it.
    NotifyFailed = Unavailable + 1,
}

internal enum ContactSecurityStoragePhase
{
    Other,
    KeySetRead,
    RecoveryRead,
    TrustRead,
    JournalRead,
    Migration,
    Mutation,
    None,
    Open,
    Query,
}

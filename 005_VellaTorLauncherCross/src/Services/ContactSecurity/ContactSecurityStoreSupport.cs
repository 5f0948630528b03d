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

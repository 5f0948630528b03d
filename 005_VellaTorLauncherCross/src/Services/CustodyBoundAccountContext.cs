namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The account session read for a custody step, and whether the stored session could not be read
/// (it exists but is unreadable or malformed), so a protected-storage fault is told apart from no
/// session at all.
/// </summary>
public readonly record struct CustodyBoundAccountContext(AgentAuthSessionFile? Session, bool Unavailable)
{
    /// <summary>The custody callers' name for <see cref="Unavailable"/>.</summary>
    public bool ProtectedStorageUnavailable => Unavailable;
}

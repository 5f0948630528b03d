namespace VellaTor.Launcher.Cross.Services;

// Result of a folder rebind transaction.
internal enum FolderRebindCommitStatus
{
    /// <summary>The replacement was activated, saved and committed.</summary>
    Committed,
    /// <summary>
    /// The transition is no longer current, so the caller must neither commit
    /// nor roll back.
    /// </summary>
    Superseded,
    /// <summary>
    /// A stage failed and a rollback was attempted; callers must not publish the
    /// new path or account.
    /// </summary>
    Failed,
    /// <summary>
    /// The replacement was committed, but the final step did not complete.
    /// Callers must not roll back the committed activation.
    /// </summary>
    Retained
}

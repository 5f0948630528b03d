namespace VellaTor.Agent;

/// <summary>The relay's answer to announcing a rename of a shared path.</summary>
internal enum SharedRenameAnnouncementOutcome
{
    /// <summary>The rename was recorded.</summary>
    Announced,
    /// <summary>The same rename was recorded before (an idempotent replay).</summary>
    AlreadyAnnounced,
    /// <summary>The relay has no live source row to rename.</summary>
    SourceMissing,
    /// <summary>The relay refused or gave no usable answer; the status carries its text.</summary>
    Rejected
}

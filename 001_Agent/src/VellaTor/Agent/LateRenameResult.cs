namespace VellaTor.Agent;

/// <summary>How recovering an interrupted late (superseded) rename ended.</summary>
internal enum LateRenameResult
{
    /// <summary>No attempt was recorded for the observation; nothing was done.</summary>
    NotApplicable,
    /// <summary>The outcome is settled and both names are kept; nothing was deleted.</summary>
    Kept,
    /// <summary>Storage or I/O failed; the journal row stays for a later retry.</summary>
    Deferred
}

namespace VellaTor.Agent;

/// <summary>What publishing the old name of a held rename achieved.</summary>
internal enum OldNameRemovalResult
{
    /// <summary>Nothing was published; the status says why (the hold stays).</summary>
    NotPublished,
    /// <summary>The new name is not on the relay yet; publication is retried later.</summary>
    WaitingForNewName,
    /// <summary>The old name is already gone from the relay; nothing remains to announce.</summary>
    Published,
    /// <summary>The rename was announced to the relay.</summary>
    Announced
}

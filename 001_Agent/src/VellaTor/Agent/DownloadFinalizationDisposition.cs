namespace VellaTor.Agent;

/// <summary>How finalizing one downloaded candidate ended.</summary>
internal enum DownloadFinalizationDisposition
{
    /// <summary>The candidate replaced (or created) the target.</summary>
    Committed,
    /// <summary>The target changed locally meanwhile; the local copy was kept and the candidate set aside.</summary>
    LocalPreserved,
    /// <summary>The candidate could not be committed now and is retried later.</summary>
    Deferred,
    /// <summary>The candidate's bytes cannot become the object; it was discarded as poison.</summary>
    Poisoned
}

namespace VellaTor.Agent;

/// <summary>The outcome of announcing a rename to the relay, with the relay's status text.</summary>
internal sealed record SharedRenameAnnouncement(SharedRenameAnnouncementOutcome Outcome, string Status)
{
    /// <summary>True when the relay holds the rename, whether recorded now or before.</summary>
    public bool IsAnnounced =>
        Outcome is SharedRenameAnnouncementOutcome.Announced or SharedRenameAnnouncementOutcome.AlreadyAnnounced;
}

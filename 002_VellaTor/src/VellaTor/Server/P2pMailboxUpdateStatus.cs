namespace VellaTor.Server;

/// <summary>How an update of a persisted peer-to-peer mailbox ended.</summary>
internal enum P2pMailboxUpdateStatus
{
    Updated,
    /// <summary>The mailbox changed since the version the caller expected.</summary>
    VersionConflict,
    /// <summary>The performer is not the mailbox's partner.</summary>
    PartnerMismatch,
    /// <summary>The update would exceed the mailbox's size quota.</summary>
    QuotaExceeded,
    /// <summary>The mailbox could not be read or written.</summary>
    MailboxUnavailable
}

namespace VellaTor.Core.Queue;

/// <summary>
/// State machine for a single send/receive transfer between two devices, routed through
/// the relay. Reason codes for each failure state live on the transfer record itself
/// (see <see cref="ReasonCode"/>).
/// </summary>
public enum TransferState
{
    /// <summary>
    /// Pending is 0, so default(TransferState) reads as Pending. Inserting a member renumbers every
    /// later state.
    /// </summary>
    Pending,
    Uploading,
    Uploaded,
    Downloading,
    Delivered,
    Acknowledged,
    Failed,
    Cancelled,
    Expired,
    /// <summary>Received and kept: the transfer's content is in the receiver's inbox.</summary>
    Completed,
}

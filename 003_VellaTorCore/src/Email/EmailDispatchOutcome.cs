namespace VellaTor.Core.Email;

/// <summary>
/// Result of a bounded outbox delivery attempt. <see cref="StillSending"/> is a worker-owned
/// lease state, not an SMTP failure; it records only locally known state.
/// </summary>
public enum EmailDispatchOutcome
{
    /// <summary>
    /// Sent is 0, which is also default(EmailDispatchOutcome).
    /// </summary>
    Sent = 0,

    /// <summary>A failure which completed without proving provider acceptance.</summary>
    Failed = 1,

    StillSending = 2,

    /// <summary>The server's name for <see cref="Sent"/>: the provider accepted the message.</summary>
    Delivered = Sent
}

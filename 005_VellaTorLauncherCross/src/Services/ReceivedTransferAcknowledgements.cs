namespace VellaTor.Launcher.Cross.Services;

/// <summary>How the relay answered one delivery-receipt acknowledgement.</summary>
internal enum ReceivedTransferAckClientOutcome
{
    /// <summary>The relay holds the receipt as acknowledged (or no longer holds the row at all).</summary>
    Confirmed,
    /// <summary>The ack did not get through (network, session, relay busy); it stays owed.</summary>
    Retryable,
    /// <summary>The relay refused this ack for good; retrying cannot confirm it.</summary>
    Unconfirmable,
}

/// <summary>One acknowledgement attempt of an owed delivery receipt and its outcome.</summary>
internal readonly record struct ReceivedTransferAckAttempt(ReceivedTransferAckClientOutcome Outcome);

public enum ReceivedTransferAckState { Unknown, Pending, Confirmed, Unconfirmable, LocalCommitted, None, Unavailable, Unconfirmed }

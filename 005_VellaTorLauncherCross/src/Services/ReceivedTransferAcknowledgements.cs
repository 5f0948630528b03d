namespace VellaTor.Launcher.Cross.Services;

internal enum ReceivedTransferAckAttempt
{
    Accepted,
    StillOwed,
    Gone,
}

public enum ReceivedTransferAckState { Unknown, Pending, Confirmed, Unconfirmable, LocalCommitted, None, Unavailable, Unconfirmed }

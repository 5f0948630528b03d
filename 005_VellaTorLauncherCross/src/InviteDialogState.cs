namespace VellaTor.Launcher.Cross;

/// <summary>
/// What the invite dialog shows: the link being generated, the live link, or the terminal state
/// the relay's preview reported (used, expired or revoked).
/// </summary>
internal enum InviteDialogState
{
    Generating,
    Ready,
    Consumed,
    Expired,
    Revoked,
}

/// <summary>
/// Verdict on a Paddle webhook's source: allowed, rejected, or the check was unavailable.
/// </summary>
internal enum PaddleWebhookSourceDecision
{
    Allowed,
    Rejected,
    Unavailable
}

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Why a single-collection send stopped: whether it may be retried, whether the user cancelled
/// it, whether the text should come from the plan's last server outcome, and the exception, if any.
/// </summary>
internal sealed record SingleCollectionFailure(
    bool CanRetry,
    bool Cancelled,
    bool UseOutcome,
    Exception? Cause);

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Tells a clipboard operation that was stopped (by its caller's token or by a lifecycle or
/// admission token linked into it) from one that failed.
/// </summary>
internal static class ClipboardOperationCancellationPolicy
{
    internal static bool IsCancellation(Exception exception, params CancellationToken[] tokens)
        => exception is OperationCanceledException
            && (tokens.Any(token => token.IsCancellationRequested)
                || (exception is OperationCanceledException canceled && tokens.Contains(canceled.CancellationToken)));
}

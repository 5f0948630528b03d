/*
 * Injects share-finalization failures for tests, and only when the testing flag is set.
 * FromEnvironment parses the route, fault point and optional count from an environment variable.
 * ShouldFail then hands out that many failures to matching calls, and CreateFailure builds the
 * exception those calls throw. WaitForRequestCancellationAfterCommitAsync writes a signal file and
 * then holds the request open until it is cancelled.
 */
namespace VellaTor.Server;

internal sealed class ShareFinalizationFaultInjector
{
    private readonly ShareFinalizationRoute _route;
    private readonly ShareFinalizationFaultPoint _point;
    /// <summary>
    /// Failures still to be handed out. Only ShouldFail changes it, and it never goes below zero.
    /// </summary>
    private int _remaining;

    private ShareFinalizationFaultInjector(
        ShareFinalizationRoute route,
        ShareFinalizationFaultPoint point,
        int remaining)
    {
        _route = route;
        _point = point;
        _remaining = remaining;
    }

    public static ShareFinalizationFaultInjector? FromEnvironment(bool testing)
    {
        if (!testing)
        {
            return null;
        }

        var raw = Environment.GetEnvironmentVariable(
            "VELLATOR_TEST_SHARE_FINALIZATION_FAULT")?.Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Blank segments are dropped and each part is trimmed, so "route : point" gives two parts
        // and "a::b" also gives two.
        var parts = raw.Split(
            ':',
            StringSplitOptions.RemoveEmptyEntries |
                StringSplitOptions.TrimEntries);
        // A malformed value throws instead of returning null, so a misconfigured test run stops at
        // startup.
        if ((parts.Length != 2 && parts.Length != 3) ||
            !Enum.TryParse<ShareFinalizationRoute>(
                parts[0],
                ignoreCase: true,
                out var route) ||
            !Enum.TryParse<ShareFinalizationFaultPoint>(
                parts[1],
                ignoreCase: true,
                out var point))
        {
            throw new InvalidOperationException(
                "VELLATOR_TEST_SHARE_FINALIZATION_FAULT must be " +
                    "route:point[:count].");
        }

        var count = 1;
        // With no third part the count stays 1. "route:point:3" gives three failures, while "0",
        // "-2" or "x" throw.
        if (parts.Length == 3 &&
            (!int.TryParse(parts[2], out count) || count < 1))
        {
            throw new InvalidOperationException(
                "VELLATOR_TEST_SHARE_FINALIZATION_FAULT count must be a " +
                    "positive integer.");
        }

        return new ShareFinalizationFaultInjector(route, point, count);
    }

    public bool ShouldFail(
        ShareFinalizationRoute route,
        ShareFinalizationFaultPoint point)
    {
        if (route != _route || point != _point)
        {
            return false;
        }

        // Compare-and-swap loop: if another thread changes the count between the read and the
        // exchange, it retries. With a count of 2 and three concurrent matching calls, exactly two
        // of them return true.
        while (true)
        {
            var current = Volatile.Read(ref _remaining);
            if (current <= 0)
            {
                return false;
            }

            if (Interlocked.CompareExchange(
                ref _remaining,
                current - 1,
                current) == current)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Only builds the exception; it does not consume a remaining failure.
    /// </summary>
    public static InvalidOperationException CreateFailure(
        ShareFinalizationRoute route,
        ShareFinalizationFaultPoint point) =>
        new($"Injected share finalization fault: {route}:{point}");

    public static async Task WaitForRequestCancellationAfterCommitAsync(
        CancellationToken cancellationToken)
    {
        var path = Environment.GetEnvironmentVariable(
            "VELLATOR_TEST_SHARE_FINALIZATION_CANCEL_SIGNAL_PATH");
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException(
                "The after-commit cancellation fault requires a private " +
                    "signal path.");
        }

        // A bare file name has no directory part, so the file is written relative to the current
        // directory.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Uses CancellationToken.None so the signal file is still written when the request is
        // already being cancelled.
        await File.WriteAllTextAsync(
            path,
            "metadata-committed",
            CancellationToken.None);
        // Never finishes normally. It ends only by throwing when cancellationToken is cancelled,
        // and with an uncancellable token it waits forever.
        await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);
    }
}

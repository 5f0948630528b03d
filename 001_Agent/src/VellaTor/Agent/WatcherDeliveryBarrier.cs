using System.Collections.Concurrent;

namespace VellaTor.Agent;

/// <summary>
/// Proves that the file watcher has delivered every event raised before a point in time. A drain
/// writes a marker file (named like a write probe, so sync never takes it up) into the watched
/// folder and waits until the watcher reports it: events arrive in order, so all earlier ones have
/// been handled by then. The watcher handlers call <see cref="TryHandle"/> first and drop the
/// marker's own events.
/// </summary>
internal sealed class WatcherDeliveryBarrier
{
    private const string MarkerPrefix = ".vellator-write-probe-";

    private readonly ConcurrentDictionary<string, TaskCompletionSource> _pending =
        new(PathComparer);

    private static StringComparer PathComparer =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    /// <summary>
    /// True when <paramref name="fullPath"/> is one of this barrier's markers; its creation then
    /// releases the waiting drain. Every event on a marker is consumed.
    /// </summary>
    internal bool TryHandle(string fullPath, WatcherChangeTypes changeType)
    {
        if (string.IsNullOrEmpty(fullPath))
            return false;
        if (!_pending.TryGetValue(fullPath, out var delivered))
        {
            // A marker whose drain already ended may still report its late events.
            return Path.GetFileName(fullPath).StartsWith(MarkerPrefix, StringComparison.Ordinal)
                && InternalSyncArtifact.IsWriteProbe(Path.GetFileName(fullPath));
        }

        if (changeType is WatcherChangeTypes.Created or WatcherChangeTypes.Changed)
            delivered.TrySetResult();
        return true;
    }

    /// <summary>
    /// Writes a marker into <paramref name="folderPath"/> and waits up to <paramref name="timeout"/>
    /// for the watcher to report it. Throws <see cref="TimeoutException"/> when it does not arrive.
    /// </summary>
    internal async Task DrainAsync(string folderPath, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var markerPath = Path.Combine(folderPath, MarkerPrefix + Guid.NewGuid().ToString("N"));
        var delivered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[markerPath] = delivered;
        try
        {
            await File.WriteAllBytesAsync(markerPath, Array.Empty<byte>(), cancellationToken)
                .ConfigureAwait(false);
            try
            {
                await delivered.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new TimeoutException(
                    $"The file watcher did not deliver its barrier event within {timeout.TotalSeconds:0.#}s.");
            }
        }
        finally
        {
            try
            {
                File.Delete(markerPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            _pending.TryRemove(markerPath, out _);
        }
    }
}

using System.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Remembers when this launcher first saw each clipboard history event, so a sent event's delivery
/// window can also close on local observation time when the relay's clock cannot be trusted.
/// </summary>
internal sealed class ClipboardHistoryObservation
{
    private readonly object _gate = new();
    // A monotonic clock: a wall-clock change does not shorten or stretch an observation.
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Dictionary<long, TimeSpan> _firstSeen = new();

    /// <summary>
    /// Records the first sighting of every id in this page and returns how long each id has been
    /// observed. Ids no longer in the page are forgotten, so the map never outgrows one page.
    /// </summary>
    internal Func<long, TimeSpan> Observe(IEnumerable<long> eventIds)
    {
        ArgumentNullException.ThrowIfNull(eventIds);
        var ids = eventIds.ToHashSet();
        lock (_gate)
        {
            var now = _clock.Elapsed;
            foreach (var stale in _firstSeen.Keys.Where(id => !ids.Contains(id)).ToArray())
            {
                _firstSeen.Remove(stale);
            }
            foreach (var id in ids)
            {
                _firstSeen.TryAdd(id, now);
            }
            var snapshot = ids.ToDictionary(id => id, id => now - _firstSeen[id]);
            return id => snapshot.GetValueOrDefault(id, TimeSpan.Zero);
        }
    }
}

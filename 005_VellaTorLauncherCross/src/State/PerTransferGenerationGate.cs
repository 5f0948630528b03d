/*
 * Hands out an instance-wide increasing generation each time a transfer identifier starts work,
 * and keeps only the newest one per identifier so callers can test whether theirs is still
 * current. Begin, IsCurrent and End share one lock. End only marks the newest generation as ended,
 * and ended entries can be pruned once the map outgrows the retention window.
 */
using System;
using System.Collections.Generic;

namespace VellaTor.Launcher.Cross.State
{
    /// <summary>
    /// Keeps one latest asynchronous generation per stable transfer identifier.
    /// Prior generations may complete, but they can no longer mutate shared UI.
    /// </summary>
    public sealed class PerTransferGenerationGate
    {
        internal const int RetentionWindow = 256;

        private readonly object _gate = new();
        private readonly Dictionary<string, (long Generation, bool Ended)> _latest =
            new(StringComparer.Ordinal);
        private long _next;

        public long Begin(string transferId)
        {
            ArgumentNullException.ThrowIfNull(transferId);
            lock (_gate)
            {
                // One counter serves all identifiers, so a restarted identifier always gets a
                // higher generation than its earlier run.
                var generation = ++_next;
                _latest[transferId] = (generation, false);
                // Example: if Begin returns 300 with 257 entries held, ended entries below
                // generation 44 are removed; unended entries stay, so the count can remain above
                // the window.
                if (_latest.Count > RetentionWindow)
                    PruneEndedBefore(generation - RetentionWindow);
                return generation;
            }
        }

        public bool IsCurrent(string transferId, long generation)
        {
            lock (_gate)
                return _latest.TryGetValue(transferId, out var current) &&
                       current.Generation == generation;
        }

        public void End(string transferId, long generation)
        {
            lock (_gate)
            {
                // An End for an older generation is ignored, so it cannot mark a newer run as
                // finished.
                if (_latest.TryGetValue(transferId, out var current) &&
                    current.Generation == generation)
                {
                    _latest[transferId] = (generation, true);
                }
            }
        }

        internal int TrackedTransferCount
        {
            get
            {
                lock (_gate)
                    return _latest.Count;
            }
        }

        private void PruneEndedBefore(long floor)
        {
            List<string>? stale = null;
            foreach (var (transferId, entry) in _latest)
            {
                if (!entry.Ended || entry.Generation >= floor)
                    continue;
                (stale ??= new List<string>()).Add(transferId);
            }
            if (stale == null)
                return;
            foreach (var transferId in stale)
                _latest.Remove(transferId);
        }
    }
}

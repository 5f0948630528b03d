namespace VellaTor.Agent;

/// <summary>
/// A request that the sync loop reconcile against the relay's whole manifest rather than the change
/// feed. Each loop cycle takes a <see cref="Cycle" />; a cycle's fetch that came back as a full
/// manifest satisfies the requests made before the cycle began.
/// </summary>
internal sealed class FullManifestReconcileRequest
{
    private readonly object _gate = new();
    private long _requested;
    private long _satisfied;

    /// <summary>True while a request waits for a full-manifest fetch.</summary>
    internal bool IsPending
    {
        get
        {
            lock (_gate)
                return _requested > _satisfied;
        }
    }

    /// <summary>Asks the next cycles to fetch the full manifest.</summary>
    internal void Request()
    {
        lock (_gate)
            _requested++;
    }

    /// <summary>Starts a loop cycle; it covers the requests made so far.</summary>
    internal Cycle BeginCycle()
    {
        lock (_gate)
            return new Cycle(this, _requested);
    }

    private void Satisfy(long upTo)
    {
        lock (_gate)
            _satisfied = Math.Max(_satisfied, upTo);
    }

    /// <summary>One loop cycle's view of the request.</summary>
    internal sealed class Cycle
    {
        private readonly FullManifestReconcileRequest _owner;
        private readonly long _covers;

        internal Cycle(FullManifestReconcileRequest owner, long covers)
        {
            _owner = owner;
            _covers = covers;
        }

        /// <summary>True when this cycle must fetch the full manifest.</summary>
        internal bool FullManifestRequested => _covers > 0 && _owner.IsPending;

        /// <summary>
        /// Runs the cycle's fetch; a batch that is the whole manifest (not a change-feed page)
        /// satisfies the requests this cycle covers.
        /// </summary>
        internal async Task<SyncBatch> FetchAsync(Func<Task<SyncBatch>> fetch)
        {
            var batch = await fetch();
            if (!batch.UsedCursorApi)
                _owner.Satisfy(_covers);
            return batch;
        }
    }
}

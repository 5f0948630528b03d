namespace VellaTor.Agent;

/// <summary>
/// Wakes the pending-upload drain for paths whose content is already queued, and runs drains one at
/// a time. Paths requested before a drain starts become that drain's <see cref="Targets" />: its
/// queue window reads them first, so a woken path is not left behind a long queue.
/// </summary>
internal sealed class PendingUploadDrainWake
{
    private readonly object _gate = new();
    private readonly HashSet<string> _requested = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _exclusive = new(1, 1);
    private IReadOnlyCollection<string>? _draining;

    /// <summary>The process's wake (one agent process syncs one folder).</summary>
    internal static PendingUploadDrainWake Current { get; } = new();

    /// <summary>Paths woken for the drain running now; null outside a drain or when none were requested.</summary>
    internal static IReadOnlyCollection<string>? Targets => Current.CurrentTargets;

    internal IReadOnlyCollection<string>? CurrentTargets
    {
        get
        {
            lock (_gate)
                return _draining;
        }
    }

    /// <summary>Asks the next drain to read <paramref name="relativePath" />'s queued upload first.</summary>
    internal void Request(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return;
        lock (_gate)
            _requested.Add(relativePath);
    }

    /// <summary>
    /// Runs <paramref name="drain" /> when no other drain runs. A drain that fails hands its woken
    /// paths back, so the next drain still reads them first.
    /// </summary>
    internal async Task RunExclusiveAsync(Func<Task> drain, CancellationToken cancellationToken)
    {
        await _exclusive.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                _draining = _requested.Count == 0 ? null : _requested.ToArray();
                _requested.Clear();
            }
            var completed = false;
            try
            {
                await drain().ConfigureAwait(false);
                completed = true;
            }
            finally
            {
                lock (_gate)
                {
                    if (!completed && _draining is not null)
                        _requested.UnionWith(_draining);
                    _draining = null;
                }
            }
        }
        finally
        {
            _exclusive.Release();
        }
    }
}

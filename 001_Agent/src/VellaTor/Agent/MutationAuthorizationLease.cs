namespace VellaTor.Agent;

/// <summary>
/// One watcher event's hold on the mutation authorization it was observed under
/// (<see cref="AgentReaderMode.BeginMutationAuthorization" />). While the lease is open the event's
/// content read is pending: it is either retained for completion (the reconcile confirmed it read
/// the content) or erased without retaining it. Disposing the lease ends the event; a second
/// dispose does nothing.
/// </summary>
internal sealed class MutationAuthorizationLease : IDisposable
{
    private enum ContentState
    {
        Pending,
        Retained,
        Erased,
    }

    private readonly object _gate = new();
    private ContentState _content = ContentState.Pending;
    private bool _disposed;

    internal MutationAuthorizationLease(LocalMutationAuthorizationObservation observation)
    {
        Observation = observation;
    }

    /// <summary>The authorization sampled when the event was seen.</summary>
    internal LocalMutationAuthorizationObservation Observation { get; }

    /// <summary>True once the event's content was retained for completion and the lease is still open.</summary>
    internal bool HasPendingStableContent
    {
        get
        {
            lock (_gate)
                return !_disposed && _content == ContentState.Retained;
        }
    }

    /// <summary>
    /// Keeps the content read under this lease for completion. Only a lease observed authorized in
    /// the epoch that is still current may retain; otherwise the content is erased.
    /// </summary>
    internal void RetainContentForCompletion()
    {
        var current = Observation.Authorized && AgentReaderMode.StillCurrent(Observation);
        lock (_gate)
        {
            if (_disposed)
                return;
            _content = current ? ContentState.Retained : ContentState.Erased;
        }
    }

    /// <summary>Drops the content read under this lease; it is not kept for completion.</summary>
    internal void ErasePendingContentWithoutRetaining()
    {
        lock (_gate)
        {
            if (!_disposed)
                _content = ContentState.Erased;
        }
    }

    /// <summary>Ends the event: content neither retained nor erased is dropped with the lease.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            if (_content == ContentState.Pending)
                _content = ContentState.Erased;
        }
    }
}

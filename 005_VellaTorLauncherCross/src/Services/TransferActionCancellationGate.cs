/*
 * Lets only the newest transfer action stay live and commit. Begin issues a lease with a new
 * generation number and its own cancellation source, then cancels the lease it replaced. The
 * current lease, the generation counter and the disposed flag are shared under one lock. IsCurrent
 * and TryCommit accept a lease only if it is still current, its generation matches, it is
 * uncancelled and its owner matches the given context. A lease's Dispose releases it from the gate
 * and then disposes its cancellation source.
 */
namespace VellaTor.Launcher.Cross.Services;

internal sealed class TransferActionCancellationGate : IDisposable
{
    /// <summary>
    /// Guards _latestGeneration, _current and _disposed.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Incremented by Begin, CancelForContextChange and Dispose, so any lease issued before one of
    /// those calls fails the generation check.
    /// </summary>
    private long _latestGeneration;
    private TransferActionCancellationLease? _current;
    private bool _disposed;

    public TransferActionCancellationLease Begin(
        TransferOperationContext owner)
    {
        TransferActionCancellationLease? previous;
        TransferActionCancellationLease replacement;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            previous = _current;
            replacement = new TransferActionCancellationLease(
                this, owner, ++_latestGeneration,
                new CancellationTokenSource());
            _current = replacement;
        }
        // Cancellation runs outside the lock, so callbacks registered on the old token do not
        // execute while _gate is held.
        previous?.Cancel();
        return replacement;
    }

    /// <summary>
    /// True once Release, a context change or Dispose has cleared the current lease.
    /// </summary>
    internal bool IsIdle
    {
        get
        {
            lock (_gate)
                return _current is null;
        }
    }

    public void CancelForContextChange()
    {
        TransferActionCancellationLease? current;
        lock (_gate)
        {
            if (_disposed)
                return;
            current = _current;
            _current = null;
            // The generation is bumped as well as clearing _current, so a lease that raced with
            // this call still fails the generation check.
            _latestGeneration++;
        }
        current?.Cancel();
    }

    public bool IsCurrent(
        TransferActionCancellationLease lease,
        TransferOperationContext current)
    {
        ArgumentNullException.ThrowIfNull(lease);
        lock (_gate)
            return !_disposed
                && ReferenceEquals(
                    _current,
                    lease)
                && _latestGeneration == lease.Generation
                && !lease.Token
                    .IsCancellationRequested
                && lease.Owner.Matches(current);
    }

    /// <summary>
    /// commit runs inside the lock, so no Begin or cancellation can interleave between the checks
    /// and the commit. A long commit therefore blocks every other gate call.
    /// </summary>
    public bool TryCommit(
        TransferActionCancellationLease lease,
        TransferOperationContext current,
        Action commit)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(commit);
        lock (_gate)
        {
            if (_disposed
                || !ReferenceEquals(
                    _current,
                    lease)
                || _latestGeneration != lease.Generation
                || lease.Token.IsCancellationRequested
                || !lease.Owner.Matches(current))
            {
                return false;
            }
            commit();
            return true;
        }
    }

    internal void Release(TransferActionCancellationLease lease)
    {
        lock (_gate)
        {
            // A lease that was already replaced must not clear its successor.
            if (ReferenceEquals(_current, lease))
                _current = null;
        }
        // Lease.Dispose calls Release again, and its Interlocked flag makes that second entry
        // return at once.
        lease.Dispose();
    }

    /// <summary>
    /// The live lease is only cancelled here; its holder still disposes it.
    /// </summary>
    public void Dispose()
    {
        TransferActionCancellationLease? current;
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            current = _current;
            _current = null;
            _latestGeneration++;
        }
        current?.Cancel();
    }
}

internal sealed class TransferActionCancellationLease : IDisposable
{
    private readonly TransferActionCancellationGate _gate;
    /// <summary>
    /// An int so that Interlocked.Exchange can make Dispose run once.
    /// </summary>
    private int _disposed;
    private readonly object _cancellationGate = new();
    /// <summary>
    /// Set under _cancellationGate, so Cancel never reaches an already disposed
    /// CancellationTokenSource.
    /// </summary>
    private bool _cancellationDisposed;
    internal TransferActionCancellationLease(
        TransferActionCancellationGate gate,
        TransferOperationContext owner,
        long generation,
        CancellationTokenSource cancellation)
    {
        _gate = gate;
        Owner = owner;
        Generation = generation;
        Cancellation = cancellation;
        Token = cancellation.Token;
    }

    internal TransferOperationContext Owner { get; }
    internal long Generation { get; }
    internal CancellationTokenSource Cancellation { get; }
    internal CancellationToken Token { get; }

    internal void Cancel()
    {
        lock (_cancellationGate)
        {
            if (!_cancellationDisposed)
                Cancellation.Cancel();
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _gate.Release(this);
        lock (_cancellationGate)
        {
            if (_cancellationDisposed)
                return;
            _cancellationDisposed = true;
            Cancellation.Dispose();
        }
    }
}

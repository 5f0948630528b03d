using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Per-task cooperative cancellation: one cancellation gate per transfer id, so stopping or timing out one
/// transfer does not supersede the others, and a stale write from an old lease is rejected.
/// </summary>
internal sealed class PerTransferActionGate : IDisposable
{
    /// <summary>
    /// Guards the dictionary and the epoch; per-transfer gates are called outside it so a slow
    /// cancellation never holds this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, TransferActionCancellationGate> _byTransfer =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Bumped by CancelAll and Dispose; a lease taken under an older epoch is never current again,
    /// even on the same gate.
    /// </summary>
    private long _epoch;
    private bool _disposed;

    /// <summary>
    /// The gate for one transfer, its inner lease already open, created on demand.
    /// </summary>
    public PerTransferActionLease Begin(string transferId, TransferOperationContext owner)
    {
        ArgumentNullException.ThrowIfNull(transferId);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The first Begin for an id creates its gate; later Begins for the same id share it,
            // so their leases compete on one inner gate.
            if (!_byTransfer.TryGetValue(transferId, out var gate))
                _byTransfer[transferId] = gate = new TransferActionCancellationGate();
            return new PerTransferActionLease(this, transferId, _epoch, gate, gate.Begin(owner));
        }
    }

    /// <summary>Whether a lease is still the current one for its transfer.</summary>
    /// <remarks>
    /// False once everything was cancelled since the lease began, once the gate is disposed, or once the
    /// transfer's gate is gone or replaced, so a stale final write holding an old lease is rejected.
    /// </remarks>
    public bool IsCurrent(PerTransferActionLease lease, TransferOperationContext current)
    {
        ArgumentNullException.ThrowIfNull(lease);
        lock (_gate)
        {
            if (_disposed || _epoch != lease.Epoch
                || !_byTransfer.TryGetValue(lease.TransferId, out var gate)
                || !ReferenceEquals(gate, lease.PerTransfer))
                return false;
        }

        // Checked outside the lock: the outer state says the lease still belongs here, and the
        // inner gate decides whether its own lease and owner context are current.
        return lease.PerTransfer.IsCurrent(lease.Inner, current);
    }

    /// <summary>Cancels every per-transfer action.</summary>
    public void CancelAll()
    {
        TransferActionCancellationGate[] gates;
        lock (_gate)
        {
            if (_disposed) return;
            // Bumping before collecting makes every lease already handed out stale, including one
            // whose gate is cancelled after the lock is released.
            _epoch++;
            gates = _byTransfer.Values.ToArray();
        }
        // Cancelled outside the lock so a callback that re-enters Begin or IsCurrent cannot
        // deadlock.
        foreach (var gate in gates) gate.CancelForContextChange();
    }

    /// <summary>The transfers that still own a gate (a gate is pruned only once it is idle).</summary>
    internal int TrackedTransferCount
    {
        get
        {
            lock (_gate) return _byTransfer.Count;
        }
    }

    internal void Release(PerTransferActionLease lease)
    {
        // The inner lease is released first so IsIdle below can see that this action has finished.
        lease.Inner.Dispose();
        lock (_gate)
        {
            // The gate is pruned only when nothing is in flight on it. Pruning while a stuck-but-still-running
            // action holds a lease would let the next transfer of the same id start a second concurrent action
            // on a gate of its own.
            if (_byTransfer.TryGetValue(lease.TransferId, out var gate)
                && ReferenceEquals(gate, lease.PerTransfer) && gate.IsIdle)
            {
                _byTransfer.Remove(lease.TransferId);
                gate.Dispose();
            }
        }
    }

    public void Dispose()
    {
        TransferActionCancellationGate[] gates;
        lock (_gate)
        {
            if (_disposed) return;
            // Set under the lock so a concurrent Begin throws instead of adding to a dictionary
            // that is about to be cleared.
            _disposed = true;
            _epoch++;
            gates = _byTransfer.Values.ToArray();
            _byTransfer.Clear();
        }
        foreach (var gate in gates) gate.Dispose();
    }
}

/// <summary>
/// A started per-transfer action: the per-transfer cancellation gate plus the inner lease taken on it.
/// </summary>
internal sealed class PerTransferActionLease : IDisposable
{
    private readonly PerTransferActionGate _owner;
    private int _disposed;

    internal PerTransferActionLease(
        PerTransferActionGate owner, string transferId, long epoch,
        TransferActionCancellationGate perTransfer, TransferActionCancellationLease inner)
    {
        _owner = owner;
        TransferId = transferId;
        Epoch = epoch;
        PerTransfer = perTransfer;
        Inner = inner;
    }

    internal string TransferId { get; }
    internal long Epoch { get; }
    internal TransferActionCancellationGate PerTransfer { get; }
    internal TransferActionCancellationLease Inner { get; }

    /// <summary>The per-transfer cooperative-cancellation token.</summary>
    public CancellationToken Token => Inner.Token;

    public void Dispose()
    {
        // Only the first Dispose releases; a second call would dispose the inner lease twice and
        // could prune a gate a newer lease is using.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _owner.Release(this);
    }
}

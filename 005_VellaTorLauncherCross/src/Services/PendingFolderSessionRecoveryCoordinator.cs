/*
 * Runs a retry callback on at most one background task at a time, for the newest requested
 * generation. Request stores the generation and starts a worker only when none is running. The
 * worker loops until nothing is pending, so requests made during a retry collapse into one further
 * pass. The retry receives a check that its generation is still current and a check that a path is
 * in that generation's eligibility snapshot. Dispose makes both checks false and drops pending
 * work.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Process-scoped, idempotent session-restore recovery scheduler. A storing-session
/// generation marks every durable pending item as eligible for one browse-free
/// retry. Repeated requests coalesce into the latest generation.
/// </summary>
internal sealed class PendingFolderSessionRecoveryCoordinator : IDisposable
{
    private readonly Action<Func<bool>, Func<string, bool>> _retry;
    private readonly Func<long, bool> _isCurrent;
    private readonly Action<Exception> _failed;
    private readonly object _gate = new();
    private long? _requested;
    private bool _running;
    private int _closed;
    private HashSet<string> _eligible = new(StringComparer.Ordinal);
    /// <summary>
    /// -1 means no snapshot yet; IsEligible matches only when the asked generation equals the one
    /// the snapshot was stored with.
    /// </summary>
    private long _eligibilityGeneration = -1;

    internal PendingFolderSessionRecoveryCoordinator(
        Action<Func<bool>, Func<string, bool>> retry,
        Func<long, bool> isCurrent,
        Action<Exception> failed)
    {
        _retry = retry;
        _isCurrent = isCurrent;
        _failed = failed;
    }

    internal void UpdateEligibility(long generation, IEnumerable<string> paths)
    {
        // The caller's sequence is copied before taking the lock, so enumerating it never holds
        // _gate.
        var snapshot = new HashSet<string>(paths, StringComparer.Ordinal);
        lock (_gate)
        {
            if (Volatile.Read(ref _closed) != 0)
            {
                return;
            }

            _eligible = snapshot;
            _eligibilityGeneration = generation;
        }
    }

    internal void Request(long generation)
    {
        lock (_gate)
        {
            if (Volatile.Read(ref _closed) != 0)
            {
                return;
            }

            // Overwrites any pending value: Request(3) then Request(4) during one retry leaves
            // only 4 for the next pass.
            _requested = generation;
            if (_running)
            {
                return;
            }

            _running = true;
        }

        _ = Task.Factory.StartNew(Run, CancellationToken.None,
            TaskCreationOptions.DenyChildAttach | TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    private bool Current(long generation) =>
        Volatile.Read(ref _closed) == 0 && _isCurrent(generation);

    internal bool IsEligible(long generation, string path)
    {
        lock (_gate)
        {
            return Volatile.Read(ref _closed) == 0 &&
                _eligibilityGeneration == generation && _eligible.Contains(path);
        }
    }

    private void Run()
    {
        while (true)
        {
            long generation;
            lock (_gate)
            {
                // _running is cleared under the same lock that Request tests, so a later Request
                // is either picked up by this loop or starts a new worker.
                if (Volatile.Read(ref _closed) != 0 || _requested is null)
                {
                    _running = false;
                    return;
                }

                generation = _requested.Value;
                _requested = null;
            }

            try
            {
                if (Current(generation))
                {
                    _retry(() => Current(generation), path => IsEligible(generation, path));
                }
            }
            catch (Exception ex)
            {
                try
                {
                    _failed(ex);
                }
                catch
                {
                    // A diagnostic sink must never stop recovery of later requests.
                }
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // A retry already in progress is not interrupted, but its Current and IsEligible
            // checks return false from here on.
            Volatile.Write(ref _closed, 1);
            _requested = null;
            _eligible = new(StringComparer.Ordinal);
        }
    }
}

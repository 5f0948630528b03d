/*
 * Runs a backup-nudge data probe on a background worker and publishes only the newest request's
 * result through a dispatcher. Request stores the latest wanted probe under a rising sequence
 * number and starts a worker if none is running. The worker keeps taking the newest queued request
 * until none is left. Invalidate and Close bump the sequence so a probe in flight, or a result
 * already posted, is dropped. One lock guards all shared state, while probing and publishing run
 * outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

internal sealed record BackupNudgeProbeRequest(
    long AccountGeneration,
    bool IncludeUserData,
    IReadOnlyList<string> FolderPaths)
{
    /// <summary>
    /// Copies the folder list into a new array, so later changes to the caller's list cannot alter
    /// the stored request or its comparison.
    /// </summary>
    public BackupNudgeProbeRequest Snapshot()
    {
        return this with { FolderPaths = FolderPaths.ToArray() };
    }

    /// <summary>
    /// Equal only when the generation, the flag and every path match in the same order, with paths
    /// compared ordinally.
    /// </summary>
    public bool Matches(BackupNudgeProbeRequest other)
    {
        return AccountGeneration == other.AccountGeneration &&
               IncludeUserData == other.IncludeUserData &&
               FolderPaths.SequenceEqual(
                   other.FolderPaths,
                   StringComparer.Ordinal);
    }
}

internal readonly record struct BackupNudgeProbeResult(
    bool HasUserData,
    bool HasPendingStaging);

internal readonly record struct BackupNudgeProbePlan(
    bool Required,
    bool IncludeUserData);

internal sealed class BackupNudgeDataProbeCoordinator
{
    private readonly object _gate = new();
    private readonly Func<
        BackupNudgeProbeRequest,
        BackupNudgeProbeResult> _probe;
    private readonly Action<Action> _dispatch;
    private readonly Action<Action> _startWorker;
    /// <summary>
    /// Newest request not yet taken by the worker; each Request overwrites it.
    /// </summary>
    private PendingProbe? _desired;
    /// <summary>
    /// Raised by every Request, Invalidate and Close. A probe may publish only while its number
    /// still equals this value.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// True while a worker loop owns the queue, so Request only stores its probe and does not start
    /// a second worker.
    /// </summary>
    private bool _workerRunning;
    private bool _closed;

    public BackupNudgeDataProbeCoordinator(
        Func<BackupNudgeProbeRequest, BackupNudgeProbeResult> probe,
        Action<Action> dispatch,
        Action<Action>? startWorker = null)
    {
        _probe = probe;
        _dispatch = dispatch;
        _startWorker = startWorker ?? (action => Task.Run(action));
    }

    public void Request(
        BackupNudgeProbeRequest request,
        Action<BackupNudgeProbeResult> publish)
    {
        PendingProbe? start;
        lock (_gate)
        {
            if (_closed)
                return;

            // Replaces rather than queues: if requests 1, 2 and 3 arrive during one probe, only 3
            // is kept.
            _desired = new PendingProbe(
                ++_sequence,
                request.Snapshot(),
                publish);
            if (_workerRunning)
                return;

            _workerRunning = true;
            start = _desired;
            _desired = null;
        }

        try
        {
            _startWorker(() => Run(start!));
        }
        catch
        {
            // If the worker cannot be started, clear the flag so the next Request can start one.
            lock (_gate)
            {
                _workerRunning = false;
            }
        }
    }

    public void Invalidate()
    {
        lock (_gate)
        {
            if (_closed)
                return;

            // Makes any in-flight probe stale, so its result is not published.
            _sequence++;
            _desired = null;
        }
    }

    public void Close()
    {
        lock (_gate)
        {
            _closed = true;
            _sequence++;
            _desired = null;
        }
    }

    private void Run(PendingProbe current)
    {
        while (true)
        {
            lock (_gate)
            {
                if (_closed)
                {
                    _workerRunning = false;
                    return;
                }
                // A request queued since this probe was handed over takes its place. Without one,
                // a probe whose sequence was bumped by Invalidate stops before probing.
                if (_desired is not null)
                {
                    current = _desired;
                    _desired = null;
                }
                else if (current.Sequence != _sequence)
                {
                    _workerRunning = false;
                    return;
                }
            }

            BackupNudgeProbeResult result;
            try
            {
                result = _probe(current.Request);
            }
            catch
            {
                // A failing probe yields the default result, with both flags false.
                result = default;
            }

            PendingProbe? publication = null;
            PendingProbe? next = null;
            lock (_gate)
            {
                if (_closed)
                {
                    _workerRunning = false;
                    return;
                }
                // Example: request 1 is probing when request 2 arrives with the same generation,
                // flag and paths. Request 1's result is then published under sequence 2 instead of
                // probing again.
                if (_desired is { } queued &&
                    queued.Request.Matches(current.Request))
                {
                    publication = queued;
                    _desired = null;
                    _workerRunning = false;
                }
                else if (_desired is { } replacement)
                {
                    // A different queued request loops back to be probed, and this result is
                    // discarded.
                    next = replacement;
                    _desired = null;
                }
                else if (current.Sequence == _sequence)
                {
                    publication = current;
                    _workerRunning = false;
                }
                else
                {
                    _workerRunning = false;
                }
            }

            if (publication is not null)
                DispatchIfCurrent(publication, result);
            if (next is null)
                return;
            current = next;
        }
    }

    private void DispatchIfCurrent(
        PendingProbe publication,
        BackupNudgeProbeResult result)
    {
        try
        {
            _dispatch(() =>
            {
                lock (_gate)
                {
                    // Checked again on the dispatcher thread, because Invalidate, Close or a new
                    // Request may have run after the result was posted.
                    if (_closed || publication.Sequence != _sequence)
                        return;
                }

                publication.Publish(result);
            });
        }
        catch
        {
        }
    }

    private sealed record PendingProbe(
        long Sequence,
        BackupNudgeProbeRequest Request,
        Action<BackupNudgeProbeResult> Publish);
}

/*
 * Keeps per-folder bookkeeping of agent UI runs so that each incoming event can be judged against
 * the run it belongs to. Start and Exit open, replace or end a folder's run. StopAll and Overflow
 * set ledger-wide cutoffs that later Start calls compare against. MarkIncomplete and Overflow open
 * gaps in a run's status stream, CanAcceptStatus decides whether a status may pass such a gap, and
 * CommitStatus closes it. State changes always swap in a new immutable Run record rather than
 * editing one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.Services;

internal sealed class AgentUiRunLedger
{
    /// <summary>
    /// Folder ids match case-insensitively, so "A" and "a" share one run.
    /// </summary>
    private readonly Dictionary<string, Run> _runs = new(StringComparer.OrdinalIgnoreCase);
    private DateTimeOffset _overflowAt;
    /// <summary>
    /// MaxValue means no overflow sequence is known, so no admission sequence can count as beyond
    /// it.
    /// </summary>
    private long _overflowSequence = long.MaxValue;
    /// <summary>
    /// Starts observed at or before this time are refused.
    /// </summary>
    private DateTimeOffset _stoppedAt;

    internal void Clear()
    {
        _runs.Clear();
        _overflowAt = _stoppedAt = default;
        _overflowSequence = long.MaxValue;
    }

    internal void Forget(string folderId) => _runs.Remove(folderId);

    internal void StopAll(DateTimeOffset observedUtc)
    {
        _stoppedAt = observedUtc;
        // Iterates a snapshot so entries can be replaced inside the loop.
        foreach (var (folder, run) in _runs.ToArray())
            _runs[folder] = run with { Alive = false };
    }

    internal bool Start(AgentUiEvent item)
    {
        if (item.ObservedUtc <= _stoppedAt) return false;

        // A positive admission sequence above the last overflow's sequence means the event was
        // admitted after the overflow, so no gap from before the overflow applies to it.
        var beyondOverflow = item.AdmissionSequence > 0 && item.AdmissionSequence > _overflowSequence;
        if (_runs.TryGetValue(item.FolderId, out var current))
        {
            // A repeated start of the same run reports its current liveness without changing
            // anything.
            if (current.Id == item.RunId) return current.Alive;
            // Out-of-order starts are refused: a start not later than the recorded one cannot
            // replace it.
            if (current.Started >= item.ObservedUtc) return false;
            // Unless the start is past the overflow, the new run inherits the previous run's gap
            // and refusal, so an open gap outlives a restart.
            _runs[item.FolderId] = beyondOverflow
                ? new Run(item.RunId, item.ObservedUtc, true)
                : new Run(item.RunId, item.ObservedUtc, true, current.IncompleteRun, current.Refused, false, false, 0, long.MaxValue, false);
        }
        else
            _runs[item.FolderId] = new Run(item.RunId, item.ObservedUtc, true);
        // A run whose start was observed at or before the overflow may have lost events to it, so
        // it begins incomplete.
        if (item.ObservedUtc <= _overflowAt && !beyondOverflow)
        {
            MarkIncomplete(item);
            // With overflow at sequence 100 and this start at 50, statuses heal the gap only from
            // sequence 101 on. A start with sequence 0 leaves the threshold at MaxValue.
            if (item.AdmissionSequence > 0 && item.AdmissionSequence < _overflowSequence)
                _runs[item.FolderId] = _runs[item.FolderId] with { OverflowHealAfter = _overflowSequence };
        }
        return true;
    }

    internal bool Exit(AgentUiEvent item)
    {
        // An exit for a run other than the folder's current one is ignored. An unknown folder gets
        // a dead record for this run.
        if (_runs.TryGetValue(item.FolderId, out var current) && current.Id != item.RunId) return false;
        _runs[item.FolderId] = current is null
            ? new Run(item.RunId, item.ObservedUtc, false)
            : current with { Alive = false };
        return true;
    }

    internal bool HasCurrentRunStatus(string folderId) =>
        _runs.TryGetValue(folderId, out var run) && run.AcceptedStatus;

    internal Guid? CurrentRunId(string folderId) =>
        _runs.TryGetValue(folderId, out var run) ? run.Id : null;

    internal bool IsKnownCurrentRun(AgentUiEvent item) =>
        _runs.TryGetValue(item.FolderId, out var run) && run.Id == item.RunId;

    internal bool IsLive(AgentUiEvent item) =>
        _runs.TryGetValue(item.FolderId, out var run) && run.Id == item.RunId && run.Alive;

    /// <summary>True when the folder's run carries an unhealed gap (an overflow or a refused status).</summary>
    internal bool IsIncomplete(string folderId) =>
        _runs.TryGetValue(folderId, out var run) && run.IncompleteRun is not null;

    internal bool IsComplete(AgentUiEvent item) =>
        IsLive(item) && _runs[item.FolderId].IncompleteRun is null;

    internal void MarkIncomplete(AgentUiEvent item, bool healsOnNextStatus = false)
    {
        // Only the folder's current run can be marked.
        if (!_runs.TryGetValue(item.FolderId, out var current) || current.Id != item.RunId) return;
        var refused = item.RefusedEnvelope;
        // A plain gap (no refusal and no heal-on-status) is already in place for this run, and a
        // heal-on-status request must not weaken it.
        var freshRefusal = current.IncompleteRun == item.RunId && current.Refused is null && !current.HealOnStatus;
        if (healsOnNextStatus && refused is null && !freshRefusal)
        {
            _runs[item.FolderId] = current with { IncompleteRun = item.RunId, Refused = null, HealOnStatus = true };
            return;
        }
        if (current.IncompleteRun == item.RunId && current.HealOnStatus)
        {
            _runs[item.FolderId] = current with { Refused = refused, HealOnStatus = refused is null && healsOnNextStatus };
            return;
        }
        // Repeated refusals keep the later of the two envelopes. If they are unordered, or either
        // is missing, the refusal is dropped and the gap stays plain.
        if (current.IncompleteRun == item.RunId)
            refused = current.Refused is { } oldRefusal && refused is { } newRefusal
                ? oldRefusal == newRefusal || oldRefusal.IsAfter(newRefusal)
                    ? oldRefusal : newRefusal.IsAfter(oldRefusal) ? newRefusal : null
                : null;
        _runs[item.FolderId] = current with { IncompleteRun = item.RunId, Refused = refused, HealOnStatus = false };
    }

    internal void Overflow(
        DateTimeOffset observedUtc,
        IEnumerable<string>? configuredFolders = null,
        long overflowSequence = long.MaxValue)
    {
        _overflowAt = observedUtc;
        _overflowSequence = overflowSequence;
        // Configured folders with no run get a dead placeholder with an empty id, so NeedsNewRun
        // reports them after the overflow.
        if (configuredFolders is not null)
            foreach (var folder in configuredFolders)
                _runs.TryAdd(folder, new Run(Guid.Empty, default, false));
        foreach (var (folder, run) in _runs.ToArray())
        {
            var freshRefusal = run.IncompleteRun == run.Id && run.Refused is null && !run.HealOnStatus;
            // Dead runs never heal by sequence. A run already in a plain gap keeps the larger
            // threshold, so an earlier pending heal cannot lower it.
            var healAfter = !run.Alive ? long.MaxValue : freshRefusal ? Math.Max(run.OverflowHealAfter, overflowSequence) : overflowSequence;
            _runs[folder] = run with { IncompleteRun = run.Id, Refused = null, HealOnStatus = false, OverflowHealAfter = healAfter };
        }
    }

    internal bool CanAcceptStatus(AgentUiEvent item, SyncStatusReport report)
    {
        if (!IsLive(item)) return false;
        var run = _runs[item.FolderId];
        if (run.IncompleteRun is not null)
        {
            // The gap was inherited from an earlier run, and this run started after the last
            // overflow, so its statuses are trusted.
            var unlabeled = run.IncompleteRun != item.RunId && run.Started > _overflowAt;
            var stepBack = run.Refused is { } refused
                && AgentUiEnvelope.From(report) is { } status && status.IsAfter(refused);
            var heal = run.HealOnStatus
                && run.IncompleteRun == item.RunId;
            // Needs the admission sequence to pass OverflowHealAfter, which a threshold of
            // MaxValue can never allow.
            var postOverflow = run.IncompleteRun == item.RunId && run.Refused is null && !run.HealOnStatus
                && item.AdmissionSequence > run.OverflowHealAfter;
            if (!(unlabeled || stepBack || heal || postOverflow)) return false;
        }
        return true;
    }

    internal bool WouldHealGap(AgentUiEvent item) =>
        IsLive(item) && _runs[item.FolderId].IncompleteRun == item.RunId;

    internal bool CommitStatus(AgentUiEvent item, SyncStatusReport? report = null)
    {
        if (!IsLive(item)) return false;
        var run = _runs[item.FolderId];
        var heal = run.IncompleteRun == item.RunId;
        // Idle, or Complete with all files done and nothing queued, counts as verified idle and
        // clears the arithmetic suspicion.
        var verifiedIdle = report is not null &&
            (report.Phase == SyncPhase.Idle ||
             (report.Phase == SyncPhase.Complete && report.FilesTotal <= report.FilesDone && report.QueuedUploads == 0));
        // Closes any gap and resets rejection counting. A healed gap marks the run's figures
        // suspect until a verified idle report arrives.
        _runs[item.FolderId] = run with
        {
            IncompleteRun = null,
            Refused = null,
            AcceptedStatus = true,
            HealOnStatus = false,
            RejectedStatuses = 0,
            OverflowHealAfter = long.MaxValue,
            ArithmeticSuspect = (heal || run.ArithmeticSuspect) && !verifiedIdle
        };
        return heal;
    }

    internal bool IsArithmeticSuspect(AgentUiEvent item) =>
        IsLive(item) && _runs[item.FolderId].ArithmeticSuspect;

    internal int NoteStatusRejected(AgentUiEvent item)
    {
        if (!IsLive(item)) return 0;
        var run = _runs[item.FolderId];
        // Saturates at int.MaxValue instead of wrapping.
        var count = run.RejectedStatuses == int.MaxValue ? run.RejectedStatuses : run.RejectedStatuses + 1;
        _runs[item.FolderId] = run with { RejectedStatuses = count };
        return count;
    }

    /// <summary>
    /// True for a plain gap that no status can heal, such as a dead run or placeholder after an
    /// overflow, or a run started before it with no admission sequence.
    /// </summary>
    internal bool NeedsNewRun(string folderId) =>
        _runs.TryGetValue(folderId, out var run)
            && run.IncompleteRun is not null && run.Refused is null
            && !run.HealOnStatus && run.OverflowHealAfter == long.MaxValue;

    /// <summary>
    /// IncompleteRun names the run the gap was recorded against, which can be a previous run when
    /// the gap was carried across a restart.
    /// </summary>
    private sealed record Run(
        Guid Id,
        DateTimeOffset Started,
        bool Alive,
        Guid? IncompleteRun = null,
        AgentUiEnvelope? Refused = null,
        bool AcceptedStatus = false,
        bool HealOnStatus = false,
        int RejectedStatuses = 0,
        long OverflowHealAfter = long.MaxValue,
        bool ArithmeticSuspect = false);
}

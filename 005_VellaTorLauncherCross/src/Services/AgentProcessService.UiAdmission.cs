using System;
using System.Collections.Generic;
using System.Diagnostics;
using VellaTor.Core.Sync;
using static VellaTor.Launcher.Cross.MainWindow;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One observed contribution. Kind only chooses a viewpoint. Provenance, current
/// status, credential generation, timestamp, and truncation are fixed at the single
/// connection origin or the producing child's SYNC_READY envelope. Process and UI
/// observers complete them; no receiver synthesizes provenance. Revocation depends
/// only on the control fact and a valid binding, or on the original structured
/// envelope when a private contribution had to be refused.
/// </summary>
internal sealed record AgentUiEvent(
    AgentUiEventKind Kind,
    string FolderId,
    Guid RunId,
    long AccountGeneration,
    DateTimeOffset ObservedUtc,
    string Line = "",
    bool Manual = false,
    bool Revoked = false,
    FolderStatusSignal Critical = FolderStatusSignal.None,
    AgentUiEnvelope? RefusedEnvelope = null,
    bool UiOrigin = false,
    string SourcePath = "",
    bool BindingTruncated = false,
    DateTimeOffset RunStartedUtc = default,
    long AdmissionSequence = 0)
{
    /// <summary>
    /// Estimated size: 256 bytes of overhead plus two bytes per character of the strings, never
    /// below 1024. Example: 100 characters in total give 256 + 200 = 456, raised to 1024.
    /// </summary>
    internal int PayloadBytes => checked((int)Math.Min(
        int.MaxValue,
        Math.Max(
            1024L,
            256L + 2L * (FolderId.Length + SourcePath.Length + Line.Length + (RefusedEnvelope?.Instance.Length ?? 0)))));

    internal bool IsControl =>
        UiOrigin || Kind is AgentUiEventKind.Rejected or AgentUiEventKind.Exited or AgentUiEventKind.AllStopped;

    internal AgentUiEvent Prepare(int maximumBytes) =>
        PayloadBytes <= maximumBytes
            ? this
            : Refuse("ERR: Agent UI observation exceeded the admission limit; status and transfer accounting are incomplete.");

    /// <summary>
    /// The one bounded control fact that may replace a private contribution whose
    /// ownership could not be completed. It retains only identity needed to mark
    /// the current offer; the child-owned status block is refused before storage.
    /// </summary>
    internal AgentUiEvent Refuse(string message)
    {
        // An already refused record only gets a new message, so refusing twice never stacks
        // envelopes.
        if (Kind == AgentUiEventKind.Rejected)
            return this with { Line = message };
        var direct = SyncStatusReport.TryParse(Line, out var report);
        var audit = Line.Contains("[sync][AUDIT]", StringComparison.Ordinal);
        // A structured report keeps its cause only when it names this same folder; audit lines and
        // other structured lines are never reclassified from free text.
        var critical = direct && string.Equals(report.FolderId, FolderId, StringComparison.OrdinalIgnoreCase)
            ? report.Cause switch
            {
                SyncCause.DiskAdmission or SyncCause.ApplyResource => FolderStatusSignal.DiskFull,
                SyncCause.RootBinding => FolderStatusSignal.RootMissing,
                _ => FolderStatusSignal.None
            }
            : !direct && !audit
                ? ClassifyFolderLine(Line)
                : FolderStatusSignal.None;
        // Only root and disk alerts outlive refusal; any other classification is dropped so the
        // error notice stays small.
        if (critical is not (FolderStatusSignal.RootUnavailable or FolderStatusSignal.RootMissing or FolderStatusSignal.DiskFull))
            critical = FolderStatusSignal.None;
        var refused = this with
        {
            Kind = AgentUiEventKind.Rejected,
            FolderId = FolderId.Length <= 1024 ? FolderId : "",
            SourcePath = SourcePath.Length <= 4096 ? SourcePath : "",
            BindingTruncated = FolderId.Length > 1024 || SourcePath.Length > 4096,
            Line = message,
            Revoked = !direct && !audit && IsDeviceRevokedLine(Line),
            Critical = critical,
            RefusedEnvelope = direct
                ? AgentUiEnvelope.From(report)
                : null
        };
        return refused;
    }
}

/// <summary>
/// Producers enqueue each completed observation once. A drain is posted only
/// when none is already scheduled, so only one drain exists at a time; after
/// every 64 items or 8 ms it yields and self-schedules once more.
/// </summary>
internal sealed class AgentUiAdmission
{
    internal const int MaximumRecordBytes = 64 * 1024;

    private readonly object _gate = new();
    private readonly Queue<AgentUiEvent> _queue = new();
    private readonly Action<Action> _post;
    private readonly Action<AgentUiEvent> _consume;
    private readonly Func<long, bool> _isCurrent;
    private readonly Action _controlOverflow;
    private readonly int _capacity, _maximumBytes, _batchCount, _batchBytes, _controlReserve;
    private readonly TimeSpan _quantum;
    private int _bytes, _dataCount, _controlCount;
    private long _revision, _sequence, _overflowSequence;
    private bool _scheduled, _closed, _overflow;
    private AgentUiEvent? _overflowRevocation;
    private DateTimeOffset _stoppedAllUtc;
    private readonly Dictionary<string, DateTimeOffset> _stoppedFolders =
        new(StringComparer.OrdinalIgnoreCase);

    internal AgentUiAdmission(
        Action<Action> post,
        Action<AgentUiEvent> consume,
        Func<long, bool> isCurrent,
        Action controlOverflow,
        int capacity = 512,
        int maximumBytes = 1024 * 1024,
        int batchCount = 64,
        int batchBytes = 128 * 1024,
        int controlReserve = 128,
        TimeSpan? quantum = null)
    {
        // Both byte limits must hold at least one maximal record, or a prepared record could never
        // be admitted or drained.
        if (capacity <= 0 || maximumBytes < MaximumRecordBytes || batchCount <= 0 ||
            batchBytes < MaximumRecordBytes || controlReserve <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        (_post, _consume, _isCurrent, _controlOverflow) = (post, consume, isCurrent, controlOverflow);
        (_capacity, _maximumBytes, _batchCount, _batchBytes, _controlReserve) =
            (capacity, maximumBytes, batchCount, batchBytes, controlReserve);
        _quantum = quantum ?? TimeSpan.FromMilliseconds(8);
    }

    internal (int Items, int Bytes, int Data, int Control) Snapshot
    {
        get { lock (_gate) return (_queue.Count, _bytes, _dataCount, _controlCount); }
    }

    internal long OverflowSequence { get { lock (_gate) return _overflowSequence; } }

    /// <summary>
    /// Upper bound on outstanding bytes: the data budget, plus every control slot at the largest
    /// record size, plus one held overflow revocation of at least 1024 bytes.
    /// </summary>
    internal long MaximumOutstandingBytes =>
        _maximumBytes + _controlReserve * (long)MaximumRecordBytes + 1024;

    internal void RecordStop(AgentUiEvent item)
    {
        var wake = false;
        lock (_gate)
        {
            if (_closed || !_isCurrent(item.AccountGeneration)) return;
            if (item.FolderId.Length == 0)
            {
                _stoppedAllUtc = item.ObservedUtc > _stoppedAllUtc ? item.ObservedUtc : _stoppedAllUtc;
            }
            else if (item.FolderId.Length > 1024 ||
                     _stoppedFolders.Count >= 1024 && !_stoppedFolders.ContainsKey(item.FolderId))
            {
                _stoppedAllUtc = item.ObservedUtc > _stoppedAllUtc ? item.ObservedUtc : _stoppedAllUtc;
                _stoppedFolders.Clear();
                _overflow = true;
                _overflowSequence = ++_sequence;
                wake = ScheduleLocked();
            }
            else
            {
                _stoppedFolders.TryGetValue(item.FolderId, out var previous);
                _stoppedFolders[item.FolderId] = item.ObservedUtc > previous ? item.ObservedUtc : previous;
            }
        }
        if (wake) _post(Drain);
    }

    internal bool IsStoppedSource(AgentUiEvent item)
    {
        lock (_gate)
        {
            // A record with no run start is judged by its observation time. A stop applies to runs
            // that started at or before it.
            var started = item.RunStartedUtc == default ? item.ObservedUtc : item.RunStartedUtc;
            return started <= _stoppedAllUtc ||
                   started <= (_stoppedFolders.TryGetValue(item.FolderId, out var folder)
                       ? folder
                       : default);
        }
    }

    internal void ReleaseStopAfterNewRun(AgentUiEvent item)
    {
        lock (_gate)
        {
            // The stop mark is cleared only for a run that started after it; older or equal runs
            // stay suppressed.
            if (item.RunStartedUtc > (_stoppedFolders.TryGetValue(item.FolderId, out var folder)
                    ? folder
                    : default))
                _stoppedFolders.Remove(item.FolderId);
        }
    }

    /// <summary>True only when the observation remains current and therefore queued.</summary>
    internal bool Admit(AgentUiEvent raw, bool uiOrigin = false)
    {
        // Oversized records are shrunk into error notices before the lock is taken, so parsing
        // never runs inside it.
        var item = raw.Prepare(MaximumRecordBytes) with { UiOrigin = uiOrigin };
        var wake = false;
        var enqueued = false;
        lock (_gate)
        {
            var before = _revision;
            if (!_closed && _isCurrent(item.AccountGeneration))
            {
                // Data is limited by both count and bytes; control records skip this test and use
                // their own reserve, so a data flood cannot block them.
                var acceptsData = _dataCount < _capacity && _bytes + item.PayloadBytes <= _maximumBytes;
                var refused = !item.IsControl && !acceptsData;
                if (refused)
                    item = item.Refuse("ERR: Agent UI queue is full; status and transfer accounting are incomplete.") with
                    {
                        UiOrigin = true
                    };
                if (item.IsControl)
                {
                    if (_controlCount >= _controlReserve)
                    {
                        _overflow = true;
                        _overflowSequence = ++_sequence;
                        // A control record that finds the reserve full is dropped. A revocation
                        // among them is kept as one bare "Device was revoked" line so the alert
                        // survives the overflow; only the latest such record is kept.
                        if (item.Revoked || (!SyncStatusReport.TryParse(item.Line, out _) &&
                                             !item.Line.Contains("[sync][AUDIT]", StringComparison.Ordinal) &&
                                             IsDeviceRevokedLine(item.Line)))
                            _overflowRevocation = item with
                            {
                                Kind = AgentUiEventKind.Output,
                                FolderId = "",
                                SourcePath = "",
                                Line = "[sync][AUTH] Device was revoked",
                                RefusedEnvelope = null
                            };
                        wake = ScheduleLocked();
                    }
                    else
                    {
                        _controlCount++;
                        _bytes += item.PayloadBytes;
                        _queue.Enqueue(item with { AdmissionSequence = ++_sequence });
                        // A data item refused for lack of room still takes a control slot as its
                        // error notice, but the caller is told it was not queued.
                        enqueued = !refused;
                        wake = ScheduleLocked();
                    }
                }
                else
                {
                    _dataCount++;
                    _bytes += item.PayloadBytes;
                    _queue.Enqueue(item with { AdmissionSequence = ++_sequence });
                    enqueued = true;
                    wake = ScheduleLocked();
                }
            }
            // A Reset during this call bumps _revision; the item is then reported as not queued
            // even if it was enqueued before the reset cleared the queue.
            if (_closed || before != _revision || !_isCurrent(item.AccountGeneration))
                enqueued = false;
        }
        if (wake) _post(Drain);
        return enqueued;
    }

    private bool ScheduleLocked()
    {
        if (_scheduled) return false;
        _scheduled = true;
        return true;
    }

    private void Drain()
    {
        var timer = Stopwatch.StartNew();
        var items = 0;
        var bytes = 0;
        bool overflow;
        AgentUiEvent? overflowRevocation;

        try
        {
            lock (_gate)
            {
                overflow = _overflow && !_closed;
                overflowRevocation = _closed ? null : _overflowRevocation;
                (_overflow, _overflowRevocation) = (false, null);
            }
            if (overflow) _controlOverflow();
            // The revocation counts toward this batch's item and byte budget even though it was
            // never queued.
            if (overflowRevocation is not null && _isCurrent(overflowRevocation.AccountGeneration))
            {
                _consume(overflowRevocation);
                items++;
                bytes += overflowRevocation.PayloadBytes;
            }

            while (items < _batchCount && timer.Elapsed < _quantum)
            {
                AgentUiEvent item;
                lock (_gate)
                {
                    // A batch stops before exceeding the byte budget; since batchBytes is at least
                    // MaximumRecordBytes and every stored record was prepared to that limit, a
                    // lone item always fits an empty batch, so the queue cannot stall on one
                    // record.
                    if (_closed || !_queue.TryPeek(out item!) || bytes + item.PayloadBytes > _batchBytes) return;
                    item = _queue.Dequeue();
                    _bytes -= item.PayloadBytes;
                    if (item.IsControl) _controlCount--;
                    else _dataCount--;
                }
                items++;
                bytes += item.PayloadBytes;
                // Items from a stale account generation are still dequeued and counted, but they
                // are not delivered.
                if (_isCurrent(item.AccountGeneration)) _consume(item);
            }
        }
        finally
        {
            bool more;
            lock (_gate)
            {
                // _scheduled stays true only while another drain is posted, keeping exactly one
                // drain alive. Clearing it here lets the next Admit post a new one.
                more = !_closed && (_queue.Count != 0 || _overflow);
                _scheduled = more;
            }
            if (more) _post(Drain);
        }
    }

    /// <summary>
    /// Closing (the agent's UI server is going away) starts a boot epoch. Later Admit calls from
    /// the old one are ignored.
    /// </summary>
    internal void Reset(bool closeServer = false)
    {
        lock (_gate)
        {
            _revision++;
            // Closing is permanent: once closed, no later Reset reopens the queue. Stop marks are
            // wiped along with queued items.
            _closed |= closeServer;
            _queue.Clear();
            _bytes = _dataCount = _controlCount = 0;
            _overflow = false;
            _overflowRevocation = null;
            _stoppedAllUtc = default;
            _stoppedFolders.Clear();
        }
    }

}

/*
 * Turns agent UI events into rate-limited diagnostic lines. Observe filters events, deduplicates
 * them per folder, stage and kind, builds one record for each change it admits and queues it.
 * Drain hands queued records to a writer supplied by the caller. Both share the dedup table, the
 * pending queue and an omitted counter under one lock, so Observe and Drain may run on different
 * threads. Folder IDs and agent instance IDs appear in records only as short SHA-256 fingerprints.
 */
using System.Text;
using System.Security.Cryptography;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.Services;

internal sealed class AgentUiBoundaryProbe
{
    private readonly int _capacity;
    private readonly TimeSpan _interval;
    /// <summary>
    /// Counts records dropped by the full dedup table or by queue overflow since the last omitted
    /// notice was drained.
    /// </summary>
    private long _omitted;
    private readonly object _gate = new();
    /// <summary>
    /// Holds the last emission time and flag hash per (folder, stage, kind), capped at _capacity
    /// entries.
    /// </summary>
    private readonly Dictionary<(string, string, AgentUiEventKind), (DateTimeOffset At, string Hash)> _last = [];
    private readonly Queue<string> _pending = new();

    internal AgentUiBoundaryProbe(int capacity = 128, TimeSpan? interval = null)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
        _interval = interval ?? TimeSpan.FromSeconds(30);
        if (_interval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(interval));
    }

    internal (int Records, int Pending) Snapshot
    {
        get
        {
            lock (_gate) return (_last.Count, _pending.Count);
        }
    }

    internal void Observe(
        AgentUiEvent item,
        string stage,
        string result,
        bool accountCurrent,
        bool? admitted = null,
        bool? currentFolder = null,
        bool? stoppedSource = null,
        Guid? ledgerRun = null,
        bool? live = null,
        bool? incomplete = null,
        bool? reportFolderMatches = null,
        bool? cached = null,
        DateTimeOffset? nowUtc = null,
        bool? admission = null)
    {
        // The admission verdict is the admitted flag under the name the UI boundary uses.
        admitted ??= admission;
        try
        {
            // Only status report lines and lifecycle kinds are recorded. Anything else returns
            // without touching state.
            bool status = item.Line.Contains("[sync][STATUS] ", StringComparison.Ordinal);
            if (!status && item.Kind is not AgentUiEventKind.Started and not AgentUiEventKind.Exited
                and not AgentUiEventKind.Rejected and not AgentUiEventKind.Stopping)
            {
                return;
            }
            // IDs longer than 128 characters are keyed by a fingerprint of their first 128
            // characters.
            string folder = item.FolderId.Length <= 128
                ? item.FolderId : Fingerprint(item.FolderId[..128]);
            bool oversized = item.PayloadBytes > 65536;
            var key = (folder, stage, item.Kind);
            DateTimeOffset now = nowUtc ?? DateTimeOffset.UtcNow;
            string hash = $"{result}:{item.RunId:N}:{accountCurrent}:{admitted}:{currentFolder}:{stoppedSource}:{ledgerRun}:{live}:{incomplete}:{reportFolderMatches}:{cached}:{oversized}";
            lock (_gate)
            {
                // A key is emitted again only when its hash changed and the interval has elapsed.
                // With 30s, hash A at 0s is emitted, hash B at 10s is suppressed, and hash B at
                // 40s is emitted.
                if (_last.TryGetValue(key, out var previous) && (previous.Hash == hash || now - previous.At < _interval)) return;
                if (_last.Count >= _capacity && !_last.ContainsKey(key))
                {
                    // When the table is full, a new key may evict the least recently emitted entry
                    // only if that entry is older than the interval. Otherwise the event is
                    // counted as omitted.
                    var oldest = _last.MinBy(pair => pair.Value.At);
                    if (now - oldest.Value.At < _interval)
                    {
                        _omitted++;
                        return;
                    }
                    _last.Remove(oldest.Key);
                }
                _last[key] = (now, hash);
                SyncStatusReport? report = null;
                bool parsed = !oversized && SyncStatusReport.TryParse(status ? item.Line : "", out report);
                string folderHash = Fingerprint(folder);
                string record = $"[AGENT-UI] stage={stage} result={result} folder-hash={folderHash} kind={item.Kind} " +
                    $"run={item.RunId:N} started={item.RunStartedUtc:O} observed={item.ObservedUtc:O} " +
                    $"account-current={accountCurrent} admitted={Flag(admitted)} folder-current={Flag(currentFolder)} " +
                    $"stopped={Flag(stoppedSource)} ledger-run={ledgerRun?.ToString("N") ?? "none"} " +
                    $"live={Flag(live)} incomplete={Flag(incomplete)} parsed={parsed} oversized={oversized} " +
                    $"report-folder-match={Flag(reportFolderMatches)} cached={Flag(cached)} " +
                    $"instance-hash={(parsed ? Fingerprint(report!.AgentInstanceId ?? "") : "none")} " +
                    $"sequence={(parsed ? report!.ReportSequence : 0)} assignment={(parsed ? report!.AssignmentGeneration : 0)}";
                // The queue holds at most _capacity records. Overflow drops the oldest record and
                // counts it as omitted.
                if (_pending.Count >= _capacity) { _pending.Dequeue(); _omitted++; }
                _pending.Enqueue(record);
            }
        }
        catch { }
    }

    internal void Drain(Action<string> write, int maximum = 16)
    {
        for (int i = 0; i < maximum; i++)
        {
            string record;
            lock (_gate)
            {
                // The omitted notice goes out before the next pending record and counts toward
                // maximum. With nothing pending, the count is kept for a later drain.
                if (_omitted > 0 && _pending.Count > 0)
                {
                    record = $"[AGENT-UI] diagnostic-records-omitted={_omitted}";
                    _omitted = 0;
                }
                else if (!_pending.TryDequeue(out record!)) break;
            }
            // The writer runs outside the lock, so slow output does not hold up Observe. A writer
            // failure loses only that record.
            try { write(record); } catch { }
        }
    }

    internal void Clear()
    {
        lock (_gate) { _last.Clear(); _pending.Clear(); _omitted = 0; }
    }

    /// <summary>
    /// Null renders as "unknown" rather than as an empty field.
    /// </summary>
    private static string Flag(bool? value) => value?.ToString() ?? "unknown";

    private static string Fingerprint(string value)
    {
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        // Keeps the first 12 hex digits, which are 6 bytes of the digest.
        return Convert.ToHexString(digest)[..12];
    }
}

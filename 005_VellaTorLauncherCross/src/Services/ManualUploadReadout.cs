/*
 * Tracks byte progress for manual uploads, each keyed by a long id, and merges it into a folder
 * transfer snapshot for display. Begin starts an entry. Report advances the entry's sent bytes and
 * records each increase as a timestamped sample. End and Reset drop entries. Compose adds folder
 * and upload bytes together, estimates speed from samples in the last ten seconds, and builds the
 * two status lines. The injected clock stamps start times and samples and drives sample expiry, so
 * tests can control it.
 */
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Composition state for concurrent manual uploads.
/// </summary>
internal sealed class ManualUploadReadout
{
    private readonly Func<DateTimeOffset> _now;
    private readonly Dictionary<long, Entry> _entries = new();
    private long _next;

    public ManualUploadReadout(Func<DateTimeOffset>? now = null) => _now = now ?? (() => DateTimeOffset.UtcNow);

    public int Count => _entries.Count;

    public long Begin(string fileName)
    {
        // Pre-increment makes the first generated id 1.
        var id = ++_next;
        _entries.Add(id, new Entry(fileName, _now()));
        return id;
    }

    /// <summary>
    /// Starts tracking an upload under an id its sender assigned; later generated ids stay above it.
    /// False when that id is tracked already.
    /// </summary>
    public bool Begin(long id, string fileName)
    {
        if (!_entries.TryAdd(id, new Entry(fileName, _now()))) return false;
        // Raising _next keeps generated ids above any sender id: after Begin(50, …) the next
        // generated id is 51.
        _next = Math.Max(_next, id);
        return true;
    }

    public bool Contains(long id) => _entries.ContainsKey(id);

    public bool Report(long id, UploadByteProgress progress)
    {
        if (!_entries.TryGetValue(id, out var entry)) return false;
        var total = Math.Max(0, progress.TotalBytes);
        // Once a total is known, a report with a different total is rejected and leaves the entry
        // unchanged.
        if (entry.HasTotal && entry.Progress.TotalBytes != total) return false;
        // Sent bytes are clamped to 0..total and never move backwards. With 400 of 1000 recorded,
        // a report of 300 keeps 400, and a report of 1500 becomes 1000.
        var sent = Math.Max(entry.Progress.BytesSent, Math.Clamp(progress.BytesSent, 0, total));
        var delta = sent - entry.Progress.BytesSent;
        entry.Progress = new UploadByteProgress(sent, total);
        entry.HasTotal = true;
        // Only forward progress becomes a sample, so repeated reports of the same count add no
        // speed.
        if (delta > 0) entry.Samples.Enqueue((_now(), delta));
        return true;
    }

    public void End(long id) => _entries.Remove(id);
    public void Reset() => _entries.Clear();

    public TransferSnapshot Compose(TransferSnapshot folders)
    {
        if (_entries.Count == 0) return folders;
        var now = _now();
        // An inactive folder transfer contributes nothing, even if its counters hold old values.
        var done = folders.IsActive ? Math.Max(0, folders.BytesDone) : 0L;
        var total = folders.IsActive ? Math.Max(0, folders.BytesTotal) : 0L;
        var bytesPerSecond = folders.IsActive ? Math.Max(0, folders.BytesPerSecond) : 0.0;
        foreach (var entry in _entries.Values)
        {
            // Add stops at long.MaxValue instead of wrapping around.
            done = Add(done, entry.Progress.InFlightBytes);
            total = Add(total, Math.Max(0, entry.Progress.TotalBytes));
            while (entry.Samples.TryPeek(out var sample) && now - sample.At >= TimeSpan.FromSeconds(10))
                entry.Samples.Dequeue();
            // The divisor is the entry's age clamped to 0.25..10 seconds. For example, 2 MB sent
            // in the first tenth of a second reads as 8 MB/s, and after ten seconds the window's
            // sum is divided by 10.
            var elapsed = Math.Clamp((now - entry.Started).TotalSeconds, 0.25, 10);
            bytesPerSecond += entry.Samples.Sum(sample => (double)sample.Bytes) / elapsed;
        }
        // The decimal cast keeps done * 100 from overflowing. The result is capped at 99, so
        // tracked uploads never show as complete; 500 of 1000 bytes gives 50.
        var percent = total <= 0 ? 0 : Math.Clamp((double)((decimal)done * 100 / total), 0, 99);
        // The file is named only when it is the sole upload and no folder transfer is active.
        var line1 = _entries.Count == 1 && !folders.IsActive
            ? Loc.TF("Main_SendingFile", _entries.Values.First().FileName)
            : Loc.T("Main_Sending");
        // Byte totals appear only once every entry has reported a total; until then the second
        // line shows the generic sending text.
        var line2 = _entries.Values.All(entry => entry.HasTotal)
            ? Loc.TF("Send_UploadTotals", LauncherHelpers.FormatBytes(done), LauncherHelpers.FormatBytes(total), percent.ToString("0.#"))
            : Loc.T("Main_Sending");
        return new TransferSnapshot(LauncherHelpers.FormatSpeed(bytesPerSecond), line1, line2, percent)
        {
            BytesDone = done,
            BytesTotal = total,
            BytesPerSecond = bytesPerSecond
        };
    }

    private static long Add(long left, long right) => right > long.MaxValue - left ? long.MaxValue : left + right;

    private sealed class Entry
    {
        public Entry(string fileName, DateTimeOffset started)
        {
            FileName = fileName;
            Started = started;
        }

        public string FileName { get; }
        public DateTimeOffset Started { get; }
        public UploadByteProgress Progress;
        public bool HasTotal;
        public Queue<(DateTimeOffset At, long Bytes)> Samples { get; } = new();
    }
}

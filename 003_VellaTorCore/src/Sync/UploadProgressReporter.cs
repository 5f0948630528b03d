using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;

namespace VellaTor.Core.Sync;

/// <summary>
/// Reports the wire bytes of one upload (or download, when its key starts with
/// <see cref="DownloadKeyPrefix"/>) as <c>[sync][METRICS] upload-progress size=.. total=.. gen=..
/// type=.. path=..</c> lines, which the launcher turns into transfer progress and speed.
/// A transfer keeps its generation across retries until <see cref="Forget"/> is called for its key,
/// so bytes re-reported by a resumed attempt are not counted twice.
/// </summary>
public sealed class UploadProgressReporter
{
    public const string DownloadKeyPrefix = "download\n";

    private static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(1);
    private static readonly ConcurrentDictionary<string, string> Generations = new(StringComparer.Ordinal);

    private readonly string _path;
    private readonly string _generation;
    private readonly bool _download;
    private readonly Action<string> _writeLine;
    private readonly object _gate = new();
    private long _bytes;
    private long _reportedBytes;
    private long _lastReportTimestamp;
    private int _lastReportedPercent = -1;

    public UploadProgressReporter(string key, string relativePath, long logicalSize, long wireSize, Action<string> writeLine)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(writeLine);
        Key = key;
        _path = LogValue.Escape(relativePath ?? string.Empty);
        LogicalSize = Math.Max(0, logicalSize);
        WireSize = Math.Max(0, wireSize);
        _download = key.StartsWith(DownloadKeyPrefix, StringComparison.Ordinal);
        _writeLine = writeLine;
        _generation = Generations.GetOrAdd(key, _ => Guid.NewGuid().ToString("N")[..12]);
    }

    /// <summary>The transfer's key, see <see cref="KeyFor"/>.</summary>
    public string Key { get; }

    /// <summary>Size of the file's content before encryption or delta encoding.</summary>
    public long LogicalSize { get; }

    /// <summary>Bytes that go over the wire for the whole transfer.</summary>
    public long WireSize { get; }

    /// <summary>Wire bytes counted so far.</summary>
    public long Bytes => Interlocked.Read(ref _bytes);

    /// <summary>The key that identifies one file version's transfer across attempts.</summary>
    public static string KeyFor(string relativePath, string? contentHash) =>
        (relativePath ?? string.Empty) + "\n" + (contentHash ?? string.Empty);

    /// <summary>Ends the transfer's generation; the next transfer under this key starts a new one.</summary>
    public static void Forget(string key)
    {
        if (key is not null) Generations.TryRemove(key, out _);
    }

    /// <summary>
    /// Counts <paramref name="count"/> more wire bytes. A line is written at most once a second,
    /// and always for each new whole percent and for the last byte.
    /// </summary>
    public void AddWireBytes(long count)
    {
        if (count <= 0) return;
        var total = Interlocked.Add(ref _bytes, count);
        if (WireSize > 0 && total > WireSize) total = WireSize;
        string? line = null;
        lock (_gate)
        {
            if (total <= _reportedBytes) return;
            var percent = WireSize > 0 ? (int)(total * 100 / WireSize) : -1;
            var now = Stopwatch.GetTimestamp();
            var due = total == WireSize
                || percent != _lastReportedPercent
                || Stopwatch.GetElapsedTime(_lastReportTimestamp, now) >= MinInterval;
            if (!due) return;
            var delta = total - _reportedBytes;
            _reportedBytes = total;
            _lastReportedPercent = percent;
            _lastReportTimestamp = now;
            line = string.Create(CultureInfo.InvariantCulture,
                $"[sync][METRICS] {(_download ? "download" : "upload")}-progress size={delta} total={total} gen={_generation} type={(_download ? "DOWNLOAD" : "UPLOAD")} path={_path}");
        }
        _writeLine(line);
    }
}

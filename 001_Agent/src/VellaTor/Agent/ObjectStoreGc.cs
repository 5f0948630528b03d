/*
 * Reclaims disk space from an on-disk object cache by deleting files whose names begin with a
 * 64-character hex hash that is not in a caller-supplied live set and that were last written at
 * least a grace period ago. Enumerate walks the whole tree and parses each file name into a hash.
 * Plan sorts the parsed files into live, within-grace and to-delete groups. Sweep deletes that
 * last group and then prunes shard directories it emptied. RunOnce wraps one sweep with logging
 * and telemetry, and RunLoopAsync repeats it on an interval until cancelled, fetching a fresh live
 * set on every run.
 */
using System.Text.Json;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

internal static class ObjectStoreGc
{
    /// <summary>
    /// Number of leading hex characters a file name must have to count as an object.
    /// </summary>
    private const int HashLength = 64;

    internal const string GraceHoursVariable = "VELLATOR_OBJECT_GC_GRACE_HOURS";
    internal const string IntervalHoursVariable = "VELLATOR_OBJECT_GC_INTERVAL_HOURS";

    internal static readonly TimeSpan DefaultGrace = TimeSpan.FromHours(24);
    internal static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// The live check runs before the age check, so a live object is counted as live however old it
    /// is. Example with a 24-hour grace: a non-live file written 10 hours ago is kept within grace,
    /// and one written 30 hours ago goes into the sweep list.
    /// </summary>
    internal static SweepPlan Plan(
        IEnumerable<ObjectFile> objects,
        IReadOnlySet<string> liveHashes,
        DateTimeOffset nowUtc,
        TimeSpan grace)
    {
        var sweep = new List<ObjectFile>();
        var keptLive = 0;
        var keptWithinGrace = 0;

        foreach (var candidate in objects)
        {
            if (liveHashes.Contains(candidate.Hash))
            {
                keptLive++;
                continue;
            }

            // The comparison is strict, so a file exactly one grace period old is swept. A
            // last-write time in the future gives a negative age and is always kept.
            if (nowUtc - candidate.LastWriteUtc < grace)
            {
                keptWithinGrace++;
                continue;
            }

            sweep.Add(candidate);
        }

        return new SweepPlan(sweep, keptLive, keptWithinGrace);
    }

    /// <summary>
    /// Accepts a name of exactly 64 hex digits, or 64 hex digits followed by '.' and any suffix.
    /// Anything shorter, or a 65th character other than '.', fails with an empty hash.
    /// </summary>
    internal static bool TryParseObjectHash(string fileName, out string hash)
    {
        hash = string.Empty;
        if (fileName.Length < HashLength)
        {
            return false;
        }

        if (fileName.Length > HashLength && fileName[HashLength] != '.')
        {
            return false;
        }

        for (var index = 0; index < HashLength; index++)
        {
            if (!Uri.IsHexDigit(fileName[index]))
            {
                return false;
            }
        }

        // Hashes are normalised to upper case, so the live set must hold upper-case hashes unless
        // its comparer ignores case.
        hash = fileName[..HashLength].ToUpperInvariant();
        return true;
    }

    /// <summary>
    /// A missing root yields an empty list. The unparsed count covers names that are not object
    /// names and files whose metadata could not be read.
    /// </summary>
    internal static List<ObjectFile> Enumerate(
        string objectsRoot,
        out int unparsed)
    {
        unparsed = 0;
        var result = new List<ObjectFile>();
        if (!Directory.Exists(objectsRoot))
        {
            return result;
        }

        IEnumerable<string> files;
        try
        {
            files = Directory.EnumerateFiles(
                objectsRoot,
                "*",
                SearchOption.AllDirectories);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            return result;
        }

        foreach (var file in files)
        {
            if (!TryParseObjectHash(Path.GetFileName(file), out var hash))
            {
                unparsed++;
                continue;
            }

            try
            {
                var info = new FileInfo(file);
                // A file that vanished between listing and inspection is skipped without being
                // counted.
                if (!info.Exists)
                {
                    continue;
                }

                result.Add(new ObjectFile(file, hash, info.Length, info.LastWriteTimeUtc));
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException)
            {
                unparsed++;
            }
        }

        return result;
    }

    internal static SweepResult Sweep(
        string objectsRoot,
        IReadOnlySet<string> liveHashes,
        DateTimeOffset nowUtc,
        TimeSpan grace)
    {
        // The unparsed count is still reported when nothing parsed, so a cache holding only
        // unrecognised files stays visible in the log.
        var objects = Enumerate(objectsRoot, out var unparsed);
        if (objects.Count == 0)
        {
            return SweepResult.Empty with { Unparsed = unparsed };
        }

        var plan = Plan(objects, liveHashes, nowUtc, grace);
        var swept = 0;
        var sweptBytes = 0L;
        var unremovable = 0;
        // Several deleted objects often share a directory; the set makes each directory a pruning
        // candidate only once.
        var shardDirectories = new HashSet<string>(StringComparer.Ordinal);

        foreach (var candidate in plan.Sweep)
        {
            try
            {
                // A deletion that throws an IO or access error is counted as unremovable and
                // leaves the file in place; the loop continues with the next candidate.
                File.Delete(candidate.Path);
                swept++;
                sweptBytes += candidate.SizeBytes;

                // Only directories of files actually deleted are pruned, so directories that were
                // already empty are left alone.
                var directory = Path.GetDirectoryName(candidate.Path);
                if (!string.IsNullOrEmpty(directory))
                {
                    shardDirectories.Add(directory);
                }
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException)
            {
                unremovable++;
            }
        }

        RemoveEmptyShardDirectories(objectsRoot, shardDirectories);

        return new SweepResult(
            swept,
            sweptBytes,
            plan.KeptLive,
            plan.KeptWithinGrace,
            unparsed,
            unremovable);
    }

    /// <summary>
    /// Walks up at most two levels from each directory, removing a level only while it is empty.
    /// For example, after root/ab/cd/&lt;hash&gt; is deleted, it tries root/ab/cd and then root/ab.
    /// It stops at the root itself, at any non-empty level, or on the first IO or access error.
    /// </summary>
    private static void RemoveEmptyShardDirectories(string objectsRoot, IEnumerable<string> directories)
    {
        var root = Path.GetFullPath(objectsRoot);
        foreach (var directory in directories)
        {
            var current = directory;
            for (var depth = 0; depth < 2; depth++)
            {
                if (string.IsNullOrEmpty(current)
                    || string.Equals(Path.GetFullPath(current), root, StringComparison.Ordinal))
                {
                    break;
                }

                try
                {
                    if (Directory.EnumerateFileSystemEntries(current).Any())
                    {
                        break;
                    }

                    Directory.Delete(current);
                }
                catch (Exception exception)
                    when (exception is IOException or UnauthorizedAccessException)
                {
                    break;
                }

                current = Path.GetDirectoryName(current) ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// Cancellation during either delay ends the loop quietly. Because RunOnce is synchronous, a
    /// sweep in progress finishes before the token is checked again.
    /// </summary>
    internal static async Task RunLoopAsync(
        string objectsRoot,
        Func<IReadOnlySet<string>> liveHashes,
        TimeSpan initialDelay,
        TimeSpan interval,
        TimeSpan grace,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(initialDelay, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            RunOnce(objectsRoot, liveHashes, grace, log, cancellationToken);

            try
            {
                await Task.Delay(interval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Never throws. Any failure, including one from the live-hash callback, returns an all-zero
    /// result.
    /// </summary>
    internal static SweepResult RunOnce(
        string objectsRoot,
        Func<IReadOnlySet<string>> liveHashes,
        TimeSpan grace,
        Action<string> log,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var live = liveHashes();
            var result = Sweep(objectsRoot, live, DateTimeOffset.UtcNow, grace);
            log(
                $"[sync][GC] objects swept={result.Swept} reclaimed={FormatBytes(result.SweptBytes)} " +
                $"kept_live={result.KeptLive} kept_grace={result.KeptWithinGrace} " +
                $"unparsed={result.Unparsed} unremovable={result.Unremovable} live_hashes={live.Count}");

            // A notice is raised only when a stale object could not be deleted, because those
            // files stay on disk across runs.
            if (result.Unremovable > 0)
            {
                Telemetry.CaptureNotice(
                    $"object cache sweep could not remove {result.Unremovable} stale object(s); " +
                    "the local .vellator/objects cache will keep growing on this device",
                    "agent.object-gc",
                    "object-gc-unremovable");
            }

            return result;
        }
        catch (Exception exception)
        {
            // A fault while cancelling or disposing during shutdown is expected
            // and is not reported.
            if (!cancellationToken.IsCancellationRequested
                && exception is not (ObjectDisposedException or OperationCanceledException))
            {
                Telemetry.CaptureError(
                    "Object cache sweep did not complete; the local .vellator/objects cache will keep growing without bound on this device.",
                    exception);
            }

            return SweepResult.Empty;
        }
    }

    /// <summary>
    /// Uses 1024-based units with up to two decimals, formatted with the current culture. For
    /// example, 1536 gives "1.5 KB", 1048576 gives "1 MB", and any value below 1024, including a
    /// negative one, is shown in bytes.
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        const long Kilobyte = 1024;
        const long Megabyte = Kilobyte * 1024;
        const long Gigabyte = Megabyte * 1024;

        return bytes switch
        {
            >= Gigabyte => $"{bytes / (double)Gigabyte:0.##} GB",
            >= Megabyte => $"{bytes / (double)Megabyte:0.##} MB",
            >= Kilobyte => $"{bytes / (double)Kilobyte:0.##} KB",
            _ => $"{bytes} B"
        };
    }

    /// <summary>
    /// LastWriteUtc is the age source for the grace check in Plan.
    /// </summary>
    internal readonly record struct ObjectFile(string Path, string Hash, long SizeBytes, DateTimeOffset LastWriteUtc);

    internal sealed record SweepPlan(IReadOnlyList<ObjectFile> Sweep, int KeptLive, int KeptWithinGrace)
    {
        /// <summary>
        /// Recomputed on every read by summing the sizes of the planned deletions.
        /// </summary>
        public long SweepBytes => Sweep.Sum(o => o.SizeBytes);
    }

    internal sealed record SweepResult(
        int Swept,
        long SweptBytes,
        int KeptLive,
        int KeptWithinGrace,
        int Unparsed,
        int Unremovable)
    {
        /// <summary>
        /// Serves as the result of a failed run and as the base that Sweep copies with only the
        /// unparsed count set.
        /// </summary>
        public static SweepResult Empty { get; } = new(0, 0, 0, 0, 0, 0);
    }
}

using System.Collections.Concurrent;
using System.Text.Json;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Core.Sync;

/// <summary>
/// One remote-renames-kept-both.json entry: a source/destination pair whose remote rename ended
/// with both copies kept, and the time that was observed.
/// </summary>
public sealed record RemoteRenameKeptBothEntry(
    string SourceRelativePath,
    string DestinationRelativePath,
    DateTimeOffset ObservedAtUtc);

/// <summary>
/// The on-disk document listing every recorded pair. Truncated marks a document whose Entries list
/// has been cut to the newest MaxEntries while TotalCount still counts every recorded pair.
/// </summary>
public sealed record RemoteRenameKeptBothDocument(
    DateTimeOffset WrittenAtUtc,
    int TotalCount,
    bool Truncated,
    IReadOnlyList<RemoteRenameKeptBothEntry> Entries);

/// <summary>
/// Reads and publishes remote-renames-kept-both.json in the service root. The listing names only
/// relative paths.
/// </summary>
public static class RemoteRenameKeptBothListing
{
    public const string FileName = "remote-renames-kept-both.json";

    public const int MaxEntries = 1000;

    /// <summary>
    /// Paths compare case-insensitively on Windows, so two spellings of one file share a gate. The
    /// lock covers this process only.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> WriteGates = new(
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public static string ResolvePath(string serviceRoot) => Path.Combine(serviceRoot, FileName);

    /// <summary>
    /// Reads the on-disk listing, or null when it is absent or does not decode; callers treat
    /// either as "no cleaned-up pair on record."
    /// </summary>
    public static RemoteRenameKeptBothDocument? TryRead(string serviceRoot)
    {
        try
        {
            var path = ResolvePath(serviceRoot);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<RemoteRenameKeptBothDocument>(File.ReadAllText(path))
                : null;
        }
        catch
        {
            return null; // reason documented above
        }
    }

    /// <summary>
    /// Adds entry to the listing, replacing an earlier entry for the same pair so a re-recorded
    /// pair moves the entry instead of duplicating it, and trims the entries to the newest
    /// MaxEntries; the document's TotalCount still counts every ever-recorded pair.
    /// </summary>
    public static RemoteRenameKeptBothDocument? Record(string serviceRoot, RemoteRenameKeptBothEntry entry)
    {
        // Writers of one listing file serialize read-modify-write under a per-file gate so
        // neither Record overwrites the other.
        var gateKey = Path.GetFullPath(ResolvePath(serviceRoot));
        lock (WriteGates.GetOrAdd(gateKey, _ => new object()))
        {
            var existing = TryRead(serviceRoot);
            var previousEntries = existing?.Entries ?? [];
            // This match must stay identical to the filter in Merge (ordinal, both paths), or
            // TotalCount drifts from the pairs actually replaced.
            var replacesExisting = previousEntries.Any(candidate =>
                string.Equals(candidate.SourceRelativePath, entry.SourceRelativePath, StringComparison.Ordinal)
                && string.Equals(candidate.DestinationRelativePath, entry.DestinationRelativePath, StringComparison.Ordinal));
            var merged = Merge(previousEntries, entry);
            // A first record has no document, so the count starts from zero and becomes 1. With
            // TotalCount 1500 and 1000 stored entries, a new pair gives 1501 and a re-recorded
            // pair stays at 1500. checked throws past int.MaxValue, and that exception leaves
            // Record uncaught.
            var totalCount = checked((existing?.TotalCount ?? previousEntries.Count) + (replacesExisting ? 0 : 1));
            var document = Build(merged, totalCount, entry.ObservedAtUtc);
            return Write(serviceRoot, document) ? document : null;
        }
    }

    /// <summary>
    /// Merges entry into the existing entries, replacing any earlier entry with the same
    /// source/destination pair so the entry moves to the end instead of being duplicated.
    /// </summary>
    public static IReadOnlyList<RemoteRenameKeptBothEntry> Merge(
        IReadOnlyList<RemoteRenameKeptBothEntry> existing,
        RemoteRenameKeptBothEntry entry)
    {
        var merged = existing
            .Where(candidate =>
                !string.Equals(candidate.SourceRelativePath, entry.SourceRelativePath, StringComparison.Ordinal)
                || !string.Equals(candidate.DestinationRelativePath, entry.DestinationRelativePath, StringComparison.Ordinal))
            .ToList();
        // Appending puts a moved or new pair last, where Build's trim keeps it.
        merged.Add(entry);
        return merged;
    }

    /// <summary>
    /// Trims entries to the newest MaxEntries so the listing stays bounded; Truncated marks a
    /// document whose total recorded-pair count exceeded the list it carries.
    /// </summary>
    public static RemoteRenameKeptBothDocument Build(
        IReadOnlyList<RemoteRenameKeptBothEntry> entries,
        int totalCount,
        DateTimeOffset writtenAtUtc)
    {
        // The newest entries sit at the end, so the tail is kept. For example, 1001 entries skip
        // the first 1 and keep 1000.
        var trimmed = entries.Count <= MaxEntries ? entries : entries.Skip(entries.Count - MaxEntries).ToList();
        // With 1501 recorded and 1000 kept, Truncated is true. A count equal to the list length
        // leaves it false.
        return new RemoteRenameKeptBothDocument(writtenAtUtc, totalCount, totalCount > trimmed.Count, trimmed);
    }

    /// <summary>
    /// Best-effort atomic publication via a sibling temp file: readers see either the previous
    /// complete document or the new one, never a torn write; a failed publication is reported as a
    /// notice, not an error.
    /// </summary>
    public static bool Write(string serviceRoot, RemoteRenameKeptBothDocument document)
    {
        var path = ResolvePath(serviceRoot);
        // The temp file sits beside the target so the move stays within one directory. A fresh
        // name keeps concurrent writers from sharing a temp file.
        var temporaryPath = $"{path}.tmp-{Guid.NewGuid():N}";
        try
        {
            // The service root may not exist before the first write.
            Directory.CreateDirectory(serviceRoot);
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporaryPath, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            try { File.Delete(temporaryPath); } catch { } // reason: best-effort temp cleanup
            Telemetry.CaptureNotice(
                $"Remote-rename listing could not be published: {ex.Message}",
                area: "remote-rename-listing",
                ["remote-rename-listing-write-failed"]);
            // Record returns null when this is false.
            return false;
        }
    }
}

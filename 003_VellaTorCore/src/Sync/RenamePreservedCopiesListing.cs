using System.Collections.Concurrent;
using System.Text.Json;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Core.Sync;

/// <summary>
/// The service's own listing of the copies it preserved because a local path renamed away now answers
/// to another place (`rename-preserved-copies.json` in the service state root), together with the
/// companion dismissals file (`rename-preserved-dismissed.json`).
///
/// The listing is one service-owned file and not per-share state, so no sharing's lifecycle can
/// strand or delete an entry.
/// </summary>
public static class RenamePreservedCopiesListing {
    public const string FileName = "rename-preserved-copies.json";
    public const string DismissedFileName = "rename-preserved-dismissed.json";
    public const int MaxEntries = 500;

    /// <summary>
    /// This is the outcome string for an entry whose copy is still being put back. Visible and
    /// Record compare it with ordinal equality.
    /// </summary>
    private const string BeingPutBack = "being-put-back";

    /// <summary>
    /// Gates are keyed by full path, compared without case on Windows, so two spellings of the same
    /// file share one lock there. The lock only orders writers inside this process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> WriteGates =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>
    /// This set is shared by the listing and dismissals paths and is never cleared. Each corrupt
    /// path is reported at most once per process, even after the file is set aside and rewritten.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> ReportedCorrupt = new(StringComparer.Ordinal);

    /// <summary>
    /// Test seam: how a failed write is reported. The callers below name the fingerprint per
    /// operation (append vs dismiss).
    /// </summary>
    internal static Action<string, string, string> ReportWriteFailure { get; set; } =
        (_, message, fingerprint) =>
            Telemetry.CaptureNotice(message, "rename-preserved-listing", [fingerprint]);

    /// <summary>
    /// Test seam: how a completed temp file replaces the listing. The default is a single
    /// <c>File.Move(overwrite)</c>.
    /// </summary>
    internal static Action<string, string> ReplaceFile { get; set; } = (from, to) => File.Move(from, to, true);

    public static string ResolvePath(string serviceRoot) => Path.Combine(serviceRoot, FileName);

    public static string ResolveDismissedPath(string serviceRoot) =>
        Path.Combine(serviceRoot, DismissedFileName);

    /// <summary>
    /// Reads the listing for the given service state root, or <c>null</c> for a missing, unreadable or
    /// unparseable file. Incomplete entries are dropped.
    /// </summary>
    public static RenamePreservedCopiesDocument? TryRead(string serviceRoot)
    {
        var path = ResolvePath(serviceRoot);
        // The null-forgiving operator holds because ReadJson returns Read only with a non-null
        // document.
        return ReadJson<RenamePreservedCopiesDocument>(path, out var document) == ReadStatus.Read
            ? document! with { Entries = EntriesOf(document) }
            : null;
    }

    /// <summary>
    /// Every key the user dismissed. A parse failure is reported once per path; the set is then
    /// empty, so entries the user had dismissed reappear until the file is rewritten.
    /// </summary>
    public static IReadOnlySet<string> ReadDismissed(string serviceRoot)
    {
        // The full path is the ReportedCorrupt key, so relative and absolute roots map to one
        // report.
        var path = Path.GetFullPath(ResolveDismissedPath(serviceRoot));
        var status = ReadJson<RenamePreservedDismissalsDocument>(path, out var document);
        if (status == ReadStatus.Corrupt && ReportedCorrupt.TryAdd(path, 0))
            Telemetry.CaptureNotice(
                "Rename-preserved dismissals could not be parsed; no entry is hidden",
                "rename-preserved-listing",
                ["rename-preserved-dismissals-corrupt-read"]);
        return status == ReadStatus.Read ? KeysOf(document).ToHashSet(StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal);
    }

    private static IReadOnlyList<RenamePreservedCopyEntry> EntriesOf(RenamePreservedCopiesDocument? document) =>
        document?.Entries?.Where(entry =>
                entry is not null
                && !string.IsNullOrWhiteSpace(entry.Observation)
                && !string.IsNullOrWhiteSpace(entry.Outcome)
                && !string.IsNullOrWhiteSpace(entry.OldName))
            .ToList() ?? new List<RenamePreservedCopyEntry>();

    private static IReadOnlyList<string> KeysOf(RenamePreservedDismissalsDocument? document) =>
        (document?.Keys ?? Array.Empty<string>()).Where(key => key is not null).ToList();

    /// <summary>
    /// Entries the user has not dismissed, newest first. A file that cannot be read or parsed shows
    /// no entries.
    /// </summary>
    public static IReadOnlyList<RenamePreservedCopyEntry> Visible(
        string serviceRoot,
        Func<RenamePreservedCopyEntry, bool>? notDismissable = null)
    {
        var path = Path.GetFullPath(ResolvePath(serviceRoot));
        var status = ReadJson<RenamePreservedCopiesDocument>(path, out var document);
        // Reported once per path: Visible runs on every panel poll.
        if (status == ReadStatus.Corrupt && ReportedCorrupt.TryAdd(path, 0))
            Telemetry.CaptureNotice(
                "Rename-preserved listing could not be parsed; the panel shows no entries",
                "rename-preserved-listing",
                ["rename-preserved-listing-corrupt-read"]);
        var entries = status != ReadStatus.Read ? Array.Empty<RenamePreservedCopyEntry>() : EntriesOf(document);
        // With no entries, the dismissals file is never read, so its corruption goes unreported
        // until something is listed.
        if (entries.Count == 0) return Array.Empty<RenamePreservedCopyEntry>();
        var dismissed = ReadDismissed(serviceRoot);
        // Observations that have at least one outcome other than being-put-back. A put-back entry
        // for any of these is superseded.
        var ended = entries.Where(entry => entry.Outcome != BeingPutBack).Select(entry => entry.Observation).ToHashSet(StringComparer.Ordinal);
        return entries
            .Where(entry => !dismissed.Contains(entry.DismissKey()) || (notDismissable?.Invoke(entry) ?? false))
            // A put-back entry is hidden once its observation has another outcome listed.
            .Where(entry => entry.Outcome != BeingPutBack || !ended.Contains(entry.Observation))
            .OrderByDescending(entry => entry.ObservedAtUtc)
            .ToList();
    }

    /// <summary>
    /// Appends an entry unless one with the same <see cref="RenamePreservedCopyEntry.DismissKey"/>
    /// is already listed. Returns false (and reports) on an existing file that cannot be read, or
    /// an unparseable one that cannot be set aside.
    ///
    /// The read-modify-write runs under a per-path gate, so concurrent appends in this process
    /// cannot lose an entry to a racing read. <paramref name="mayWait"/> false makes the write a
    /// single attempt.
    /// </summary>
    public static bool Record(string serviceRoot, RenamePreservedCopyEntry entry, bool mayWait = true)
    {
        var path = Path.GetFullPath(ResolvePath(serviceRoot));
        lock (WriteGates.GetOrAdd(path, _ => new object()))
        {
        // An unparseable listing is set aside (<path>.bad) before a fresh document is written.
        switch (ReadJson<RenamePreservedCopiesDocument>(path, out var existing))
        {
            // Writing now would replace the record that could be there: refuse and report.
            case ReadStatus.Failed:
                Telemetry.CaptureNotice(
                    "Rename-preserved listing could not be read; nothing was written",
                    "rename-preserved-listing",
                    ["rename-preserved-listing-read-failed"]);
                return false;
            // When a corrupt file is set aside, control falls through with existing null, because
            // ReadJson leaves it null on Corrupt. A fresh document is then started.
            case ReadStatus.Corrupt when !SetAsideCorrupt(path, "listing", "rename-preserved-listing-corrupt"):
                return false;
        }
        var entries = existing is not null ? EntriesOf(existing).ToList() : new List<RenamePreservedCopyEntry>();
        // A duplicate key counts as success and nothing is rewritten, so the file and its
        // timestamp stay as they were.
        if (entries.Any(candidate => candidate.DismissKey() == entry.DismissKey())) return true;
        entries.Add(entry);
        // Prune put-back entries whose observation has another outcome, then keep the newest entries.
        var ended = entries.Where(candidate => candidate.Outcome != BeingPutBack)
            .Select(candidate => candidate.Observation)
            .ToHashSet(StringComparer.Ordinal);
        entries = entries.Where(candidate => candidate.Outcome != BeingPutBack || !ended.Contains(candidate.Observation)).ToList();
        // This trims by list order, not by ObservedAtUtc, so the earliest appended entries go
        // first. For example, 501 entries skip 1, and 505 skip 5.
        if (entries.Count > MaxEntries) entries = entries.Skip(entries.Count - MaxEntries).ToList();
        return Write(
            path,
            new RenamePreservedCopiesDocument(entry.ObservedAtUtc, entries),
            "Rename-preserved listing could not be published",
            "rename-preserved-listing-write-failed",
            mayWait ? 3 : 1);
        }
    }

    /// <summary>
    /// Adds a key to the dismissals file, written as <see cref="DismissedFileName"/> next to the
    /// listing under the same per-path gate. When the listing can be read, keys of entries no longer
    /// listed are dropped. Returns false (and reports) when the file cannot be read, an unparseable
    /// one cannot be set aside, or the write fails.
    /// </summary>
    public static bool Dismiss(string serviceRoot, string key)
    {
        var path = Path.GetFullPath(ResolveDismissedPath(serviceRoot));
        lock (WriteGates.GetOrAdd(path, _ => new object()))
        {
            switch (ReadJson<RenamePreservedDismissalsDocument>(path, out var existing))
            {
                case ReadStatus.Failed:
                    Telemetry.CaptureNotice(
                        "Rename-preserved dismissals could not be read; nothing was written",
                        "rename-preserved-listing",
                        ["rename-preserved-dismiss-read-failed"]);
                    return false;
                case ReadStatus.Corrupt when !SetAsideCorrupt(path, "dismissals", "rename-preserved-dismissals-corrupt"):
                    return false;
            }
            var keys = existing is not null ? KeysOf(existing).ToList() : new List<string>();
            // Keys are pruned only when the listing reads cleanly. If it is missing, unreadable or
            // corrupt, every existing key is kept, so a bad listing cannot wipe dismissals.
            if (ReadJson<RenamePreservedCopiesDocument>(ResolvePath(serviceRoot), out var listing) == ReadStatus.Read)
            {
                var listed = EntriesOf(listing).Select(entry => entry.DismissKey()).ToHashSet(StringComparer.Ordinal);
                keys = keys.Where(listed.Contains).ToList();
            }
            // Distinct keeps the first occurrence. Dismissing an already-dismissed key leaves the
            // order unchanged but still rewrites the file.
            keys = keys.Append(key).Distinct(StringComparer.Ordinal).ToList();
            return Write(
                path,
                new RenamePreservedDismissalsDocument(DateTimeOffset.UtcNow, keys),
                "Rename-preserved dismissal could not be saved",
                "rename-preserved-dismiss-write-failed",
                3);
        }
    }

    public static string CorruptCopyPath(string listingPath) => listingPath + ".bad";

    /// <summary>
    /// Sets an unparseable service-owned file aside under a distinct name and says so. If that name
    /// is taken, a timestamp is appended. Returns false when the file could not be set aside, so the
    /// caller writes nothing.
    /// </summary>
    private static bool SetAsideCorrupt(string path, string what, string fingerprint)
    {
        var destination = CorruptCopyPath(path);
        if (File.Exists(destination))
            destination += "-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff");
        try
        {
            // File.Move without overwrite fails if the stamped name is also taken. That case is
            // reported and returns false.
            File.Move(path, destination);
            Telemetry.CaptureNotice(
                $"Rename-preserved {what} could not be parsed; it was kept at {Path.GetFileName(destination)} and a new file started",
                "rename-preserved-listing",
                [fingerprint]);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Telemetry.CaptureNotice(
                $"Rename-preserved {what} could not be parsed or set aside: {ex.Message}",
                "rename-preserved-listing",
                [fingerprint + "-keep-failed"]);
            return false;
        }
    }

    /// <summary>
    /// Outcomes of a read, never folded together: a file that exists but cannot be read or parsed is
    /// not the same as a missing one.
    /// </summary>
    private enum ReadStatus
    {
        Missing,
        Read,
        Failed,
        Corrupt,
    }

    private static ReadStatus ReadJson<T>(string path, out T? document) where T : class
    {
        document = null;
        string json;
        try
        {
            // The file can vanish between this check and the open. The FileNotFound and
            // DirectoryNotFound handlers map that case to Missing as well.
            if (!File.Exists(path)) return ReadStatus.Missing;
            // The share flags let another writer replace or delete the file while it is being
            // read. A read then never blocks the move in Write.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new StreamReader(stream);
            json = reader.ReadToEnd();
        }
        catch (FileNotFoundException)
        {
            return ReadStatus.Missing;
        }
        catch (DirectoryNotFoundException)
        {
            return ReadStatus.Missing;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ReadStatus.Failed;
        }

        try
        {
            document = JsonSerializer.Deserialize<T>(json);
            // A file holding the JSON literal null deserializes to null. It counts as Corrupt, not
            // Read, so callers can rely on a Read document being non-null.
            return document is null ? ReadStatus.Corrupt : ReadStatus.Read;
        }
        catch (JsonException)
        {
            return ReadStatus.Corrupt;
        }
    }

    // Writes through a temp file. With more than one attempt, transient move failures are retried
    // with a short back-off; a destination occupied by a directory is not retried. A failure is
    // reported when the write had retries or was not an I/O or access failure; a single-attempt I/O
    // failure is left to the caller.
    private static bool Write<T>(string path, T document, string failure, string fingerprint, int attempts)
    {
        // A fresh GUID per write lets concurrent writers, including other processes, each use
        // their own temp file next to the destination.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // The directory is created first, so the very first write into a new state root
            // succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(temp, JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true }));
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // One file operation: the destination is never absent.
                    ReplaceFile(temp, path);
                    return true;
                }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException)
                    && attempt < attempts
                    && !Directory.Exists(path))
                {
                    // The back-off grows linearly. With 3 attempts, that is 50 ms and then 100 ms,
                    // so about 150 ms at most is spent waiting, while the lock is held.
                    Thread.Sleep(50 * attempt);
                }
            }
        }
        catch (Exception ex)
        {
            // The temp file is removed on any failure. If deleting it fails too, that second
            // failure is ignored so the first one is what gets reported.
            try { File.Delete(temp); } catch { }
            // With attempts == 1, an I/O or access failure returns false unreported. Serializer or
            // other exceptions are always reported.
            if (attempts > 1 || ex is not (IOException or UnauthorizedAccessException)) ReportWriteFailure(path, failure + ": " + ex.Message, fingerprint);
            return false;
        }
    }
}

using System.Text.Json;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Core.Sync;

/// <summary>
/// One committed local mutation that has not yet been shared with the
/// server. The on-disk state already changed; the server copy has not.
/// </summary>
/// <param name="RelativePath">Path under the folder root. For a rename this
/// is the NEW path - that is what exists locally now.</param>
/// <param name="MutationKind">The kind of mutation.</param>
/// <param name="RenamedFrom">Rename only: the old path.</param>
/// <param name="RenamedTo">Rename only: same as <paramref name="RelativePath"/>,
/// carried explicitly so a consumer never has to infer an arrow direction.</param>
/// <param name="OldNameRemovalPending">Rename only: the removal of the old
/// name was recorded but has not been carried out yet.</param>
/// <param name="OldNameKeptReason">Rename only: why the old name was left in
/// place instead of removed.</param>
public sealed record LocalChangesNotSharedEntry(
    string RelativePath,
    string MutationKind,
    string? RenamedFrom = null,
    string? RenamedTo = null,
    bool OldNameRemovalPending = false,
    string? OldNameKeptReason = null,
    string? Fingerprint = null,
    bool? HasSharedCopy = null);

/// <summary>
/// A snapshot of the committed local changes that have not reached the
/// server, published so a client can read it cheaply.
///
/// <para>A present, unparseable file is NOT reported as "nothing pending".
/// Callers must distinguish <see langword="null"/> (no publisher, no signal)
/// from an empty document (published, nothing pending).</para>
/// </summary>
public sealed record LocalChangesNotSharedListingDocument(
    DateTimeOffset WrittenAtUtc,
    int TotalCount,
    int AuthorizationEpoch,
    bool Truncated,
    IReadOnlyList<LocalChangesNotSharedEntry> Entries,
    DateTimeOffset? RenameAnnouncementsPausedUntilUtc = null);

/// <summary>
/// Writes and reads the listing at a fixed path under the service root.
///
/// <para>The write is an atomic replace of the whole document, through a
/// temporary file.</para>
///
/// <para>An absent file is not "nothing pending": it may simply mean the
/// service has not published yet. This reader only reports what it read.</para>
/// </summary>
public static class LocalChangesNotSharedListing
{
    /// <summary>The listing's file name under the service root.</summary>
    public const string FileName = "local-changes-not-shared.json";

    public static string ResolvePath(string serviceRoot)
    {
        return Path.Combine(serviceRoot, FileName);
    }

    /// <summary>Best effort: a failed write is reported and returns false.</summary>
    public static bool Write(string serviceRoot, LocalChangesNotSharedListingDocument document)
    {
        var path = ResolvePath(serviceRoot);
        // A fresh name per write keeps concurrent writers off one temp file. It sits beside the
        // target, so the move swaps in a whole document and a reader never sees a half-written
        // one.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // Must exist before the temp file is written into it.
            Directory.CreateDirectory(serviceRoot);
            // Default options here and in TryRead keep property names matching. Changing the
            // naming on one side alone breaks reading.
            File.WriteAllText(temp, JsonSerializer.Serialize(document, new JsonSerializerOptions
            {
                WriteIndented = true,
            }));
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            // A cleanup failure is swallowed so the original error is the one reported. Deleting a
            // temp that was never created is a no-op.
            try
            {
                File.Delete(temp);
            }
            catch
            {
            }
            Telemetry.CaptureNotice(
                "Local-changes listing could not be published: " + ex.Message,
                "local-changes-listing",
                new[] { "local-changes-listing-write-failed" });
            return false;
        }
    }

    /// <summary>Null when missing or unreadable: absence is not "empty".</summary>
    public static LocalChangesNotSharedListingDocument? TryRead(string serviceRoot)
    {
        try
        {
            var path = ResolvePath(serviceRoot);
            // A file removed between the check and the read, or malformed JSON, lands in the catch
            // and also yields null.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<LocalChangesNotSharedListingDocument>(File.ReadAllText(path))
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Bounds the listing so a huge backlog cannot bloat the file.</summary>
    public const int MaxEntries = 5_000;

    /// <summary>
    /// Builds the document from a set of pending entries. Entries beyond
    /// <see cref="MaxEntries"/> are dropped and the document says so, so a
    /// reader never mistakes a cut-off list for the complete picture.
    /// </summary>
    public static LocalChangesNotSharedListingDocument Build(
        IReadOnlyList<LocalChangesNotSharedEntry> entries,
        int totalCount,
        int authorizationEpoch,
        DateTimeOffset writtenAtUtc,
        DateTimeOffset? renameAnnouncementsPausedUntilUtc = null)
    {
        // Keeps the first MaxEntries in the caller's order. Within the limit the caller's list is
        // used as is.
        var bounded = entries.Count <= MaxEntries ? entries : entries.Take(MaxEntries).ToList();
        // Truncated compares the caller's total with the kept count. A total of 7,000 with 7,000
        // entries keeps 5,000 and reports truncated.
        return new LocalChangesNotSharedListingDocument(
            writtenAtUtc,
            totalCount,
            authorizationEpoch,
            Truncated: totalCount > bounded.Count,
            Entries: bounded,
            renameAnnouncementsPausedUntilUtc);
    }
}

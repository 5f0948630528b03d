using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VellaTor.Core.Sync;

/// <summary>
/// The machine-readable view of the local changes the service is holding back from sharing. The
/// service is the one process that owns the sync database, so the UI never reads that database
/// directly; it reads this document instead, and acts through the request queue.
/// </summary>
public sealed record PreservedLocalListingDocument(
    DateTimeOffset WrittenAtUtc, int TotalCount, bool Truncated,
    IReadOnlyList<PreservedLocalEntry> Entries);

public static class PreservedLocalListing
{
    public const string FileName = "preserved-local.json";

    /// <summary>The document is bounded so a folder holding very many preserved paths cannot
    /// bloat the control plane; the count and the truncated flag keep the UI honest about it.</summary>
    public const int MaxEntries = 500;

    public static string ResolvePath(string serviceRoot) => Path.Combine(serviceRoot, FileName);

    /// <summary>
    /// Atomic write: a reader must never see a half-written document, so the file is staged under a
    /// unique path in the same directory and renamed into place.
    /// </summary>
    public static void Write(string serviceRoot, PreservedLocalListingDocument document)
        => TryWrite(serviceRoot, document);

    /// <summary>
    /// Publishes the listing and reports whether the atomic rename actually completed.
    /// </summary>
    public static bool TryWrite(string serviceRoot, PreservedLocalListingDocument document)
    {
        var destination = ResolvePath(serviceRoot);
        // The staging name is unique per call and sits beside the destination, so two concurrent
        // writers never share a staging file and the final move stays inside one directory.
        var staging = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(serviceRoot);
            File.WriteAllText(staging, JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true }));
            // Readers only ever see the previous listing or the complete new one, never a partial
            // file; overwrite replaces the previous listing in place.
            File.Move(staging, destination, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            // Cleanup is best-effort and its own failure is swallowed, so the original error is
            // the one reported and false is still returned.
            try { File.Delete(staging); } catch { }
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "Preserved-local listing could not be published: " + ex.Message, "preserved-local-listing", "preserved-local-listing-write-failed");
            return false;
        }
    }

    /// <summary>Reads the service's current listing, for the UI process.</summary>
    public static PreservedLocalListingDocument? TryRead(string serviceRoot)
    {
        try
        {
            var path = ResolvePath(serviceRoot);
            if (!File.Exists(path)) return null;
            // Any failure here, including a parse error or a file replaced mid-read, returns null,
            // the same answer as a missing listing.
            return JsonSerializer.Deserialize<PreservedLocalListingDocument>(File.ReadAllText(path));
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds the document, bounding the entry list and recording whether anything was left out.
    /// <paramref name="entries"/> is ordered by the service before it reaches here. Deterministic
    /// on purpose: building the same inputs twice must produce equal output.
    /// </summary>
    public static PreservedLocalListingDocument Build(
        IReadOnlyList<PreservedLocalEntry> entries, int totalCount, DateTimeOffset writtenAtUtc)
    {
        // Truncated compares totalCount with the bounded count, not with entries.Count. Example:
        // 800 entries and a total of 800 give 500 entries and Truncated true; 20 entries with a
        // total of 30 also give Truncated true.
        var bounded = entries.Count <= MaxEntries ? entries : entries.Take(MaxEntries).ToList();
        return new PreservedLocalListingDocument(writtenAtUtc, totalCount, totalCount > bounded.Count, bounded);
    }
}

/// <summary>
/// The background service's writer for the preserved-local listing.
///
/// When the atomic rename fails the publish helper returns false and the document is NOT recorded
/// as published, so the next call retries it rather than treating the listing as current.
///
/// Rewriting costs one in-memory compare when nothing has changed and one atomic rewrite when
/// something has.
/// </summary>
public sealed class PreservedLocalListingPublisher
{
    /// <summary>
    /// The root is remembered alongside the document, so publishing the same document to a
    /// different root is never skipped.
    /// </summary>
    private string? _publishedServiceRoot;
    private PreservedLocalListingDocument? _published;

    /// <summary>
    /// Rewrites the listing atomically, but only when it differs from what was last written. Returns
    /// false when the atomic publish could not complete: nothing is recorded, so the caller retries
    /// the document later.
    /// </summary>
    public bool TryPublish(string serviceRoot, PreservedLocalListingDocument document)
    {
        // WrittenAtUtc is left out of the comparison, so a fresh timestamp on its own never causes
        // a rewrite.
        if (_published is not null
            && string.Equals(_publishedServiceRoot, serviceRoot, StringComparison.Ordinal)
            && _published.TotalCount == document.TotalCount
            && _published.Truncated == document.Truncated
            && _published.Entries.SequenceEqual(document.Entries))
        {
            return true;
        }

        // Record what is actually on disk rather than the originally projected sequence: a lazy
        // enumerable would be re-evaluated by a later comparison and falsely report "unchanged".
        var materialized = document with { Entries = document.Entries.ToArray() };
        if (!PreservedLocalListing.TryWrite(serviceRoot, materialized))
        {
            return false;
        }

        // Both fields are set only after a successful write, so a failed publish leaves the
        // previous record in place and the next call compares against it.
        _publishedServiceRoot = serviceRoot;
        _published = materialized;
        return true;
    }
}

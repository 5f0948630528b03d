using System.Collections.Concurrent;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.State;

/// <summary>One entry the folder detail presents: the item's relative path and the folder root it
/// was loaded from, plus the ".vellator" service root beneath it, and how the folder is
/// presented.</summary>
public sealed record PreservedLocalPresentedEntry(
    string RelativePath, string FolderRoot, string ServiceRoot, string FolderDisplayName);

/// <summary>One folder's loaded presentation result, gathered from every local root the folder is
/// installed under:
/// <paramref name="Entries"/> holds every listed entry, in folder order;
/// <paramref name="UnknownFolders"/> names every folder whose root exists but whose listing could
/// not be read; <paramref name="MissingRootFolders"/> names every installed folder whose local root
/// does not exist; <paramref name="TotalReported"/> sums the per-root totals; and
/// <paramref name="AnyTruncated"/> is true if ANY installed listing truncated — a surface must
/// NEVER present a partial set as the whole.</summary>
public sealed record PreservedLocalPresentation(
    IReadOnlyList<PreservedLocalPresentedEntry> Entries,
    IReadOnlyList<string> UnknownFolders,
    IReadOnlyList<string> MissingRootFolders,
    int TotalReported,
    bool AnyTruncated)
{
    /// <summary>
    /// Truncation and totals alone do not count; a surface with only those still has nothing to
    /// report.
    /// </summary>
    public bool HasAnythingToReport
        => Entries.Count > 0 || UnknownFolders.Count > 0 || MissingRootFolders.Count > 0;

    /// <description>The pure synthesis seam: <paramref name="readListing"/> gets the resolved
    /// <c>&lt;folder root&gt;/.vellator</c> service root and returns a loaded
    /// <see cref="PreservedLocalListingDocument"/> (possibly empty) or <c>null</c> where none could be
    /// read; <paramref name="rootExists"/> checks a local root, and <paramref name="folders"/> lists
    /// the (folder display name, folder local root) pairs.</description>
    public static PreservedLocalPresentation Build(
        IReadOnlyList<(string FolderDisplayName, string FolderRoot)> folders,
        Func<string, PreservedLocalListingDocument?> readListing,
        Func<string, bool> rootExists)
    {
        var entries = new List<PreservedLocalPresentedEntry>();
        var unknown = new List<string>();
        var missing = new List<string>();
        int total = 0;
        bool truncated = false;
        foreach ((string folderName, string root) in folders)
        {
            // A blank root is skipped outright and lands in none of the three lists.
            if (string.IsNullOrWhiteSpace(root)) continue;
            if (!rootExists(root))
            {
                // A missing root is never read, so it can never be reported as unknown as well.
                missing.Add(folderName);
                continue;
            }

            // One ".vellator" construction per root, shared by the path the reader gets and the
            // service root the presentation carries.
            string serviceRoot = Path.Combine(root, ".vellator");
            PreservedLocalListingDocument? document = readListing(serviceRoot);
            if (document is null)
            {
                // Null means unreadable, while an empty document still counts as read and adds
                // nothing.
                unknown.Add(folderName);
                continue;
            }

            // Totals come from the documents, not from counting entries, so TotalReported can
            // exceed Entries.Count when a listing truncated.
            total += document.TotalCount;
            truncated |= document.Truncated;
            foreach (PreservedLocalEntry entry in document.Entries)
            {
                entries.Add(new PreservedLocalPresentedEntry(
                    entry.RelativePath, root, serviceRoot, folderName));
            }
        }

        return new PreservedLocalPresentation(entries, unknown, missing, total, truncated);
    }
}

/// <summary>
/// Notices for previous copies preserved when a rename was applied: loads the listing under a
/// folder root, checks which recorded paths still exist, and words each outcome.
/// </summary>
internal static class RenamePreservedNotices
{
    /// <summary>
    /// The ".vellator" service root beneath a folder root.
    /// </summary>
    internal static string ServiceRoot(string folderRoot) => Path.Combine(folderRoot, ".vellator");

    /// <description>Loads the visible listing entries for one folder root. Entries whose paths cannot
    /// be read are left out; each kept entry carries whether its original name remains and whether
    /// its copy was removed.</description>
    internal static IReadOnlyList<(RenamePreservedCopyEntry Entry, bool OriginalNameRemains, bool CopyRemoved)> Load(
        string folderRoot)
    {
        if (string.IsNullOrWhiteSpace(folderRoot))
        {
            // Nothing is read or reported for a blank root.
            return Array.Empty<(RenamePreservedCopyEntry, bool, bool)>();
        }

        return RenamePreservedCopiesListing.Visible(
                ServiceRoot(folderRoot),
                entry => HoldsOldNameAbsent(folderRoot, entry))
            .Where(entry => HasValidPaths(folderRoot, entry))
            .Select(entry => (
                entry: entry,
                originalNameRemains: !HoldsOldNameAbsent(folderRoot, entry),
                copyRemoved: CopyRemoved(folderRoot, entry)))
            .ToList();
    }

    internal static bool HoldsOldNameAbsent(string folderRoot, RenamePreservedCopyEntry entry)
    {
        // Only in-progress outcomes depend on disk state; every other outcome never counts as
        // old-name-absent.
        if (entry.Outcome is not ("being-put-back" or "kept-in-recovery"))
        {
            return false;
        }

        // "is not false" / "is not true" treat null (unresolvable path) as failure, so an
        // unverifiable path never claims absence.
        if (Exists(folderRoot, entry.OldName) is not false
            || Exists(folderRoot, entry.PreservedRelativePath) is not true)
        {
            return false;
        }

        return true;
    }

    internal static bool CopyRemoved(string folderRoot, RenamePreservedCopyEntry entry)
    {
        if (entry.Outcome == "copy-removed")
        {
            return true;
        }

        // A copy counts as removed only when both paths resolve and both are gone; an unresolvable
        // path never infers removal.
        return entry.Outcome is ("being-put-back" or "kept-in-recovery")
            && Exists(folderRoot, entry.OldName) is false
            && Exists(folderRoot, entry.PreservedRelativePath) is false;
    }

    private static bool? Exists(string folderRoot, string relative)
    {
        // Outside and Invalid both give null, so callers can tell "cannot check" from "does not
        // exist".
        if (TryResolveInside(folderRoot, relative, out string target) != PathCheck.Inside)
        {
            return null;
        }

        return File.Exists(target) || Directory.Exists(target);
    }

    /// <summary>
    /// Every path computation that could throw is caught and classified <see cref="PathCheck.Invalid"/>.
    /// </summary>
    private static PathCheck TryResolveInside(string folderRoot, string relative, out string target)
    {
        target = string.Empty;
        if (string.IsNullOrWhiteSpace(relative))
        {
            // A blank path would resolve to the root itself, so it is classed Outside, not Inside.
            return PathCheck.Outside;
        }

        string rootFull;
        try
        {
            rootFull = Path.GetFullPath(folderRoot);
            // Forward slashes from the listing are converted first, so recorded paths work on both
            // separator styles.
            target = Path.GetFullPath(Path.Combine(rootFull, relative.Replace('/', Path.DirectorySeparatorChar)));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return PathCheck.Invalid;
        }

        string rootPrefix = Path.EndsInDirectorySeparator(rootFull)
            ? rootFull : rootFull + Path.DirectorySeparatorChar;
        // Strictly longer than the prefix excludes the root itself. The ordinal prefix test
        // rejects "..", absolute paths, and sibling folders like "root2". Comparison is
        // case-sensitive even where the file system is not.
        return target.Length > rootPrefix.Length && target.StartsWith(rootPrefix, StringComparison.Ordinal)
            ? PathCheck.Inside
            : PathCheck.Outside;
    }

    /// <summary>An entry is shown only when neither of its paths is invalid; an invalid one is
    /// reported once per root and entry.</summary>
    private static bool HasValidPaths(string folderRoot, RenamePreservedCopyEntry entry)
    {
        if (TryResolveInside(folderRoot, entry.OldName, out _) != PathCheck.Invalid
            && TryResolveInside(folderRoot, entry.PreservedRelativePath, out _) != PathCheck.Invalid)
        {
            return true;
        }

        // Keyed per root and entry for the process lifetime, so repeated loads report an invalid
        // entry once; concurrent loads race safely through TryAdd.
        if (ReportedInvalid.TryAdd(folderRoot + "|" + entry.DismissKey(), 0))
        {
            ReportInvalidEntry(
                folderRoot,
                "Rename-preserved listing entry has a path that is not valid; it is not shown",
                "rename-preserved-entry-path-invalid");
        }

        return false;
    }

    private static readonly ConcurrentDictionary<string, byte> ReportedInvalid = new(StringComparer.Ordinal);

    /// <summary>Capture seam: production reports via Telemetry.CaptureNotice; tests inject a
    /// recorder. One report per invalid entry per root per run.</summary>
    internal static Action<string, string, string> ReportInvalidEntry { get; set; } = (_, message, fingerprint)
        => VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(message, "rename-preserved-listing", fingerprint);

    private enum PathCheck
    {
        Inside,
        Outside,
        Invalid,
    }

    /// <summary>The phrase for one action's copy: what happened to the previous copy.</summary>
    internal static string Describe(RenamePreservedCopyEntry entry, bool copyRemoved = false) => entry.Outcome switch
    {
        _ when copyRemoved || entry.Outcome == "copy-removed"
            => Loc.TF("FolderDetail_RenamePreserved_CopyRemoved",
                entry.OldName, entry.NewName, entry.PreservedRelativePath ?? string.Empty),
        "restored"
            => Loc.TF("FolderDetail_RenamePreserved_Restored", entry.OldName, entry.NewName),
        "kept-both"
            => Loc.TF("FolderDetail_RenamePreserved_KeptBoth", entry.OldName, entry.NewName,
                entry.PreservedRelativePath ?? string.Empty),
        "being-put-back"
            => Loc.TF("FolderDetail_RenamePreserved_Restoring", entry.OldName, entry.NewName,
                entry.PreservedRelativePath ?? string.Empty),
        "kept-in-recovery"
            => Loc.TF("FolderDetail_RenamePreserved_KeptInRecovery", entry.OldName, entry.NewName,
                entry.PreservedRelativePath ?? string.Empty),
        _ => Loc.TF("FolderDetail_RenamePreserved_Moved", entry.OldName, entry.NewName,
                entry.PreservedRelativePath ?? string.Empty),
    };

    /// <summary>
    /// What a picker reveals for one copy: the copy's path (or the old name's, where no copy path is
    /// recorded) when it resolves inside the folder, the folder itself otherwise.
    /// </summary>
    internal static string RevealTarget(string folderRoot, RenamePreservedCopyEntry entry)
    {
        // Not guarded like TryResolveInside: an invalid folder root throws here.
        string rootFull = Path.GetFullPath(folderRoot);
        // Falls back to the old name only when no copy path is recorded; an empty result resolves
        // Outside, so the folder is revealed.
        string relative = entry.PreservedRelativePath ?? entry.OldName ?? string.Empty;
        return TryResolveInside(folderRoot, relative, out string target) == PathCheck.Inside
            ? target
            : rootFull;
    }
}

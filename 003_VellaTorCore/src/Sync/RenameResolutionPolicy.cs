/*
 * Decides how a rename between two relative paths is handled, based on whether both are
 * well-formed relative paths and whether each segment is usable as a Windows name. Classify is the
 * core rule. PlanSubtree applies it to each tracked path under a moved directory, and
 * ProjectSnapshot uses it to decide whether a snapshot entry is reported at an active rename's
 * destination instead. All three depend on TryNormalize, which turns backslashes into forward
 * slashes and refuses absolute, drive-rooted or dot-segment paths before IsPlatformCompatible
 * checks each segment.
 */
namespace VellaTor.Core.Sync;

public static class RenameResolutionPolicy
{
    private static readonly char[] WindowsInvalidCharacters = ['<', '>', ':', '"', '|', '?', '*'];

    public static RenameAnnouncementDisposition Classify(
        string sourceRelativePath,
        string destinationRelativePath)
    {
        // Rejects when either path is malformed, the destination fails the Windows checks, or the
        // rename does nothing after slash normalization: source "a\b" with destination "a/b"
        // compares equal and is rejected.
        if (!TryNormalize(sourceRelativePath, out var source) ||
            !TryNormalize(destinationRelativePath, out var destination) ||
            !IsPlatformCompatible(destination) ||
            string.Equals(source, destination, StringComparison.Ordinal))
        {
            return RenameAnnouncementDisposition.Reject;
        }

        // A source that fails the Windows checks is still accepted: "notes." renamed to "notes"
        // yields IncompatibleSourceResolution rather than a plain move hint.
        return IsPlatformCompatible(source)
            ? RenameAnnouncementDisposition.CompatibleMoveHint
            : RenameAnnouncementDisposition.IncompatibleSourceResolution;
    }

    public static IReadOnlyList<RenameAnnouncementPair> PlanSubtree(
        string sourceDirectory,
        string destinationDirectory,
        IEnumerable<string> trackedSourcePaths)
    {
        if (!TryNormalize(sourceDirectory, out var sourceRoot) ||
            !TryNormalize(destinationDirectory, out var destinationRoot) ||
            !IsPlatformCompatible(destinationRoot))
        {
            return [];
        }

        // The trailing slash stops a sibling such as "a/bc/x" from matching root "a/b", and it
        // also leaves out the root path itself.
        var sourcePrefix = sourceRoot + '/';
        var pairs = new List<RenameAnnouncementPair>();
        foreach (var rawSource in trackedSourcePaths.Distinct(StringComparer.Ordinal))
        {
            if (!TryNormalize(rawSource, out var source) ||
                !source.StartsWith(sourcePrefix, StringComparison.Ordinal))
            {
                continue;
            }

            // The slice keeps the leading slash, so root "a/b", destination root "x" and source
            // "a/b/c.txt" give "x/c.txt".
            var destination = destinationRoot + source[sourceRoot.Length..];
            var disposition = Classify(source, destination);
            if (disposition != RenameAnnouncementDisposition.Reject)
            {
                pairs.Add(new RenameAnnouncementPair(source, destination));
            }
        }

        return pairs;
    }

    public static RenameResolutionSnapshotDecision ProjectSnapshot(
        string sourceRelativePath,
        int sourceVersion,
        ActiveRenameResolution? activeResolution)
    {
        // Keeps the plain source path and version unless the active resolution names this same
        // path, compared ignoring slash style and case, and the pair still classifies as an
        // incompatible-source rename.
        if (activeResolution is null ||
            !string.Equals(
                sourceRelativePath.Replace('\\', '/'),
                activeResolution.SourceRelativePath.Replace('\\', '/'),
                StringComparison.OrdinalIgnoreCase) ||
            Classify(sourceRelativePath, activeResolution.DestinationRelativePath) !=
                RenameAnnouncementDisposition.IncompatibleSourceResolution)
        {
            return new RenameResolutionSnapshotDecision(
                UseAlternative: false,
                AlternativeRelativePath: null,
                Version: sourceVersion);
        }

        // The reported version never drops below the source's own version.
        return new RenameResolutionSnapshotDecision(
            UseAlternative: true,
            AlternativeRelativePath: activeResolution.DestinationRelativePath.Replace('\\', '/'),
            Version: Math.Max(sourceVersion, activeResolution.Version));
    }

    private static bool TryNormalize(string value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value) || value.Contains('\0'))
        {
            return false;
        }

        normalized = value.Replace('\\', '/');
        // Backslashes are converted first, so "C:\x" and "\x" are caught by the same drive-letter
        // and leading-slash tests.
        if (normalized.StartsWith('/') ||
            normalized.EndsWith('/') ||
            normalized.Length >= 3 &&
            char.IsAsciiLetter(normalized[0]) &&
            normalized[1] == ':' &&
            normalized[2] == '/')
        {
            return false;
        }

        // Splitting exposes empty segments, so "a//b" fails here, as do "." and ".." segments.
        return normalized.Split('/').All(segment =>
            !string.IsNullOrWhiteSpace(segment) &&
            segment is not "." and not ".." &&
            !segment.Any(char.IsControl));
    }

    private static bool IsPlatformCompatible(string normalized)
    {
        // Each segment is tested on its own. Slashes already act as separators, which is why the
        // invalid-character list does not include them.
        return normalized.Split('/').All(segment =>
            !segment.EndsWith(' ') &&
            !segment.EndsWith('.') &&
            segment.IndexOfAny(WindowsInvalidCharacters) < 0 &&
            !IsWindowsReservedName(segment));
    }

    private static bool IsWindowsReservedName(string segment)
    {
        // Only the text before the first dot counts, so "con.txt" and "Aux.tar.gz" are reserved.
        // "COM0" and "COM10" are not, because of the digit and length checks.
        var stem = segment.Split('.')[0];
        return stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
            stem.Length == 4 &&
            (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
             stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
            stem[3] is >= '1' and <= '9';
    }
}

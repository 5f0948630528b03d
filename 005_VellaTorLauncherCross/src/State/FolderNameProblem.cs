using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.State;

/// <summary>Per-name detail for a problem the user can act on from a phone.</summary>
internal sealed record FolderNameProblem(string RelativePath, string Reason)
{
    // < > : " | ? * \ — each one found is named in the reason.
    private const string InvalidCharacters = "<>:\"|?*\\";

    // Bounded: the phone shows a handful.
    internal static IReadOnlyList<FolderNameProblem> FromReport(SyncStatusReport report)
        => Build(report, limit: 10);

    /// <summary>
    /// Paths are added in report order until the limit is reached, so the same report always yields
    /// the same first entries.
    /// </summary>
    private static List<FolderNameProblem> Build(SyncStatusReport report, int limit)
    {
        if (report is null)
            return new();
        var problems = new List<FolderNameProblem>();
        void Add(string path, string reason)
        {
            // An identical path and reason pair is added once; the same path may still appear with
            // a different reason.
            if (problems.Count < limit
                && !problems.Any(problem => problem.RelativePath == path && problem.Reason == reason))
                problems.Add(new FolderNameProblem(path, reason));
        }

        // Off Windows only the case-insensitive collisions are kept, because the other naming
        // rules are enforced by Windows peers.
        foreach (var path in SyncStatusReport.SanitizeAffectedPaths(report.IncompatibleInboundPaths,
                     caseInsensitiveOnly: !OperatingSystem.IsWindows()))
        {
            var segments = path.Split('/');
            var flagged = false;
            for (var index = 0; index < segments.Length; index++)
            {
                var segment = segments[index];
                var invalid = string.Join(" ",
                    segment.Where(InvalidCharacters.Contains).Distinct().Select(c => $"«{c}»"));
                // Invalid characters take precedence over a trailing space or dot, which takes
                // precedence over a reserved name; each segment gets at most one reason.
                var reason = invalid.Length > 0
                    ? Loc.TF("FolderName_InvalidCharacters", invalid)
                    : segment.EndsWith(' ') || segment.EndsWith('.')
                        ? Loc.T("FolderName_TrailingCharacter")
                        : IsReserved(segment)
                            ? Loc.T("FolderName_Reserved")
                            : null;
                if (reason is null)
                    continue;
                flagged = true;
                // The entry names the path only up to the offending segment, so "a/b:/c" is
                // reported as "a/b:".
                Add(string.Join('/', segments.Take(index + 1)), reason);
            }

            // No segment broke a naming rule: name the whole path as a collision.
            if (!flagged)
                Add(path, Loc.T("Dash_Attention_PathCollision"));
        }

        // Held case or normalization variants.
        foreach (var path in SyncStatusReport.SanitizeAffectedPaths(report.CaseVariantHeldPaths,
                     caseInsensitiveOnly: false))
            Add(path, HeldVariantReason(path));

        // Both sides of the reported manifest pairs (at most five pairs).
        foreach (var pair in (report.ManifestPathCollisionPairs ?? Array.Empty<PathCollisionPair>()).Take(5))
        {
            if (pair is null)
                continue;
            var sides = SyncStatusReport.SanitizeAffectedPaths([pair.FirstPath, pair.SecondPath],
                caseInsensitiveOnly: false);
            // A pair that sanitizing reduced to fewer than two paths cannot name both sides and is
            // skipped.
            if (sides.Count != 2)
                continue;
            var first = sides[0].Split('/');
            var second = sides[1].Split('/');
            // Anchor each side at the shallowest differing segment — same-name siblings in
            // different directories must not both be named on the first side's path.
            var shared = 0;
            // The last segment is never counted as shared: for "x/a" and "x/b", shared stays at 1
            // and the entries become "x/a" and "x/b".
            while (shared < Math.Min(first.Length, second.Length) - 1 && first[shared] == second[shared])
                shared++;
            var reason = Loc.TF("FolderName_CollidingPaths", sides[0], sides[1]);
            Add(string.Join('/', first.Take(shared + 1)), reason);
            Add(string.Join('/', second.Take(shared + 1)), reason);
        }
        return problems;
    }

    // The specific reason is recovered by comparing the path against its composed and
    // decomposed forms.
    internal static string HeldVariantReason(string path)
    {
        var composed = path.Normalize(System.Text.NormalizationForm.FormC);
        var decomposed = path.Normalize(System.Text.NormalizationForm.FormD);
        // If both forms match, normalization plays no part, so only the letter case can differ.
        if (composed == decomposed)
            return Loc.T("FolderName_HeldCaseVariant");
        // A path that matches neither form mixes composed and decomposed characters and gets the
        // generic held reason.
        return path == composed ? Loc.T("FolderName_HeldComposedVariant")
            : path == decomposed ? Loc.T("FolderName_HeldDecomposedVariant")
            : Loc.T("Dash_Attention_CaseVariantHeld");
    }

    // Every path the report counted that the detail list could not name; no report, nothing hidden.
    internal static int HiddenCount(SyncStatusReport report)
    {
        if (report is null)
            return 0;
        // A truncated list hides at least one path, even when the counts agree.
        var inboundHidden = Math.Max(
            report.IncompatibleInboundPathsTruncated ? 1 : 0,
            report.IncompatibleInboundPathCount - (report.IncompatibleInboundPaths?.Count ?? 0));
        var caseHidden = Math.Max(0, report.CaseVariantHoldCount - (report.CaseVariantHeldPaths?.Count ?? 0));
        // Collisions not explained by inbound or case-variant counts are taken to be manifest
        // pairs.
        var collisionsHidden = Math.Max(0, report.PathCollisions - report.IncompatibleInboundPathCount
                                             - report.CaseVariantHoldCount);
        var manifestPairs = Math.Max(0,
            collisionsHidden - (report.ManifestPathCollisionPairs?.Count ?? 0));
        // Lines the detail cap left out.
        var pairLinesHidden = Math.Max(0, Build(report, int.MaxValue).Count - FromReport(report).Count);
        return inboundHidden + caseHidden + manifestPairs + pairLinesHidden;
    }

    // Re-stats the target now: canonical form, no links, and every path component checked
    // inside the folder root.
    internal static string ExistingLocalTarget(string root, string relativePath)
    {
        // Enforced at the call-site boundary rather than trusted from the sanitizing data layer:
        // a malformed or escaping path gets null.
        if (string.IsNullOrWhiteSpace(root)
            || !Path.IsPathFullyQualified(root)
            || string.IsNullOrEmpty(relativePath)
            || Path.IsPathRooted(relativePath)
            || relativePath.StartsWith('/')
            || relativePath.StartsWith('\\')
            || relativePath.Any(char.IsControl))
            return null;
        // On Windows a backslash separates segments as well, so each piece between separators is
        // checked.
        var segments = (OperatingSystem.IsWindows() ? relativePath.Replace('\\', '/') : relativePath).Split('/');
        if (segments
                .Any(segment => string.IsNullOrEmpty(segment)
                                || Path.IsPathRooted(segment)
                                || segment is "." or ".."
                                || (OperatingSystem.IsWindows()
                                    && (segment.EndsWith(' ') || segment.EndsWith('.')))
                                || segment.Equals(".vellator", StringComparison.OrdinalIgnoreCase)))
            return null;
        // A drive-qualified path such as "C:x" is refused even though it is not treated as rooted.
        if (relativePath.Length >= 2 && char.IsLetter(relativePath[0]) && relativePath[1] == ':')
            return null;
        try
        {
            var rootFull = Path.GetFullPath(root);
            // A linked folder root is not followed.
            if (new DirectoryInfo(rootFull).LinkTarget is not null)
                return null;
            var full = rootFull;
            foreach (var segment in segments)
            {
                // Each component is checked before the next is added, so a link partway down stops
                // the walk before anything past it is inspected.
                full = Path.Combine(full, segment);
                FileSystemInfo info = Directory.Exists(full)
                    ? new DirectoryInfo(full)
                    : new FileInfo(full);
                if (!info.Exists || info.LinkTarget is not null)
                    return null;
            }
            return full;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // A path that cannot be examined is treated as missing.
            return null;
        }
    }

    private static bool IsReserved(string name)
    {
        // CON, PRN, AUX, NUL, COM1-9 and LPT1-9 are reserved alone and with an extension.
        var core = name.Split('.')[0].ToUpperInvariant();
        if (core is "CON" or "PRN" or "AUX" or "NUL")
            return true;
        return core.Length == 4 && (core.StartsWith("COM", StringComparison.Ordinal)
            || core.StartsWith("LPT", StringComparison.Ordinal)) && core[3] is >= '1' and <= '9';
    }
}

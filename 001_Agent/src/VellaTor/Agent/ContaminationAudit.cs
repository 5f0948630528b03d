using System.Text;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Operator-visible, read-only detection of a contaminated mesh.
///
/// A contaminated mesh shows up as a sync root nested inside another sync root, or the
/// same root registered twice. This audit reports WHERE the root overlap is, lists the
/// rows of the containing root that fall inside the contained root, and stamps them with
/// the device id of the folder they were found in.
///
/// Strictly read-only: no database writes, no file writes, no sync passes, no deletion, no
/// moving. Pure data in, pure data out.
/// </summary>
public static class ContaminationAudit
{
    /// <summary>
    /// One local sync root as the auditor sees it: its filesystem path, the local-state
    /// rows recorded under it (relative path form, exactly as stored), and the device id
    /// that root belongs to.
    /// </summary>
    /// <param name="Path">The root's filesystem path. A blank value is skipped.</param>
    /// <param name="RelativePaths">The relative paths recorded in this root's local-state
    /// database, or <c>null</c> when no local state exists for it — in which case the root
    /// cannot be audited and is reported as not-audited rather than guessed about.</param>
    /// <param name="DeviceId">The device id this root belongs to, <c>null</c> when this
    /// root has none. A finding's rows are stamped with the containing root's device id.</param>
    public sealed record RootInput(string Path, IReadOnlyList<string>? RelativePaths, string? DeviceId);

    /// <summary>
    /// Which device a finding's contaminated rows were stamped with.
    /// </summary>
    /// <param name="ComparisonKey">The device id used to compare two origins —
    /// for an unknown origin, a per-root placeholder that can never collide with any real
    /// device id or with another unknown origin.</param>
    /// <param name="IsKnown">False when the containing root has no device id, so the
    /// stamp device ("from which device") is unknowable from the local state alone.</param>
    public readonly record struct OriginDevice(string ComparisonKey, bool IsKnown)
    {
        /// <summary>What an operator reads: the device id, or "unknown" when underivable.</summary>
        public string DisplayLabel => IsKnown ? ComparisonKey : "unknown";

        public static OriginDevice Known(string deviceId) => new(deviceId, IsKnown: true);

        /// <summary>
        /// The origin for a containing root that has no device id. Keyed by its own
        /// path: two root-less overlaps produce two distinct origins, never
        /// one lump, and the value cannot collide with a real device id.
        /// </summary>
        public static OriginDevice Unknown(string rootPath) => new("unknown:" + rootPath, IsKnown: false);
    }

    /// <summary>
    /// One overlap pair and its contaminated rows.
    /// </summary>
    /// <param name="ContainingRoot">The outer root's path as registered.</param>
    /// <param name="ContainedRoot">The inner root's path as registered.</param>
    /// <param name="Relation">Always <see cref="SyncRootRelation.Duplicate"/> or
    /// <see cref="SyncRootRelation.Nested"/> — the non-overlap relations produce no finding.</param>
    /// <param name="OriginDevice">The device whose folder the contaminated rows were found
    /// in — the outer root's device id.</param>
    /// <param name="Records">Contaminated rows, capped by the caller's
    /// <c>maxRecordsPerFinding</c>.</param>
    /// <param name="TotalCount">The real number of contaminated rows, for an honest
    /// listing that never hides how much damage there is.</param>
    /// <param name="Truncated">Whether <see cref="Records"/> was capped below
    /// <see cref="TotalCount"/>.</param>
    public sealed record OverlapFinding(
        string ContainingRoot,
        string ContainedRoot,
        SyncRootRelation Relation,
        OriginDevice OriginDevice,
        IReadOnlyList<string> Records,
        int TotalCount,
        bool Truncated);

    /// <summary>The whole audit's result.</summary>
    /// <param name="Findings">One per overlap pair that holds contaminated rows, in the
    /// order the roots were supplied.</param>
    /// <param name="RootsNotAudited">Roots with no local state — reported, never guessed
    /// about and never created: auditing must not call anything into existence.</param>
    /// <param name="RootCount">How many roots were supplied in total.</param>
    public sealed record AuditReport(
        IReadOnlyList<OverlapFinding> Findings,
        IReadOnlyList<string> RootsNotAudited,
        int RootCount);

    /// <summary>
    /// Finds root overlap among the live sync roots and the rows of the containing root
    /// that fall inside the contained root. A root registered twice contributes every row
    /// of its local state.
    /// </summary>
    /// <param name="roots">Every live sync root to audit.</param>
    /// <param name="maxRecordsPerFinding">Caps the listing per finding — always
    /// honest via <see cref="OverlapFinding.TotalCount"/> and
    /// <see cref="OverlapFinding.Truncated"/>.</param>
    /// <param name="linkResolver">Forwarded to
    /// <see cref="SyncRootOverlapPolicy.Normalize"/> for the root paths.</param>
    public static AuditReport Detect(
        IReadOnlyList<RootInput> roots,
        int maxRecordsPerFinding = 50,
        Func<string, string?>? linkResolver = null)
    {
        ArgumentNullException.ThrowIfNull(roots);
        if (maxRecordsPerFinding <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxRecordsPerFinding));
        }

        // A root with no local state is listed here, yet still takes part in pairing below; it can
        // still be the contained side of a finding, because only the containing side's rows are
        // read.
        var notAudited = roots.Where(r => r.RelativePaths is null).Select(r => r.Path).ToList();
        // Normalized once up front so every pair compares the same forms, and indexes stay aligned
        // with roots.
        var normalized = roots.Select(r => SyncRootOverlapPolicy.Normalize(r.Path, linkResolver)).ToArray();
        var findings = new List<OverlapFinding>();

        for (var first = 0; first < roots.Count; first++)
        {
            if (string.IsNullOrWhiteSpace(roots[first].Path))
            {
                continue;
            }

            // Only earlier roots are visited, so each unordered pair is related exactly once and
            // findings follow the supplied order.
            for (var second = 0; second < first; second++)
            {
                if (string.IsNullOrWhiteSpace(roots[second].Path))
                {
                    continue;
                }

                var relation = SyncRootOverlapPolicy.RelateNormalized(normalized[first], normalized[second]);
                if (relation == SyncRootRelation.Independent)
                {
                    continue;
                }

                RootInput containingRoot;
                RootInput containedRoot;
                // Nested means the first root contains the second. The else branch covers both
                // Duplicate and the first root lying inside the second, so the second root is then
                // taken as containing.
                if (relation == SyncRootRelation.Nested)
                {
                    containingRoot = roots[first];
                    containedRoot = roots[second];
                }
                else
                {
                    containingRoot = roots[second];
                    containedRoot = roots[first];
                }

                // Collapses the relation to the containing root's view: a pair where the first
                // root lies inside is reported as Nested, with the roles swapped above.
                var findingRelation = relation == SyncRootRelation.Duplicate
                    ? SyncRootRelation.Duplicate
                    : SyncRootRelation.Nested;

                // Without the containing root's rows there is nothing to list; that root already
                // appears among the not-audited roots.
                if (containingRoot.RelativePaths is null)
                {
                    continue;
                }

                var candidates = FindContaminatedRecords(containingRoot, containedRoot, findingRelation, linkResolver);
                if (candidates.Count == 0)
                {
                    continue;
                }

                // The device id is trimmed, so a value with stray whitespace compares equal to its
                // trimmed form; a blank id falls back to a per-path unknown origin.
                var origin = string.IsNullOrWhiteSpace(containingRoot.DeviceId)
                    ? OriginDevice.Unknown(containingRoot.Path)
                    : OriginDevice.Known(containingRoot.DeviceId.Trim());
                var truncated = candidates.Count > maxRecordsPerFinding;
                // Take keeps the first rows in stored order. For a cap of 50 and 120 candidates,
                // 50 rows are kept, TotalCount is 120 and Truncated is true.
                var records = truncated ? candidates.Take(maxRecordsPerFinding).ToList() : candidates;

                findings.Add(new OverlapFinding(containingRoot.Path, containedRoot.Path, findingRelation, origin, records, candidates.Count, truncated));
            }
        }

        return new AuditReport(findings, notAudited, roots.Count);
    }

    /// <summary>
    /// The rows of the containing root that lie inside the contained root. For a root
    /// registered twice every row qualifies.
    /// </summary>
    private static List<string> FindContaminatedRecords(
        RootInput containingRoot,
        RootInput containedRoot,
        SyncRootRelation relation,
        Func<string, string?>? linkResolver)
    {
        if (relation == SyncRootRelation.Duplicate)
        {
            // For a duplicate registration both roots cover the same tree, so every stored row
            // counts without a per-row check.
            return containingRoot.RelativePaths!.ToList();
        }

        var containingNormalized = SyncRootOverlapPolicy.Normalize(containingRoot.Path, linkResolver);
        var containedNormalized = SyncRootOverlapPolicy.Normalize(containedRoot.Path, linkResolver);
        var candidates = new List<string>();
        foreach (var recordPath in containingRoot.RelativePaths!)
        {
            // Stored rows use '/' separators; they are converted to the platform separator before
            // being joined onto the root.
            var localPath = recordPath.Replace('/', Path.DirectorySeparatorChar);
            // The resolver is not passed here: only the root paths are resolved for links, and
            // each record is judged by its lexical position under the normalized containing root.
            var recordNormalized = SyncRootOverlapPolicy.Normalize(Path.Combine(containingNormalized, localPath), null);
            var recordRelation = SyncRootOverlapPolicy.RelateNormalized(recordNormalized, containedNormalized);

            // A row that is the contained root itself (Duplicate) counts, as well as anything
            // below it (Inside).
            var recordUnderContainedRoot =
                recordRelation == SyncRootRelation.Duplicate || recordRelation == SyncRootRelation.Inside;

            if (recordUnderContainedRoot)
            {
                candidates.Add(recordPath);
            }
        }

        return candidates;
    }

    /// <summary>
    /// The operator-facing audit report, readable without any tool. Identical input
    /// always yields identical text — findings keep <see cref="Detect"/>'s
    /// order and the listing is never reordered.
    /// </summary>
    public static string FormatReport(AuditReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        var builder = new StringBuilder();
        builder.AppendLine("VellaTor contamination audit (read-only)");
        builder.AppendLine($"  roots supplied      : {report.RootCount}");
        if (report.RootsNotAudited.Count > 0)
        {
            builder.AppendLine($"  not audited         : {report.RootsNotAudited.Count} (no local state found — never created one to check)");
            foreach (var path in report.RootsNotAudited)
            {
                builder.AppendLine($"    - {path}");
            }
        }

        if (report.Findings.Count == 0)
        {
            builder.AppendLine("  result              : no contamination found");
            return builder.ToString();
        }

        builder.AppendLine($"  result              : CONTAMINATION FOUND — {report.Findings.Count} overlapping root pair(s)");
        foreach (var finding in report.Findings)
        {
            // The Inside arm and the fallback are never produced by Detect, which only emits
            // Duplicate or Nested.
            var relation = finding.Relation switch
            {
                SyncRootRelation.Duplicate => "is registered twice as",
                SyncRootRelation.Nested => "contains",
                SyncRootRelation.Inside => "is inside",
                _ => "overlaps"
            };
            builder.AppendLine();
            builder.AppendLine($"  overlap: {finding.ContainingRoot} {relation} {finding.ContainedRoot}");
            builder.AppendLine($"    origin device     : {finding.OriginDevice.DisplayLabel}");
            // The count always shows the real total; the suffix appears only when fewer rows are
            // listed.
            builder.AppendLine($"    contaminated count: {finding.TotalCount}{(finding.Truncated ? $" (showing first {finding.Records.Count})" : string.Empty)}");
            foreach (var record in finding.Records)
            {
                builder.AppendLine($"      - {record}");
            }

            if (finding.Truncated)
            {
                builder.AppendLine($"      ... {finding.TotalCount - finding.Records.Count} more not shown");
            }
        }

        return builder.ToString();
    }
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaTor.Core.Sync;

/// <summary>
/// One folder's sync status as the agent reports it. The agent prints it as one line,
/// <c>[sync][STATUS] </c> followed by the report as JSON (<see cref="ToLogLine"/>); the launcher
/// reads those lines back with <see cref="TryParse"/>. Counts are never negative; path lists are
/// folder-relative, forward-slash paths and may be cut short (the matching Truncated flag says so).
/// </summary>
public sealed record SyncStatusReport
{
    /// <summary>The marker that starts a status line in the agent's output.</summary>
    public const string LinePrefix = "[sync][STATUS] ";

    /// <summary>Longest status line accepted; anything longer is not parsed.</summary>
    public const int MaxLineLength = 65536;

    /// <summary>At most this many affected paths are kept by <see cref="SanitizeAffectedPaths"/>.</summary>
    public const int MaxAffectedPaths = 200;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        MaxDepth = 16,
    };

    /// <summary>The status-line contract this build writes.</summary>
    public const int ContractVersion = 1;

    /// <summary>The contract version the line was written under (serialized as "v").</summary>
    public int V { get; init; } = ContractVersion;

    public string FolderId { get; init; } = string.Empty;
    public SyncPhase Phase { get; init; }
    public SyncCause Cause { get; init; }
    public DateTimeOffset? ReportedAtUtc { get; init; }

    /// <summary>Identifies the agent process ("device:pid"); reports of one instance are ordered by <see cref="ReportSequence"/>.</summary>
    public string? AgentInstanceId { get; init; }
    public long ReportSequence { get; init; }
    public long AssignmentGeneration { get; init; }

    public IReadOnlyList<SyncStatusIssue>? Issues { get; init; }

    /// <summary>True when <see cref="Issues"/> lists every current issue, not only some.</summary>
    public bool IssuesComplete { get; init; }

    public bool Verified { get; init; }

    public DateTimeOffset? LastVerifiedUtc { get; init; }

    public int FilesDone { get; init; }
    public int FilesTotal { get; init; }
    public long BytesDone { get; init; }
    public long BytesTotal { get; init; }
    public string? CurrentFile { get; init; }
    public double? SpeedBps { get; init; }
    public int QueuedUploads { get; init; }
    public long DiskFreeBytes { get; init; }
    public bool ManifestRestaging { get; init; }

    public int WaitingForDonorFiles { get; init; }
    public IReadOnlyList<string>? WaitingForDonorPaths { get; init; }
    public int DonorWaitHours { get; init; }
    public IReadOnlyList<string>? DonorDeviceNames { get; init; }
    public DonorWaitEvidence DonorEvidence { get; init; }
    public bool KnownDonorNeedsAccess { get; init; }

    public int ConflictDecisionsRequired { get; init; }

    /// <summary>The launcher's name for <see cref="ConflictDecisionsRequired"/>; not written to the line.</summary>
    [JsonIgnore]
    public int Conflicts { get => ConflictDecisionsRequired; init => ConflictDecisionsRequired = value; }

    /// <summary>Digest of the folder's current content, with the file and byte counts it covers; null when not computed.</summary>
    public string? Digest { get; init; }
    public int DigestFiles { get; init; }
    public long DigestBytes { get; init; }
    public int OwnerPendingDecisions { get; init; }
    public int TwoSidedEditConflicts { get; init; }
    public IReadOnlyList<string>? TwoSidedEditPaths { get; init; }
    public int RemoteDeleteDivergences { get; init; }
    public IReadOnlyList<string>? RemoteDeletePaths { get; init; }

    public int IntegrityFailures { get; init; }
    public IReadOnlyList<string>? IntegrityFailurePaths { get; init; }
    public bool IntegrityFailurePathsTruncated { get; init; }
    public IReadOnlyList<string>? IntegrityFailureCauses { get; init; }

    public int UnreadableLocalFiles { get; init; }
    public IReadOnlyList<string>? UnreadableLocalPaths { get; init; }
    public bool UnreadableLocalPathsTruncated { get; init; }

    public int OverRelayLimitFiles { get; init; }
    public IReadOnlyList<string>? OverRelayLimitPaths { get; init; }
    public bool OverRelayLimitPathsTruncated { get; init; }
    public IReadOnlyList<string>? OverRelayLimitUnattributedPaths { get; init; }
    public long RelayUploadLimitBytes { get; init; }

    public int BlockedFiles { get; init; }
    public int FilesInUse { get; init; }

    public int PathCollisions { get; init; }
    public IReadOnlyList<PathCollisionPair>? ManifestPathCollisionPairs { get; init; }
    public IReadOnlyList<string>? IncompatibleInboundPaths { get; init; }
    public int IncompatibleInboundPathCount { get; init; }
    public bool IncompatibleInboundPathsTruncated { get; init; }
    public IReadOnlyList<string>? CaseVariantHeldPaths { get; init; }
    public int CaseVariantHoldCount { get; init; }

    /// <summary>Paths of the local edits counted by <see cref="LocalChangesNotSharedCount"/>.</summary>
    public IReadOnlyList<string>? LocalChangesNotShared { get; init; }
    public int LocalChangesNotSharedCount { get; init; }

    public IReadOnlyList<PeerProgressGap>? PeerProgressGaps { get; init; }
    public IReadOnlyList<string>? MissingPeerDeviceIds { get; init; }
    public bool FleetCoverageIncomplete { get; init; }

    public int ExcludedItems { get; init; }
    public string? ExcludedSummary { get; init; }
    public int PeerExcludedItems { get; init; }

    /// <summary>The status line the agent prints: <see cref="LinePrefix"/> then the report as one-line JSON.</summary>
    public string ToLogLine() => LinePrefix + JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Reads a status line (the prefix may follow other text, such as a timestamp). Returns false
    /// for any other line, malformed or oversized JSON, a report without a folder id, or negative
    /// counts; never throws.
    /// </summary>
    public static bool TryParse(string? line, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SyncStatusReport? report)
    {
        report = null;
        if (string.IsNullOrEmpty(line) || line.Length > MaxLineLength) return false;
        var start = line.IndexOf(LinePrefix, StringComparison.Ordinal);
        if (start < 0) return false;
        var json = line.AsSpan(start + LinePrefix.Length).Trim();
        if (json.IsEmpty || json[0] != '{') return false;
        try
        {
            var parsed = JsonSerializer.Deserialize<SyncStatusReport>(json, Json);
            if (parsed is null || string.IsNullOrWhiteSpace(parsed.FolderId) || HasNegativeCount(parsed)) return false;
            report = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps the reported paths that are safe to show: folder-relative, non-empty, without "." or
    /// ".." segments, rooted forms or control characters, with slashes unified and duplicates
    /// dropped, at most <see cref="MaxAffectedPaths"/>. A backslash is a separator on Windows but a
    /// file-name character elsewhere; unless <paramref name="allowAmbiguousRelativePaths"/> is set,
    /// a path holding one is dropped rather than guessed.
    /// </summary>
    public static IReadOnlyList<string> SanitizeAffectedPaths(IEnumerable<string?>? paths, bool allowAmbiguousRelativePaths)
    {
        if (paths is null) return Array.Empty<string>();
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in paths)
        {
            if (result.Count >= MaxAffectedPaths) break;
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var path = raw.Trim();
            if (path.Contains('\\'))
            {
                if (!allowAmbiguousRelativePaths) continue;
            }
            else
            {
                path = path.Replace('\\', '/');
            }
            if (path.StartsWith('/') || path.Contains(':') || path.Any(char.IsControl)) continue;
            var segments = path.Split('/');
            if (segments.Any(segment => segment.Length == 0 || segment is "." or "..")) continue;
            if (seen.Add(path)) result.Add(path);
        }
        return result;
    }

    /// <summary>
    /// The same sanitizing for callers that name the flag <paramref name="caseInsensitiveOnly"/>;
    /// it is set off Windows, where a backslash is a file-name character.
    /// </summary>
    public static IReadOnlyList<string> SanitizeAffectedPaths(IReadOnlyCollection<string?>? paths, bool caseInsensitiveOnly)
        => SanitizeAffectedPaths((IEnumerable<string?>?)paths, allowAmbiguousRelativePaths: caseInsensitiveOnly);

    private static bool HasNegativeCount(SyncStatusReport r) =>
        r.FilesDone < 0 || r.FilesTotal < 0 || r.BytesDone < 0 || r.BytesTotal < 0 || r.QueuedUploads < 0 ||
        r.WaitingForDonorFiles < 0 || r.ConflictDecisionsRequired < 0 || r.OwnerPendingDecisions < 0 ||
        r.IntegrityFailures < 0 || r.UnreadableLocalFiles < 0 || r.OverRelayLimitFiles < 0 ||
        r.BlockedFiles < 0 || r.FilesInUse < 0 || r.PathCollisions < 0 || r.LocalChangesNotSharedCount < 0 ||
        r.ExcludedItems < 0 || r.PeerExcludedItems < 0 || r.ReportSequence < 0 || r.AssignmentGeneration < 0;
}

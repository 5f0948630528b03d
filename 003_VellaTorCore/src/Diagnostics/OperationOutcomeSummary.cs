/*
 * Immutable record pairing an operation's outcome and last stage with its first and last report
 * times and report counts.
 */
namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Being a positional record, equality compares every value, so summaries differing only in
/// ReportCount are unequal.
/// </summary>
public sealed record OperationOutcomeSummary(
    string EpisodeId,
    string OperationId,
    OperationKind OperationKind,
    OperationOutcomeState Outcome,
    OperationStage LastStage,
    string? ReasonCode,
    DateTimeOffset FirstSeenAtUtc,
    DateTimeOffset LastSeenAtUtc,
    long LastReportSequence,
    int ReportCount,
    bool SummaryOnly,
    string? DetectorCode);

/*
 * Holds one immutable diagnosis of a folder's status: explanatory text, optional timing, evidence,
 * actions, issues and the row, tooltip and accessibility strings. Being a record with required
 * init properties, every non-nullable member except NameProblems and CanAcknowledge must be set at
 * creation, and changed copies come from with expressions.
 */
using System;
using System.Collections.Generic;

namespace VellaTor.Launcher.Cross.State;

public sealed record FolderStatusDiagnosis
{
    public required string Code { get; init; }
    public required FolderStatusSeverity Severity { get; init; }
    public required FolderStatusTone Tone { get; init; }
    public required string Headline { get; init; }
    public required string WhatHappened { get; init; }
    public required string Why { get; init; }
    public required string DataSafety { get; init; }
    public required string AutomaticRecovery { get; init; }
    /// <summary>
    /// These three timestamps are not required and stay null unless an initializer sets them.
    /// </summary>
    public DateTimeOffset? LastAttemptUtc { get; init; }
    public DateTimeOffset? NextRetryUtc { get; init; }
    public DateTimeOffset? DecisionDeadlineUtc { get; init; }
    public required string ResolvedWhen { get; init; }
    public required IReadOnlyList<FolderStatusEvidenceRow> EvidenceRows { get; init; }
    /// <summary>
    /// PrimaryAction may be left null, while SecondaryActions must be supplied even when empty.
    /// </summary>
    public FolderStatusAction? PrimaryAction { get; init; }
    public required IReadOnlyList<FolderStatusAction> SecondaryActions { get; init; }
    public required IReadOnlyList<FolderStatusIssue> SecondaryIssues { get; init; }
    public required IReadOnlyList<string> AffectedItems { get; init; }
    /// <summary>
    /// Internal and not required; defaults to an empty array, so it is empty rather than null when
    /// initializers omit it.
    /// </summary>
    internal IReadOnlyList<FolderNameProblem> NameProblems { get; init; } = Array.Empty<FolderNameProblem>();
    public bool CanAcknowledge { get; init; }
    public required string TechnicalDetails { get; init; }
    public required FolderStatusEvidenceFreshness EvidenceFreshness { get; init; }
    public required string RowText { get; init; }
    public required string Tooltip { get; init; }
    public required string AccessibilityText { get; init; }
    public string? HomeReason { get; init; }
}

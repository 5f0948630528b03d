using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.State;

/// <summary>One status issue: its code, summary and an optional action.</summary>
public sealed record FolderStatusIssue(
    string Code,
    string Summary,
    FolderStatusAction Action = null);

/// <summary>
/// When IsEnabled is false, UnavailableReason may carry the text shown instead; it is optional and
/// defaults to null.
/// </summary>
public sealed record FolderStatusAction(
    FolderStatusActionId Id, string Label, bool IsEnabled, string UnavailableReason = null);

/// <summary>One label/value pair of status evidence.</summary>
public sealed record FolderStatusEvidenceRow(string Label, string Value);

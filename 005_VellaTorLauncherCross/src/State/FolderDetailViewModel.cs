/*
 * Builds the folder detail page from a single FolderStatusDiagnosis. FromStatus classifies a
 * SyncStatusReport into a row kind, maps that kind to a sync state and has the shared projector
 * produce the diagnosis. FromDiagnosis then adds the progress lines (current file, remaining,
 * completed) from the report. Most text properties only forward diagnosis fields, and the conflict
 * and local-change texts are empty unless their codes are present. Actions joins the primary,
 * per-issue and secondary actions, keeping one per Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.State
{
    /// <summary>Folder detail page rendered from one shared diagnosis.</summary>
    public sealed class FolderDetailViewModel
    {
        /// <summary>
        /// Overlays the displayed progress on the report; totals never fall below the done counts.
        /// </summary>
        internal static SyncStatusReport WithDisplayedProgress(
            SyncStatusReport report, FolderTransferProgress progress) =>
            report with
            {
                BytesDone = progress.BytesDone,
                BytesTotal = Math.Max(progress.BytesPlanned, progress.BytesDone),
                FilesDone = progress.FilesDone,
                FilesTotal = Math.Max(progress.FilesPlanned, progress.FilesDone),
            };

        public required FolderStatusDiagnosis Diagnosis { get; init; }

        /// <summary>
        /// Info uses the generic information label, while any other severity looks up a key made
        /// from its enum name, so a severity named X reads FolderDiagnosis_Severity_X.
        /// </summary>
        public string SeverityText =>
            Diagnosis.Severity != FolderStatusSeverity.Info
                ? Loc.T($"FolderDiagnosis_Severity_{Diagnosis.Severity}")
                : Loc.T("Notify_Label_Information");
        public string Headline => Diagnosis.Headline;
        public string WhatHappened => Diagnosis.WhatHappened;
        public string Why => Diagnosis.Why;
        public string DataSafety => Diagnosis.DataSafety;
        public string AutomaticRecovery => Diagnosis.AutomaticRecovery;
        public string ResolvedWhen => Diagnosis.ResolvedWhen;
        public bool HasEvidence => Diagnosis.EvidenceRows.Count > 0;
        /// <summary>
        /// One "Label: Value" line per row; no rows give an empty string.
        /// </summary>
        public string Evidence => string.Join(
            Environment.NewLine,
            Diagnosis.EvidenceRows.Select(row => row.Label + ": " + row.Value));
        public bool HasSecondaryIssues => Diagnosis.SecondaryIssues.Count > 0;
        public string SecondaryIssues => string.Join(
            Environment.NewLine,
            Diagnosis.SecondaryIssues.Select(issue => "• " + issue.Summary));
        public bool HasAffectedItems => Diagnosis.AffectedItems.Count > 0;
        public string AffectedItems => string.Join(
            Environment.NewLine,
            Diagnosis.AffectedItems.Select(item => "• " + item));
        /// <summary>
        /// Built again on every read. GroupBy keeps groups in the order each Id first appears, and
        /// First picks the earliest action, so when Ids repeat the primary action wins over issue
        /// actions, which win over secondary ones.
        /// </summary>
        public IReadOnlyList<FolderStatusAction> Actions =>
            [.. EnumerateActions()
                .GroupBy(action => action.Id)
                .Select(group => group.First())];
        public string TechnicalDetails => Diagnosis.TechnicalDetails;

        // Compatibility aliases for the page's existing bindings.
        public bool HasIssues => Diagnosis.SecondaryIssues.Count > 0;
        public string Issues => SecondaryIssues;
        /// <summary>
        /// True only for these six diagnosis codes; secondary issues are not checked.
        /// </summary>
        public bool HasBlockedFiles =>
            Diagnosis.Code is "folder.disk_full" or "folder.root_missing" or
                "folder.quota" or "folder.file_in_use" or "folder.path_collision" or
                "folder.unknown";
        public string BlockedExplanation => HasBlockedFiles ? Diagnosis.Why : string.Empty;
        /// <summary>
        /// Set by either the main code or any secondary issue with the conflicts code.
        /// </summary>
        public bool HasConflicts =>
            Diagnosis.Code == "folder.conflicts"
            || Diagnosis.SecondaryIssues.Any(issue => issue.Code == "secondary.conflicts");
        public string ConflictExplanation => HasConflicts ? Diagnosis.DataSafety : string.Empty;
        /// <summary>
        /// The label of the first ShowConflictCopies action after duplicates are removed, or empty
        /// when there is none.
        /// </summary>
        public string ReviewConflictsText =>
            Actions.FirstOrDefault(action => action.Id == FolderStatusActionId.ShowConflictCopies)
                ?.Label ?? string.Empty;
        public bool HasLocalChangesNotShared =>
            Diagnosis.Code == "folder.local_changes_not_shared"
            || Diagnosis.SecondaryIssues.Any(issue => issue.Code == "secondary.local_changes");
        public string LocalChangesNotSharedExplanation =>
            HasLocalChangesNotShared ? Diagnosis.Why : string.Empty;
        /// <summary>
        /// Uses the whole bulleted AffectedItems list, not just the local-change files.
        /// </summary>
        public string LocalChangesNotSharedFiles =>
            HasLocalChangesNotShared ? AffectedItems : string.Empty;
        public string RevealLocalChangeText =>
            Actions.FirstOrDefault(action => action.Id == FolderStatusActionId.ReviewLocalChanges)
                ?.Label ?? string.Empty;
        /// <summary>
        /// Filled only by FromDiagnosis. The early return for not-synced folders leaves all three
        /// Has flags false, so IsQuiet holds and the headline is shown.
        /// </summary>
        public string Title { get; init; } = String.Empty;
        public bool HasNowTransferring   { get; init; }
        /// <summary>The human current-file sentence, set only while transferring.</summary>
        public string NowTransferring    { get; init; } = String.Empty;
        public bool HasRemaining         { get; init; }
        public string Remaining          { get; init; } = String.Empty;
        public bool HasCompleted         { get; init; }
        public string Completed          { get; init; } = String.Empty;

        /// <summary>True when there is nothing to show — drives the "everything synced" page.</summary>
        public bool IsQuiet => !HasNowTransferring && !HasRemaining && !HasCompleted;

        /// <summary>The quiet page shows the diagnosis headline.</summary>
        public string QuietText => Headline;

        /// <summary>
        /// Classifies the report into a row kind, projects the shared diagnosis for it and
        /// renders that diagnosis.
        /// </summary>
        public static FolderDetailViewModel FromStatus(
            string title, SyncStatusReport r, string? quietTextOverride = null)
        {
            // Classifies with both flags false; the report alone decides the row kind.
            var kind = FolderPresentationReducer.ClassifyStatusRow(r, false, false);
            var state = StateForRow(kind);
            // The agent is always reported as running here, and the quiet-text override reaches
            // the page only as refinement evidence inside the diagnosis.
            var diagnosis = FolderStatusDiagnosisProjector.Project(new FolderStatusDiagnosisSnapshot
            {
                State = state,
                RowKind = kind,
                Report = r,
                AgentRunning = true,
                RefinementEvidence = quietTextOverride,
                AppVersion = AppShell.GetDisplayVersion()
            });
            return FromDiagnosis(title, r, diagnosis);
        }

        /// <summary>
        /// Render the one diagnosis produced by the shared projector. Progress and quiet text
        /// may remain visible as evidence; recommendations and technical facts live in the
        /// diagnosis and are not re-derived here.
        /// </summary>
        public static FolderDetailViewModel FromDiagnosis(
            string title, SyncStatusReport r, FolderStatusDiagnosis diagnosis)
        {
            // These two codes mean there is no local sync to report, so no progress lines are
            // built.
            if (diagnosis.Code is "folder.not_synced_here" or "folder.voluntary_leave")
            {
                return new FolderDetailViewModel { Title = title, Diagnosis = diagnosis };
            }

            // The current-file line needs both a non-blank name and a transferring or retrying
            // phase; a name left over in another phase is not shown.
            var hasCurrent = !String.IsNullOrWhiteSpace(r.CurrentFile)
                          && r.Phase is SyncPhase.Transferring or SyncPhase.RetryingTransfer;
            // 250 of 1000 bytes gives 25; a zero total gives 0; the clamp turns an overshoot such
            // as 1200 of 1000 into 100.
            var pct = r.BytesTotal > 0
                ? (int)Math.Clamp(r.BytesDone * 100.0 / r.BytesTotal, 0, 100)
                : 0;
            var current = hasCurrent
                ? Loc.TF(
                    "Detail_NowTransferring_Line",
                    r.CurrentFile, pct,
                    LauncherHelpers.FormatSize((long?)r.SpeedBps) + "/s")
                : String.Empty;

            // Done counts above their totals would go negative, so each remainder is floored at
            // zero; a negative donor count is floored the same way.
            var remainingFiles = Math.Max(0, r.FilesTotal - r.FilesDone);
            var remainingBytes = Math.Max(0L, r.BytesTotal - r.BytesDone);
            var donors = Math.Max(0, r.WaitingForDonorFiles);
            // Queued uploads alone are enough to show the remaining section, even when no files or
            // bytes are left.
            var hasRemaining = remainingFiles > 0 || remainingBytes > 0 || r.QueuedUploads > 0
                || donors > 0;
            var remaining = string.Empty;
            if (hasRemaining)
            {
                // Prefer the donor phrasing; when other files also remain, keep the donor
                // line and append the count.
                remaining = donors > 0
                    ? Loc.TP("Detail_Remaining_Donor", donors)
                    : Loc.TF("Detail_Remaining_Line", remainingFiles.ToString("N0"),
                        LauncherHelpers.FormatSize(remainingBytes));
                // With 2 donor files and 3 other files left, the line reads as the donor text,
                // then " · ", then the file-and-size text.
                if (donors > 0 && (remainingFiles > 0 || remainingBytes > 0))
                    remaining += " · " + Loc.TF("Detail_Remaining_Line",
                        remainingFiles.ToString("N0"),
                        LauncherHelpers.FormatSize(remainingBytes));
                // Queued uploads always come last, after any donor or file text.
                if (r.QueuedUploads > 0)
                    remaining += " · " + Loc.TF("Detail_Remaining_Uploads",
                        r.QueuedUploads.ToString("N0"));
            }
            var hasCompleted = r.FilesDone > 0;
            // The denominator is at least the done count, so 12 done of a stale total of 10 reads
            // 12 of 12.
            var completed = hasCompleted
                ? Loc.TF("Detail_Completed_Line", r.FilesDone.ToString("N0"),
                    Math.Max(r.FilesDone, r.FilesTotal).ToString("N0"))
                : String.Empty;

            return new FolderDetailViewModel
            {
                Title = title,
                Diagnosis = diagnosis,
                HasNowTransferring = hasCurrent,
                NowTransferring = current,
                HasRemaining = hasRemaining,
                Remaining = remaining,
                HasCompleted = hasCompleted,
                Completed = completed
            };
        }

        /// <summary>
        /// Order matters to Actions: the primary action first, then each secondary issue's action,
        /// then the standalone secondary actions.
        /// </summary>
        private IEnumerable<FolderStatusAction> EnumerateActions()
        {
            if (Diagnosis.PrimaryAction is { } primary)
                yield return primary;
            foreach (var issue in Diagnosis.SecondaryIssues)
            {
                if (issue.Action is { } issueAction)
                    yield return issueAction;
            }
            foreach (var secondary in Diagnosis.SecondaryActions)
                yield return secondary;
        }

        /// <summary>
        /// Rate limiting counts as Syncing, and a missing key as Pending. Any row kind not named
        /// here, including error kinds, maps to Error.
        /// </summary>
        private static FolderSyncState StateForRow(FolderRowKind kind) => kind switch
        {
            FolderRowKind.Syncing or FolderRowKind.Preparing => FolderSyncState.Syncing,
            FolderRowKind.UpToDate or FolderRowKind.UpToDateVerified => FolderSyncState.InSync,
            FolderRowKind.Checking => FolderSyncState.Checking,
            FolderRowKind.WaitingServer => FolderSyncState.Offline,
            FolderRowKind.FolderKeyUnavailable or FolderRowKind.WaitingPeer or FolderRowKind.WaitingFileInUse
                or FolderRowKind.WaitingUploadsHeld or FolderRowKind.WaitingDonor => FolderSyncState.Pending,
            FolderRowKind.WaitingRateLimited => FolderSyncState.Syncing,
            FolderRowKind.NoSubscriber => FolderSyncState.NoDevices,
            _ => FolderSyncState.Error
        };
    }
}

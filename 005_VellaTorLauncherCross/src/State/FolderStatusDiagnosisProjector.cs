/*
 * Turns one FolderStatusDiagnosisSnapshot into a complete FolderStatusDiagnosis: headline, reason
 * texts, actions, evidence rows, secondary issues, affected paths and a technical block for copied
 * diagnostics. Project is the entry point. It first works out how fresh the structured report is,
 * then applies an ordered chain of overrides: local conditions, not-synced-here scope, resting
 * device facts, expired deadlines, recent legacy signals, owner choices and stale rows. Whatever
 * is left falls through to the row-kind or state projection. ProjectRow and ProjectState hand some
 * cases to each other, and every path ends in Create, which assembles the final record from the
 * snapshot and the caller's texts.
 */
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using static VellaTor.Launcher.Cross.MainWindow;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// Static and stateless. Every input, including the current time NowUtc, arrives in the snapshot,
/// so the same snapshot and the same localized text always give the same diagnosis.
/// </summary>
internal static class FolderStatusDiagnosisProjector
{
    /// <summary>
    /// These fourteen states are exactly the ones ProjectState switches on. Any other
    /// FolderSyncState value reaches ProjectState's discard arm and becomes folder.unknown.
    /// </summary>
    internal static readonly IReadOnlySet<FolderSyncState> SupportedStates = new HashSet<FolderSyncState>
    {
        FolderSyncState.Idle,
        FolderSyncState.Checking,
        FolderSyncState.Connected,
        FolderSyncState.InitialSyncStalled,
        FolderSyncState.InSync,
        FolderSyncState.Syncing,
        FolderSyncState.Pending,
        FolderSyncState.NoDevices,
        FolderSyncState.NotSyncedHere,
        FolderSyncState.NoLongerShared,
        FolderSyncState.AgentNotRunning,
        FolderSyncState.Paused,
        FolderSyncState.Offline,
        FolderSyncState.Error
    };

    /// <summary>
    /// These thirty row kinds each have their own arm in ProjectRow. Any other value reaches the
    /// discard arm there and is projected as folder.unknown.
    /// </summary>
    internal static readonly IReadOnlySet<FolderRowKind> SupportedRowKinds = new HashSet<FolderRowKind>
    {
        FolderRowKind.RestingUnchanged,
        FolderRowKind.Syncing,
        FolderRowKind.Preparing,
        FolderRowKind.UpToDate,
        FolderRowKind.UpToDateVerified,
        FolderRowKind.Checking,
        FolderRowKind.Backfill,
        FolderRowKind.DiskFull,
        FolderRowKind.RootMissing,
        FolderRowKind.SignedOut,
        FolderRowKind.Quota,
        FolderRowKind.LocalFolderUnreadable,
        FolderRowKind.FolderNotWritable,
        FolderRowKind.JoinedNotSyncing,
        FolderRowKind.FolderKeyUnavailable,
        FolderRowKind.LocalDivergence,
        FolderRowKind.PathCollision,
        FolderRowKind.LocalChangesNotShared,
        FolderRowKind.Conflicts,
        FolderRowKind.WaitingServer,
        FolderRowKind.WaitingPeer,
        FolderRowKind.WaitingRateLimited,
        FolderRowKind.WaitingFileInUse,
        FolderRowKind.WaitingUploadsHeld,
        FolderRowKind.DownloadIntegrityFailure,
        FolderRowKind.BlockedGeneric,
        FolderRowKind.NoSubscriber,
        FolderRowKind.WaitingDonor,
        FolderRowKind.StrandedNoDonor,
        FolderRowKind.FileOverRelayLimit
    };

    /// <summary>
    /// Causes only refine a projection chosen by row kind or state. They feed the NoDevices split
    /// in ProjectState, owner-choice detection in Project, the peer codes and wording, and the
    /// counter fallbacks in SecondaryIssues.
    /// </summary>
    internal static readonly IReadOnlySet<SyncCause> SupportedCauses = new HashSet<SyncCause>
    {
        SyncCause.Unknown,
        SyncCause.UpToDate,
        SyncCause.Syncing,
        SyncCause.PeerOffline,
        SyncCause.PeerSyncing,
        SyncCause.AgentOffline,
        SyncCause.ServerUnreachable,
        SyncCause.RateLimited,
        SyncCause.DiskFull,
        SyncCause.FileInUse,
        SyncCause.RootMissing,
        SyncCause.SignedOut,
        SyncCause.QuotaExceeded,
        SyncCause.Conflicts,
        SyncCause.PermanentlyFailed,
        SyncCause.PathCollision,
        SyncCause.LocalChangesNotShared,
        SyncCause.NoSubscriber,
        SyncCause.LocalFolderUnreadable,
        SyncCause.FileOverRelayLimit,
        SyncCause.PeerStatusUnknown,
        SyncCause.FolderNotWritable,
        SyncCause.LocalDivergence,
        SyncCause.FolderKeyUnavailable
    };

    /// <summary>
    /// Any value other than None makes Project return before every other rule. Each of the six
    /// non-None values has its own case in ProjectLocalCondition.
    /// </summary>
    internal static readonly IReadOnlySet<FolderStatusLocalCondition> SupportedLocalConditions = new HashSet<FolderStatusLocalCondition>
    {
        FolderStatusLocalCondition.None,
        FolderStatusLocalCondition.AccessRevoked,
        FolderStatusLocalCondition.VoluntaryLeave,
        FolderStatusLocalCondition.RootOverlap,
        FolderStatusLocalCondition.RootOverlapRestartRequired,
        FolderStatusLocalCondition.RootBindingRefused,
        FolderStatusLocalCondition.AgentObservationsIncomplete
    };

    /// <summary>
    /// These signals are consulted only when the structured report is not Current and
    /// IsLegacyCurrent confirms the signal was observed within the freshness window.
    /// </summary>
    internal static readonly IReadOnlySet<FolderStatusSignal> SupportedLegacySignals = new HashSet<FolderStatusSignal>
    {
        FolderStatusSignal.None,
        FolderStatusSignal.Progress,
        FolderStatusSignal.RootMissing,
        FolderStatusSignal.CloudPlaceholder,
        FolderStatusSignal.Failure,
        FolderStatusSignal.Deferred,
        FolderStatusSignal.DiskFull
    };

    /// <summary>
    /// This is the only diagnosis code held in a named internal constant. Every other code in this
    /// class is an inline string literal, and several of them are matched by exact text in Create
    /// and ToneFor.
    /// </summary>
    internal const string FolderKeyUnavailableCode = "folder.key_unavailable";

    /// <summary>
    /// Rule order is the contract: each early return hides every rule below it, so reordering
    /// changes which diagnosis wins. For example, an AccessRevoked local condition beats a fresh
    /// Syncing report because the local-condition test runs first. Likewise an expired sync-check
    /// deadline beats a current PathCollision row because the timeout test comes before the row
    /// projection.
    /// </summary>
    internal static FolderStatusDiagnosis Project(FolderStatusDiagnosisSnapshot snapshot)
    {
        // Freshness is computed once, from the snapshot as it arrived. Later rewrites, such as the
        // PathCollision substitution, do not recompute it, and it is passed unchanged to most
        // projections below.
        var structuredFreshness = StructuredFreshness(snapshot);
        // Local conditions outrank every report fact, deadline and legacy signal. The report is
        // not even consulted before this test.
        if (snapshot.LocalCondition != FolderStatusLocalCondition.None)
        {
            return ProjectLocalCondition(snapshot, structuredFreshness);
        }

        // Either the flag or the state is enough. The rewrite clears the report and the legacy
        // signal and forces Unavailable freshness, so Create emits no secondary issues, affected
        // paths or name problems for a folder whose scope excludes this device.
        if (snapshot.NotSyncedHere || snapshot.State == FolderSyncState.NotSyncedHere)
        {
            // Scope belongs to People and Devices; a current row cannot punch through it.
            return ProjectState(snapshot with
            {
                State = FolderSyncState.NotSyncedHere,
                RowKind = FolderRowKind.RestingUnchanged,
                Report = null,
                ReportReceivedUtc = null,
                LegacySignal = FolderStatusSignal.None,
                LegacySignalObservedUtc = null
            }, FolderStatusEvidenceFreshness.Unavailable);
        }

        // States that FolderPresentationReducer classifies as resting device facts are projected
        // straight from State. A row kind in the snapshot cannot override them.
        if (FolderPresentationReducer.IsDeviceFactRestingState(snapshot.State))
        {
            return ProjectState(snapshot, structuredFreshness);
        }

        // A Connected folder whose initial-sync deadline has been reached (NowUtc at or after it)
        // is shown as InitialSyncStalled instead of connected-unverified. A null deadline never
        // expires, so Connected without a deadline stays connected.
        if (snapshot.State == FolderSyncState.Connected && IsExpired(snapshot.InitialSyncDeadlineUtc, snapshot.NowUtc))
        {
            return ProjectState(snapshot with
            {
                State = FolderSyncState.InitialSyncStalled
            }, structuredFreshness);
        }

        // A recent legacy signal stands in only when structured evidence is Stale or Unavailable.
        // A Current report always outranks it at this point.
        if (structuredFreshness != FolderStatusEvidenceFreshness.Current && IsLegacyCurrent(snapshot))
        {
            return ProjectLegacy(snapshot);
        }

        // A current Checking row whose report names neither a cause nor a phase, but counts owner
        // pending decisions, is read as waiting on an owner's choice. Example: Cause Unknown,
        // Phase Unknown and OwnerPendingDecisions 2 give folder.owner_choice with the count in the
        // headline.
        if (structuredFreshness == FolderStatusEvidenceFreshness.Current &&
            snapshot.RowKind == FolderRowKind.Checking &&
            snapshot.Report is { Cause: SyncCause.Unknown, Phase: SyncPhase.Unknown } report &&
            report.OwnerPendingDecisions > 0)
        {
            // Create recognizes this exact code in two places. It ignores the sync-check deadline
            // when picking DecisionDeadlineUtc, and it drops the secondary.owner_pending_decisions
            // issue, which would only repeat this headline.
            return Create(snapshot, structuredFreshness,
                "folder.owner_choice", FolderStatusSeverity.Choice,
                Loc.TP("Detail_Issues_OwnerPendingDecisions", report.OwnerPendingDecisions),
                Loc.T("FolderDiagnosis_What_Choice"),
                Loc.T("FolderDiagnosis_Why_OwnerChoice"),
                Loc.T("FolderDiagnosis_Data_Preserved"),
                Loc.T("FolderDiagnosis_Auto_None"),
                Loc.T("FolderDiagnosis_Resolved_OwnerChoice"),
                Action(FolderStatusActionId.OpenDevices),
                [Action(FolderStatusActionId.CopyDiagnostics)]);
        }

        // An expired sync-check deadline overrides the row even when evidence is Current, and the
        // result always reports Stale freshness. The rule runs before the Checking and stale-row
        // rules, so its code takes priority over theirs.
        if (IsExpired(snapshot.SyncCheckDeadlineUtc, snapshot.NowUtc))
        {
            return Unknown(snapshot, FolderStatusEvidenceFreshness.Stale, "folder.sync_check_timed_out");
        }

        // A Checking row is abandoned once structured evidence goes Stale or its own checking
        // deadline is reached. Freshness passes through unchanged, so an Unavailable report with
        // an expired deadline stays Unavailable in the result.
        if (snapshot.RowKind == FolderRowKind.Checking &&
            (structuredFreshness == FolderStatusEvidenceFreshness.Stale ||
             IsExpired(snapshot.CheckingDeadlineUtc, snapshot.NowUtc)))
        {
            return Unknown(snapshot, structuredFreshness, "folder.checking_timed_out");
        }

        // With current evidence, local-changes and donor rows are rewritten to PathCollision
        // whenever the report yields name problems. That way the PathCollision arm offers
        // ReviewNameProblems as the primary action. Only RowKind changes, and the rewritten
        // snapshot continues through the remaining checks.
        if (structuredFreshness == FolderStatusEvidenceFreshness.Current &&
            snapshot.RowKind is FolderRowKind.LocalChangesNotShared or
                FolderRowKind.WaitingDonor or FolderRowKind.StrandedNoDonor &&
            FolderNameProblem.FromReport(snapshot.Report).Count > 0)
        {
            snapshot = snapshot with { RowKind = FolderRowKind.PathCollision };
        }

        // Progress and healthy rows backed by stale evidence are not presented as current. The row
        // is projected once to get its headline, then replaced by folder.status_stale, with the
        // last-known format wrapped around that headline. All other fields, including Why, come
        // from Unknown.
        if (structuredFreshness == FolderStatusEvidenceFreshness.Stale &&
            snapshot.RowKind is FolderRowKind.Syncing or FolderRowKind.Preparing or
                FolderRowKind.UpToDate or FolderRowKind.UpToDateVerified or FolderRowKind.Backfill)
        {
            // This projection is used only for its headline text. The rest of the diagnosis it
            // builds is discarded.
            var lastKnown = ProjectRow(snapshot, structuredFreshness).Headline;
            var staleHeadline = Loc.TF("Invitations_LastKnownFmt", lastKnown);
            return Unknown(snapshot, structuredFreshness, "folder.status_stale") with
            {
                Headline = staleHeadline,
                RowText = staleHeadline
            };
        }

        // Whatever survives the rules above is projected by row kind. The exception is
        // RestingUnchanged, which means the row adds nothing, so the folder state decides instead.
        return snapshot.RowKind == FolderRowKind.RestingUnchanged
            ? ProjectState(snapshot, structuredFreshness)
            : ProjectRow(snapshot, structuredFreshness);
    }

    /// <summary>
    /// Each row kind maps to a fixed code, severity, headline, reason texts and a primary action
    /// plus secondary actions. Most arms re-set RowKind on the snapshot before Create. Create reads
    /// snapshot.RowKind to decide which secondary issues would repeat the primary problem and to
    /// write the row line of the technical block.
    /// </summary>
    private static FolderStatusDiagnosis ProjectRow(
        FolderStatusDiagnosisSnapshot snapshot,
        FolderStatusEvidenceFreshness freshness)
    {
        // A missing report becomes an empty SyncStatusReport, so the arms can read counters and
        // paths without null checks. Create still receives the snapshot's own report, so a null
        // report still yields no secondary issues and no affected paths.
        var report = snapshot.Report ?? new SyncStatusReport();
        // Checking's decision deadline is the sync-check deadline, else the checking deadline,
        // else receipt time plus the freshness window. FolderKeyUnavailable is Waiting without a
        // never-offered label and Attention with one, and sets HomeReason only with a label.
        // PathCollision offers name review only for current evidence with name problems.
        // WaitingFileInUse reports the larger of FilesInUse and BlockedFiles, e.g. 2 and 5 give 5.
        return snapshot.RowKind switch
        {
            FolderRowKind.Syncing => Create(snapshot with { RowKind = FolderRowKind.Syncing }, freshness,
                "folder.syncing", FolderStatusSeverity.Progress,
                HeadlineForPhase(report.Phase),
                Loc.T("FolderDiagnosis_What_Progress"),
                Loc.T("FolderDiagnosis_Why_Transfer"),
                Loc.T("FolderDiagnosis_Data_Waiting"),
                Loc.T("FolderDiagnosis_Auto_Transfer"),
                Loc.T("FolderDiagnosis_Resolved_Transfer"),
                Action(FolderStatusActionId.OpenFolder),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.Preparing => Create(snapshot with { RowKind = FolderRowKind.Preparing }, freshness,
                "folder.preparing", FolderStatusSeverity.Progress,
                Loc.T(report.ManifestRestaging ? "FolderDiagnosis_ManifestRepair_Headline" : "Dash_State_Scanning"),
                Loc.T("FolderDiagnosis_What_Progress"),
                Loc.T(report.ManifestRestaging
                    ? "FolderDiagnosis_ManifestRepair_Why"
                    : "FolderDiagnosis_Why_Scan"),
                Loc.T("FolderDiagnosis_Data_Safe"),
                Loc.T("FolderDiagnosis_Auto_Checking"),
                Loc.T("FolderDiagnosis_Resolved_Checking"),
                Action(FolderStatusActionId.OpenFolder),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.UpToDate => Healthy(snapshot, freshness, verified: false),
            FolderRowKind.UpToDateVerified => Healthy(snapshot, freshness, verified: true),
            FolderRowKind.Checking => Create(snapshot with { RowKind = FolderRowKind.Checking }, freshness,
                "folder.checking", FolderStatusSeverity.Progress,
                Loc.T("FolderDiagnosis_Headline_Checking"),
                Loc.T("FolderDiagnosis_What_Checking"),
                Loc.T("FolderDiagnosis_Why_Checking"),
                Loc.T("FolderDiagnosis_Data_Safe"),
                Loc.T("FolderDiagnosis_Auto_Checking"),
                Loc.T("FolderDiagnosis_Resolved_Checking"),
                Action(FolderStatusActionId.CheckAgain),
                [Action(FolderStatusActionId.CopyDiagnostics)],
                snapshot.SyncCheckDeadlineUtc ?? snapshot.CheckingDeadlineUtc ??
                (snapshot.ReportReceivedUtc is { } received
                    ? received + FolderPresentationReducer.StatusReportFreshnessWindow
                    : null)),
            FolderRowKind.Backfill => Create(snapshot with { RowKind = FolderRowKind.Backfill }, freshness,
                "folder.backfill", FolderStatusSeverity.Attention,
                Loc.T("FolderDiagnosis_Headline_Backfill"),
                Loc.T("FolderDiagnosis_What_Attention"),
                Loc.TF("Dash_Attention_Backfill", report.FilesDone, report.FilesTotal),
                Loc.T("FolderDiagnosis_Data_Waiting"),
                Loc.T("FolderDiagnosis_Auto_Retry"),
                Loc.T("FolderDiagnosis_Resolved_Backfill"),
                Disabled(FolderStatusActionId.OpenRecovery),
                [Action(FolderStatusActionId.OpenFolder), Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.DiskFull => Create(snapshot with { RowKind = FolderRowKind.DiskFull }, freshness,
                "folder.disk_full", FolderStatusSeverity.Attention,
                Loc.T("Dash_State_DiskFull"),
                Loc.T("FolderDiagnosis_What_Attention"),
                Loc.T("Dash_Attention_DiskFull"),
                Loc.T("FolderDiagnosis_Data_Safe"),
                Loc.T("FolderDiagnosis_Auto_Retry"),
                Loc.T("FolderDiagnosis_Resolved_Disk"),
                Action(FolderStatusActionId.OpenFolder),
                [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.RootMissing => Create(snapshot with { RowKind = FolderRowKind.RootMissing }, freshness,
                "folder.root_missing", FolderStatusSeverity.Attention,
                Loc.T("Main_StatusFolderDeleted"),
                Loc.T("FolderDiagnosis_What_Attention"),
                Loc.T("Dash_Attention_RootMissing"),
                Loc.T("FolderDiagnosis_Data_Local"),
                Loc.T("FolderDiagnosis_Auto_None"),
                Loc.T("FolderDiagnosis_Resolved_Root"),
                Action(FolderStatusActionId.ReselectFolder),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.SignedOut => Create(snapshot with { RowKind = FolderRowKind.SignedOut }, freshness,
                "folder.signed_out", FolderStatusSeverity.Attention,
                Loc.T("Dash_State_SignedOut"),
                Loc.T("FolderDiagnosis_What_Attention"),
                Loc.T("Dash_Attention_SignedOut"),
                Loc.T("FolderDiagnosis_Data_Local"),
                Loc.T("FolderDiagnosis_Auto_None"),
                Loc.T("FolderDiagnosis_Resolved_SignIn"),
                Disabled(FolderStatusActionId.SignIn),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.Quota => Create(snapshot with { RowKind = FolderRowKind.Quota }, freshness,
                "folder.quota", FolderStatusSeverity.Attention,
                Loc.T("Dash_State_QuotaExceeded"),
                Loc.T("FolderDiagnosis_What_Attention"),
                Loc.T("Dash_Attention_Quota"),
                Loc.T("FolderDiagnosis_Data_Safe"),
                Loc.T("FolderDiagnosis_Auto_Retry"),
                Loc.T("FolderDiagnosis_Resolved_Quota"),
                Disabled(FolderStatusActionId.ManageRelayStorage),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.LocalFolderUnreadable => Create(
                snapshot with { RowKind = FolderRowKind.LocalFolderUnreadable }, freshness,
                "folder.local_unreadable", FolderStatusSeverity.Attention,
                Loc.T(report.UnreadableLocalFiles > 0 ? "Dash_State_FilesUnreadable" : "Dash_State_LocalFolderUnreadable"),
                Loc.T("FolderDiagnosis_What_Attention"),
                DescribeLocalUnreadable(report),
                Loc.T("FolderDiagnosis_Data_Local"),
                Loc.T("FolderDiagnosis_Auto_RetryUnreadable"),
                Loc.T("FolderDiagnosis_Resolved_Readable"),
                Action(FolderStatusActionId.OpenFolder),
                [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.FolderNotWritable => Create(
                snapshot with { RowKind = FolderRowKind.FolderNotWritable }, freshness,
                "folder.not_writable", FolderStatusSeverity.Attention,
                Loc.T("Dash_State_FolderNotWritable"),
                Loc.T("FolderDiagnosis_What_Attention"),
                Loc.T("Dash_Attention_FolderNotWritable"),
                Loc.T("FolderDiagnosis_Data_Safe"),
                Loc.T("FolderDiagnosis_Auto_Retry"),
                Loc.T("FolderDiagnosis_Resolved_Writable"),
                Action(FolderStatusActionId.OpenFolder),
                [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.FileOverRelayLimit => Create(
                snapshot with { RowKind = FolderRowKind.FileOverRelayLimit }, freshness,
                "folder.file_over_relay_limit", FolderStatusSeverity.Attention,
                Loc.T("Dash_State_FileOverRelayLimit"),
                Loc.T("FolderDiagnosis_What_Attention"),
                DescribeOverRelayLimit(report),
                Loc.T("FolderDiagnosis_Data_Local"),
                Loc.T("FolderDiagnosis_Auto_None"),
                Loc.T("FolderDiagnosis_Resolved_OverRelayLimit"),
                Action(FolderStatusActionId.OpenFolder),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.JoinedNotSyncing => Create(
                snapshot with { RowKind = FolderRowKind.JoinedNotSyncing }, freshness,
                "folder.joined_not_syncing", FolderStatusSeverity.Attention,
                Loc.T("FolderDiagnosis_Headline_Joined"),
                Loc.T("FolderDiagnosis_What_Attention"),
                Loc.T("Dash_Attention_JoinedNotSyncing"),
                Loc.T("FolderDiagnosis_Data_Safe"),
                Loc.T("FolderDiagnosis_Auto_Checking"),
                Loc.T("FolderDiagnosis_Resolved_Joined"),
                Action(FolderStatusActionId.OpenDevices),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.FolderKeyUnavailable => Create(
                snapshot with { RowKind = FolderRowKind.FolderKeyUnavailable }, freshness,
                FolderKeyUnavailableCode,
                snapshot.FolderKeyNeverOfferedLabel == null
                    ? FolderStatusSeverity.Waiting
                    : FolderStatusSeverity.Attention,
                FolderKeyUnavailableHeadline(snapshot.FolderKeyNeverOfferedLabel != null),
                snapshot.FolderKeyNeverOfferedLabel == null
                    ? Loc.T("FolderDiagnosis_What_Waiting")
                    : Loc.T("FolderDiagnosis_What_Attention"),
                snapshot.FolderKeyNeverOfferedLabel is { } folderLabel
                    ? FolderKeyNeverOfferedWhy(folderLabel, snapshot.FolderKeyNeverOfferedViewerIsOwner)
                    : Loc.T("Dash_Attention_FolderKeyUnavailable"),
                Loc.T("FolderDiagnosis_Data_Waiting"),
                snapshot.FolderKeyNeverOfferedLabel == null
                    ? Loc.T("FolderDiagnosis_Auto_Retry")
                    : Loc.T("FolderDiagnosis_Auto_FolderKeyNeverOffered"),
                snapshot.FolderKeyNeverOfferedLabel == null
                    ? Loc.T("FolderDiagnosis_Resolved_Donor")
                    : Loc.T("FolderDiagnosis_Resolved_FolderKey"),
                Action(FolderStatusActionId.OpenDevices),
                [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)]) with
            {
                HomeReason = snapshot.FolderKeyNeverOfferedLabel == null
                    ? null
                    : FolderKeyUnavailableHeadline(true)
            },
            FolderRowKind.LocalDivergence => Create(
                snapshot with { RowKind = FolderRowKind.LocalDivergence }, freshness,
                "folder.local_divergence", FolderStatusSeverity.Choice,
                Loc.T("FolderDiagnosis_Headline_Divergence"),
                Loc.T("FolderDiagnosis_What_Choice"),
                DescribeDivergence(report),
                Loc.T("FolderDiagnosis_Data_Preserved"),
                Loc.T("FolderDiagnosis_Auto_None"),
                Loc.T("FolderDiagnosis_Resolved_Choices"),
                Action(FolderStatusActionId.ShowConflictCopies),
                [Action(FolderStatusActionId.OpenFolder), Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.PathCollision => Create(
                snapshot with { RowKind = FolderRowKind.PathCollision }, freshness,
                "folder.path_collision", FolderStatusSeverity.Choice,
                SyncStatusReport.SanitizeAffectedPaths(report.IncompatibleInboundPaths, false).Count > 0
                    ? Loc.T("FolderName_Headline")
                    : Loc.T("Dash_State_PathCollision"),
                Loc.T("FolderDiagnosis_What_Choice"),
                DescribePathCollision(report),
                Loc.T("FolderDiagnosis_Data_Preserved"),
                Loc.T("FolderDiagnosis_Auto_None"),
                Loc.T("FolderName_Resolved"),
                // Only current evidence offers the name review; otherwise the
                // folder itself is the action the user can click.
                freshness == FolderStatusEvidenceFreshness.Current &&
                    FolderNameProblem.FromReport(report).Count > 0
                    ? Action(FolderStatusActionId.ReviewNameProblems)
                    : Action(FolderStatusActionId.OpenFolder),
                [
                    new FolderStatusAction(FolderStatusActionId.CheckAgain,
                        Loc.T("FolderName_CheckAgain"), IsEnabled: true),
                    Action(FolderStatusActionId.CopyDiagnostics)
                ]),
            FolderRowKind.LocalChangesNotShared => Create(
                snapshot with { RowKind = FolderRowKind.LocalChangesNotShared }, freshness,
                "folder.local_changes_not_shared", FolderStatusSeverity.Choice,
                Loc.T("FolderDiagnosis_Headline_LocalChanges"),
                Loc.T("FolderDiagnosis_What_Choice"),
                DescribeLocalChanges(snapshot.CurrentRole),
                Loc.T("FolderDiagnosis_Data_LocalOnly"),
                Loc.T("FolderDiagnosis_Auto_None"),
                Loc.T("FolderDiagnosis_Resolved_LocalChanges"),
                Action(FolderStatusActionId.ReviewLocalChanges),
                [Action(FolderStatusActionId.OpenFolder), Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.Conflicts => Create(
                snapshot with { RowKind = FolderRowKind.Conflicts }, freshness,
                "folder.conflicts", FolderStatusSeverity.Choice,
                Loc.T("FolderDiagnosis_Headline_Conflicts"),
                Loc.T("FolderDiagnosis_What_Choice"),
                Loc.TF("Dash_Attention_Conflicts", report.ConflictDecisionsRequired.ToString("N0")),
                Loc.T("FolderDiagnosis_Data_Preserved"),
                Loc.T("FolderDiagnosis_Auto_None"),
                Loc.T("FolderDiagnosis_Resolved_Conflicts"),
                Action(FolderStatusActionId.ShowConflictCopies),
                [Action(FolderStatusActionId.OpenFolder), Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.WaitingServer => Create(
                snapshot with { RowKind = FolderRowKind.WaitingServer }, freshness,
                "folder.waiting_server", FolderStatusSeverity.Waiting,
                Loc.T("FolderDiagnosis_Headline_Server"),
                Loc.T("FolderDiagnosis_What_Waiting"),
                Loc.T("Dash_Waiting_Server"),
                Loc.T("FolderDiagnosis_Data_Safe"),
                Loc.T("FolderDiagnosis_Auto_Retry"),
                Loc.T("FolderDiagnosis_Resolved_Server"),
                Action(FolderStatusActionId.CheckAgain),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.WaitingPeer => Create(
                snapshot with { RowKind = FolderRowKind.WaitingPeer }, freshness,
                PeerCode(report.Cause), FolderStatusSeverity.Waiting,
                Loc.T("FolderDiagnosis_Headline_Peer"),
                Loc.T("FolderDiagnosis_What_Waiting"),
                DescribePeerWait(snapshot, report),
                Loc.T("FolderDiagnosis_Data_Waiting"),
                Loc.T("FolderDiagnosis_Auto_Retry"),
                Loc.T("FolderDiagnosis_Resolved_Peer"),
                Action(FolderStatusActionId.OpenDevices),
                [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.WaitingRateLimited => Create(
                snapshot with { RowKind = FolderRowKind.WaitingRateLimited }, freshness,
                "folder.rate_limited", FolderStatusSeverity.Waiting,
                Loc.T("FolderDiagnosis_Headline_RateLimited"),
                Loc.T("FolderDiagnosis_What_Waiting"),
                Loc.T("Dash_Waiting_RateLimited"),
                Loc.T("FolderDiagnosis_Data_Safe"),
                Loc.T("FolderDiagnosis_Auto_Retry"),
                Loc.T("FolderDiagnosis_Resolved_Retry"),
                Disabled(FolderStatusActionId.CheckAgain),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.WaitingFileInUse => Create(
                snapshot with { RowKind = FolderRowKind.WaitingFileInUse }, freshness,
                "folder.file_in_use", FolderStatusSeverity.Waiting,
                Loc.T("FolderDiagnosis_Headline_FileInUse"),
                Loc.T("FolderDiagnosis_What_Waiting"),
                Loc.TF("Dash_Waiting_FileInUse",
                    Math.Max(report.FilesInUse, report.BlockedFiles).ToString("N0")),
                Loc.T("FolderDiagnosis_Data_Safe"),
                Loc.T("FolderDiagnosis_Auto_Retry"),
                Loc.T("FolderDiagnosis_Resolved_FileInUse"),
                Disabled(FolderStatusActionId.ReviewFilesInUse),
                [Action(FolderStatusActionId.OpenFolder), Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.WaitingUploadsHeld => Create(
                snapshot with { RowKind = FolderRowKind.WaitingUploadsHeld }, freshness,
                "folder.uploads_held", FolderStatusSeverity.Waiting,
                Loc.T("Dash_State_UploadsHeld"),
                Loc.T("FolderDiagnosis_What_Waiting"),
                Loc.T("Dash_Waiting_UploadsHeld"),
                Loc.T("FolderDiagnosis_Data_Safe"),
                Loc.T("FolderDiagnosis_Auto_Retry"),
                Loc.T("FolderDiagnosis_Resolved_Retry"),
                Disabled(FolderStatusActionId.CheckAgain),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.DownloadIntegrityFailure => Create(
                snapshot with { RowKind = FolderRowKind.DownloadIntegrityFailure }, freshness,
                "folder.download_integrity_failure", FolderStatusSeverity.Attention,
                Loc.T("FolderDiagnosis_Headline_Integrity"),
                Loc.T("FolderDiagnosis_What_Attention"),
                DescribeIntegrityFailure(report),
                Loc.T("FolderDiagnosis_Data_Safe"),
                Loc.T("FolderDiagnosis_Auto_Retry"),
                Loc.T("FolderDiagnosis_Resolved_Integrity"),
                Action(FolderStatusActionId.CheckAgain),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.BlockedGeneric => Unknown(snapshot, freshness, "folder.unknown"),
            FolderRowKind.NoSubscriber => Create(
                snapshot with { RowKind = FolderRowKind.NoSubscriber }, freshness,
                "folder.no_subscriber", FolderStatusSeverity.Info,
                Loc.T("Dash_State_OnlyOnThisDevice"),
                Loc.T("FolderDiagnosis_What_OnlyOnThisDevice"),
                MainWindow.DescribeTerminalWait(
                    FolderRowKind.NoSubscriber,
                    report,
                    default),
                Loc.T("FolderDiagnosis_Data_OnThisDevice"),
                Loc.T("FolderDiagnosis_Auto_StartsWithDevice"),
                Loc.T("FolderDiagnosis_Resolved_Subscriber"),
                Action(FolderStatusActionId.OpenDevices),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.WaitingDonor => Create(
                snapshot with { RowKind = FolderRowKind.WaitingDonor }, freshness,
                "folder.waiting_donor", FolderStatusSeverity.Waiting,
                MainWindow.DescribeDonorWaitStatus(report, snapshot.DonorPeers), Loc.T("FolderDiagnosis_What_Waiting"),
                MainWindow.DescribeDonorWait(report, snapshot.DonorPeers),
                Loc.T("FolderDiagnosis_Data_Waiting"), Loc.T("FolderDiagnosis_Auto_Retry"),
                Loc.T("FolderDiagnosis_Resolved_Donor"), Action(FolderStatusActionId.OpenDevices),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.StrandedNoDonor => Create(
                snapshot with { RowKind = FolderRowKind.StrandedNoDonor }, freshness,
                "folder.stranded_no_donor", FolderStatusSeverity.Attention,
                Loc.T("FolderDiagnosis_Headline_Stranded"),
                Loc.T("FolderDiagnosis_What_Attention"),
                MainWindow.DescribeTerminalWait(
                    FolderRowKind.StrandedNoDonor,
                    report,
                    snapshot.DonorPeers),
                Loc.T("FolderDiagnosis_Data_Waiting"),
                Loc.T("FolderDiagnosis_Auto_None"),
                Loc.T("FolderDiagnosis_Resolved_Donor"),
                Action(FolderStatusActionId.OpenDevices),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderRowKind.RestingUnchanged => ProjectState(snapshot, freshness),
            _ => Unknown(snapshot, freshness, "folder.unknown")
        };
    }

    /// <summary>
    /// Projects from the folder state alone. Syncing, Checking, Pending, Offline, and NoDevices
    /// with a NoSubscriber cause are routed through ProjectRow with a matching row kind, so their
    /// text matches the row projection. ProjectRow returns here only for RestingUnchanged, which
    /// this method never sets, so the hand-off ends after one hop.
    /// </summary>
    private static FolderStatusDiagnosis ProjectState(
        FolderStatusDiagnosisSnapshot snapshot,
        FolderStatusEvidenceFreshness freshness)
    {
        // InSync counts as verified only when the report says Verified, and a null report means
        // unverified. Connected passes InitialSyncDeadlineUtc and Idle passes CheckingDeadlineUtc
        // to Create as candidate decision deadlines. Error and unlisted states both become
        // folder.unknown.
        return snapshot.State switch
        {
            FolderSyncState.InSync => Healthy(snapshot, freshness, verified: snapshot.Report?.Verified ?? false),
            FolderSyncState.Syncing => ProjectRow(snapshot with { RowKind = FolderRowKind.Syncing }, freshness),
            FolderSyncState.Checking => ProjectRow(snapshot with { RowKind = FolderRowKind.Checking }, freshness),
            FolderSyncState.Pending => ProjectRow(snapshot with { RowKind = FolderRowKind.WaitingPeer }, freshness),
            FolderSyncState.Offline => ProjectRow(snapshot with { RowKind = FolderRowKind.WaitingServer }, freshness),
            FolderSyncState.NoDevices when snapshot.Report?.Cause == SyncCause.NoSubscriber =>
                ProjectRow(snapshot with { RowKind = FolderRowKind.NoSubscriber }, freshness),
            // The folder has no other shared devices at all: plain sharing
            // context, never a blocker.
            FolderSyncState.NoDevices => Create(snapshot, freshness,
                "folder.no_devices", FolderStatusSeverity.Info,
                Loc.T("Dash_State_NoDevices"),
                Loc.T("FolderDiagnosis_What_OnlyOnThisDevice"),
                Loc.T("Dash_Attention_NoSubscriberNone"),
                Loc.T("FolderDiagnosis_Data_OnThisDevice"),
                Loc.T("FolderDiagnosis_Auto_StartsWithDevice"),
                Loc.T("FolderDiagnosis_Resolved_Subscriber"),
                Action(FolderStatusActionId.OpenDevices),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderSyncState.NotSyncedHere => Create(snapshot, freshness,
                "folder.not_synced_here", FolderStatusSeverity.Waiting,
                Loc.T("Dash_State_NotSyncedHere"),
                Loc.T("FolderDiagnosis_What_Waiting"),
                Loc.T("FolderDiagnosis_Why_NotSyncedHere"),
                Loc.T("FolderDiagnosis_Data_Local"),
                Loc.T("FolderDiagnosis_Auto_None"),
                Loc.T("FolderDiagnosis_Resolved_Enabled"),
                Action(FolderStatusActionId.OpenFolderScope),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderSyncState.NoLongerShared => Create(snapshot, freshness,
                "folder.access_ended", FolderStatusSeverity.Attention,
                Loc.T("Main_StatusAccessRevoked"),
                Loc.T("Main_StatusAccessRevoked"),
                Loc.T("Dash_Attention_AccessRevoked"),
                Loc.T("FolderDiagnosis_Data_Local"),
                Loc.T("FolderDiagnosis_Auto_None"),
                Loc.T("FolderDiagnosis_Resolved_Access"),
                Action(FolderStatusActionId.OpenFolder),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderSyncState.AgentNotRunning => Create(snapshot, freshness,
                "folder.agent_not_running", FolderStatusSeverity.Attention,
                Loc.T("Dash_State_AgentNotRunning"),
                Loc.T("FolderDiagnosis_What_Attention"),
                Loc.T("FolderDiagnosis_Why_AgentStopped"),
                Loc.T("FolderDiagnosis_Data_Local"),
                Loc.T("FolderDiagnosis_Auto_Restart"),
                Loc.T("FolderDiagnosis_Resolved_Agent"),
                Disabled(FolderStatusActionId.RestartAgent),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderSyncState.Paused => Create(snapshot, freshness,
                "folder.paused", FolderStatusSeverity.Waiting,
                Loc.T("Dash_State_Paused"),
                Loc.T("FolderDiagnosis_What_Waiting"),
                Loc.T("FolderDiagnosis_Why_Paused"),
                Loc.T("FolderDiagnosis_Data_Local"),
                Loc.T("FolderDiagnosis_Auto_None"),
                Loc.T("FolderDiagnosis_Resolved_Resume"),
                Disabled(FolderStatusActionId.ResumeFolder),
                [Action(FolderStatusActionId.OpenFolder), Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderSyncState.InitialSyncStalled => Create(snapshot, freshness,
                "folder.initial_sync_stalled", FolderStatusSeverity.Attention,
                Loc.T("Dash_State_InitialSyncStalled"),
                Loc.T("FolderDiagnosis_What_Attention"),
                Loc.T("Dash_State_InitialSyncStalled_Hint"),
                Loc.T("FolderDiagnosis_Data_Waiting"),
                Loc.T("FolderDiagnosis_Auto_Checking"),
                Loc.T("FolderDiagnosis_Resolved_Initial"),
                Action(FolderStatusActionId.OpenDevices),
                [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderSyncState.Connected => Create(snapshot, freshness,
                "folder.connected_unverified", FolderStatusSeverity.Waiting,
                Loc.T("FolderDiagnosis_Headline_Connected"),
                Loc.T("FolderDiagnosis_What_Checking"),
                Loc.T("FolderDiagnosis_Why_Connected"),
                Loc.T("FolderDiagnosis_Data_Safe"),
                Loc.T("FolderDiagnosis_Auto_Checking"),
                Loc.T("FolderDiagnosis_Resolved_Verified"),
                Action(FolderStatusActionId.CheckAgain),
                [Action(FolderStatusActionId.OpenFolder), Action(FolderStatusActionId.CopyDiagnostics)],
                snapshot.InitialSyncDeadlineUtc),
            FolderSyncState.Idle => Create(snapshot, freshness,
                "folder.awaiting_status", FolderStatusSeverity.Progress,
                Loc.T("FolderDiagnosis_Headline_AwaitingStatus"),
                Loc.T("FolderDiagnosis_What_Checking"),
                Loc.T("FolderDiagnosis_Why_AwaitingStatus"),
                Loc.T("FolderDiagnosis_Data_Safe"),
                Loc.T("FolderDiagnosis_Auto_Checking"),
                Loc.T("FolderDiagnosis_Resolved_Checking"),
                Action(FolderStatusActionId.CheckAgain),
                [Action(FolderStatusActionId.CopyDiagnostics)],
                snapshot.CheckingDeadlineUtc),
            FolderSyncState.Error => Unknown(snapshot, freshness, "folder.unknown"),
            _ => Unknown(snapshot, freshness, "folder.unknown")
        };
    }

    /// <summary>
    /// Builds a diagnosis from the older single-signal channel. Project calls this only after
    /// IsLegacyCurrent has confirmed a recent non-None signal, so the signal arms report Current
    /// freshness. Progress rewrites State and RowKind to Syncing, so ProjectState passes it on to
    /// ProjectRow's Syncing arm. RootMissing and DiskFull reuse the matching ProjectRow arms
    /// directly.
    /// </summary>
    private static FolderStatusDiagnosis ProjectLegacy(FolderStatusDiagnosisSnapshot snapshot)
    {
        // Failure yields folder.legacy_failure through Unknown. Its code contains neither unknown
        // nor timed_out, so ToneFor gives it the Action tone rather than the Unknown tone.
        return snapshot.LegacySignal switch
        {
            FolderStatusSignal.Progress => ProjectState(snapshot with
            {
                State = FolderSyncState.Syncing,
                RowKind = FolderRowKind.Syncing
            }, FolderStatusEvidenceFreshness.Current),
            FolderStatusSignal.RootMissing => ProjectRow(
                snapshot with { RowKind = FolderRowKind.RootMissing },
                FolderStatusEvidenceFreshness.Current),
            FolderStatusSignal.CloudPlaceholder => Create(
                snapshot,
                FolderStatusEvidenceFreshness.Current,
                "folder.cloud_placeholder", FolderStatusSeverity.Waiting,
                Loc.T("Dash_State_WaitingForCloudDownload"),
                Loc.T("FolderDiagnosis_What_Waiting"),
                Loc.T("Dash_Attention_WaitingForCloudDownload"),
                Loc.T("FolderDiagnosis_Data_Safe"),
                Loc.T("FolderDiagnosis_Auto_Retry"),
                Loc.T("FolderDiagnosis_Resolved_Cloud"),
                Action(FolderStatusActionId.OpenFolder),
                [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderStatusSignal.Failure => Unknown(snapshot,
                FolderStatusEvidenceFreshness.Current, "folder.legacy_failure"),
            FolderStatusSignal.Deferred => Create(snapshot, FolderStatusEvidenceFreshness.Current,
                "folder.legacy_deferred", FolderStatusSeverity.Waiting,
                Loc.T("FolderDiagnosis_Headline_Retrying"),
                Loc.T("FolderDiagnosis_What_Waiting"),
                Loc.T("FolderDiagnosis_Why_Deferred"),
                Loc.T("FolderDiagnosis_Data_Safe"),
                Loc.T("FolderDiagnosis_Auto_Retry"),
                Loc.T("FolderDiagnosis_Resolved_Retry"),
                Action(FolderStatusActionId.CheckAgain),
                [Action(FolderStatusActionId.CopyDiagnostics)]),
            FolderStatusSignal.DiskFull => ProjectRow(
                snapshot with { RowKind = FolderRowKind.DiskFull },
                FolderStatusEvidenceFreshness.Current),
            FolderStatusSignal.None => ProjectState(snapshot,
                StructuredFreshness(snapshot)),
            _ => Unknown(snapshot, FolderStatusEvidenceFreshness.Unavailable, "folder.unknown")
        };
    }

    /// <summary>
    /// The cases differ in how much of the snapshot they clear before Create.
    /// AgentObservationsIncomplete and VoluntaryLeave drop the report, deadlines and legacy signal
    /// and force Unavailable freshness. AccessRevoked drops only the report, its receive time and
    /// the sync-check deadline. The root cases keep everything, and RootBindingRefused forces
    /// Current freshness.
    /// </summary>
    private static FolderStatusDiagnosis ProjectLocalCondition(
        FolderStatusDiagnosisSnapshot snapshot,
        FolderStatusEvidenceFreshness freshness)
    {
        switch (snapshot.LocalCondition)
        {
            // This case also forces State Error and RowKind BlockedGeneric, so the technical block
            // reads state Error and row BlockedGeneric. With the report gone, Create produces no
            // secondary issues, affected paths or name problems.
            case FolderStatusLocalCondition.AgentObservationsIncomplete:
                {
                    // The local agent cannot produce a trustworthy observation
                    // set, so any retained report is dropped.
                    return Create(snapshot with
                        {
                            State = FolderSyncState.Error,
                            RowKind = FolderRowKind.BlockedGeneric,
                            Report = null,
                            ReportReceivedUtc = null,
                            SyncCheckDeadlineUtc = null,
                            CheckingDeadlineUtc = null,
                            InitialSyncDeadlineUtc = null,
                            NextRetryUtc = null,
                            LegacySignal = FolderStatusSignal.None,
                            LegacySignalObservedUtc = null
                        }, FolderStatusEvidenceFreshness.Unavailable,
                        "folder.agent_observations_incomplete",
                        FolderStatusSeverity.Attention,
                        Loc.T("FolderDiagnosis_Headline_ObservationsIncomplete"),
                        Loc.T("FolderDiagnosis_What_Attention"),
                        Loc.T("FolderDiagnosis_Why_ObservationsIncomplete"),
                        Loc.T("FolderDiagnosis_Data_Unknown"),
                        Loc.T("FolderDiagnosis_Auto_ObservationsIncomplete"),
                        Loc.T("FolderDiagnosis_Resolved_ObservationsIncomplete"),
                        Disabled(FolderStatusActionId.RestartAgent),
                        [Action(FolderStatusActionId.CopyDiagnostics)]);
                }
            // Clearing the sync-check deadline keeps an old timeout out of DecisionDeadlineUtc.
            // Create also removes the freshness evidence row for this code.
            case FolderStatusLocalCondition.AccessRevoked:
                return Create(snapshot with { Report = null, ReportReceivedUtc = null, SyncCheckDeadlineUtc = null }, freshness,
                    "folder.access_revoked", FolderStatusSeverity.Attention,
                    Loc.T("Main_StatusAccessRevoked"),
                    Loc.T("Main_StatusAccessRevoked"),
                    Loc.T("Dash_Attention_AccessRevoked"),
                    Loc.T("FolderDiagnosis_Data_Local"),
                    Loc.T("FolderDiagnosis_Auto_None"),
                    Loc.T("FolderDiagnosis_Resolved_Access"),
                    Action(FolderStatusActionId.OpenFolder),
                    [Action(FolderStatusActionId.CopyDiagnostics)]);
            // Even LastAttemptUtc and the never-offered folder label are cleared, so the evidence
            // rows and technical block show no attempt or retry times. Info severity makes ToneFor
            // return the Info tone.
            case FolderStatusLocalCondition.VoluntaryLeave:
                return Create(snapshot with
                    {
                        Report = null,
                        ReportReceivedUtc = null,
                        SyncCheckDeadlineUtc = null,
                        CheckingDeadlineUtc = null,
                        InitialSyncDeadlineUtc = null,
                        NextRetryUtc = null,
                        LastAttemptUtc = null,
                        LegacySignal = FolderStatusSignal.None,
                        LegacySignalObservedUtc = null,
                        FolderKeyNeverOfferedLabel = null
                    }, FolderStatusEvidenceFreshness.Unavailable,
                    "folder.voluntary_leave", FolderStatusSeverity.Info,
                    Loc.T("Main_StatusFolderLeft"),
                    Loc.T("Main_StatusFolderLeft"),
                    Loc.T("Dash_Attention_FolderLeft"),
                    Loc.T("FolderDiagnosis_Data_Local"),
                    Loc.T("FolderDiagnosis_Auto_Left"),
                    Loc.T("FolderDiagnosis_Resolved_Left"),
                    Action(FolderStatusActionId.OpenFolder),
                    [Action(FolderStatusActionId.CopyDiagnostics)]);
            // The overlap evidence becomes the reason whenever it is non-null. The ?? test only
            // catches null, unlike Unknown, which also treats a blank string as missing.
            case FolderStatusLocalCondition.RootOverlap:
                return Create(snapshot, freshness, "folder.root_overlap", FolderStatusSeverity.Attention,
                    Loc.T("FolderDiagnosis_Headline_RootOverlap"),
                    Loc.T("FolderDiagnosis_What_Attention"),
                    snapshot.RefinementEvidence ?? Loc.T("FolderDiagnosis_Why_Unknown"),
                    Loc.T("FolderDiagnosis_Data_Local"),
                    Loc.T("FolderDiagnosis_Auto_None"),
                    Loc.T("FolderDiagnosis_Resolved_Root"),
                    Action(FolderStatusActionId.ReselectFolder),
                    [Action(FolderStatusActionId.CopyDiagnostics)]);
            // Reuses the agent-not-running headline, recovery and resolution texts and the
            // disabled restart action. The overlap evidence, when present, replaces the generic
            // agent-stopped reason.
            case FolderStatusLocalCondition.RootOverlapRestartRequired:
                return Create(snapshot, freshness, "folder.root_overlap_restart_required",
                    FolderStatusSeverity.Attention,
                    Loc.T("Dash_State_AgentNotRunning"),
                    Loc.T("FolderDiagnosis_What_Attention"),
                    snapshot.RefinementEvidence ?? Loc.T("FolderDiagnosis_Why_AgentStopped"),
                    Loc.T("FolderDiagnosis_Data_Local"),
                    Loc.T("FolderDiagnosis_Auto_Restart"),
                    Loc.T("FolderDiagnosis_Resolved_Agent"),
                    Disabled(FolderStatusActionId.RestartAgent),
                    [Action(FolderStatusActionId.CopyDiagnostics)]);
            // Reports Current freshness however old the structured report is. The freshness
            // evidence row therefore always reads as current for this condition.
            case FolderStatusLocalCondition.RootBindingRefused:
                return Create(snapshot, FolderStatusEvidenceFreshness.Current, "folder.root_binding_refused",
                    FolderStatusSeverity.Attention,
                    Loc.T("FolderDiagnosis_Headline_RootBinding"),
                    Loc.T("FolderDiagnosis_What_Attention"),
                    Loc.T("FolderDiagnosis_Why_RootBinding"),
                    Loc.T("FolderDiagnosis_Data_Unknown"),
                    Loc.T("FolderDiagnosis_Auto_None"),
                    Loc.T("FolderDiagnosis_Resolved_RootBinding"),
                    Action(FolderStatusActionId.ReselectFolder),
                    [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)]);
            // Any other local-condition value becomes folder.unknown, still with the computed
            // freshness.
            default:
                return Unknown(snapshot, freshness, "folder.unknown");
        }
    }

    /// <summary>
    /// Splits healthy rows three ways. If fleet coverage is incomplete and the gap counts as a
    /// wait, the result is a Waiting folder.fleet_coverage_incomplete. If coverage is incomplete
    /// but the gap peers are only offline, the folder stays up to date and the reason names them.
    /// Otherwise the reason is the verified-ago time when verified with LastVerifiedUtc, or the
    /// plain healthy text.
    /// </summary>
    private static FolderStatusDiagnosis Healthy(
        FolderStatusDiagnosisSnapshot snapshot,
        FolderStatusEvidenceFreshness freshness,
        bool verified)
    {
        var report = snapshot.Report;
        // Example: FleetCoverageIncomplete true, gap ids d1, online peers d2. CoverageGapIsWait is
        // false, so why names d1 as offline and the code stays folder.up_to_date. why is used only
        // by the healthy branch, because the waiting branch builds its own reason.
        var why = report?.FleetCoverageIncomplete == true
            && CoverageGapIsWait(snapshot.OnlinePeerDeviceIds, report)
            ? DescribeFleetCoverage(snapshot, report)
            : report?.FleetCoverageIncomplete == true
                ? DescribeOfflineCoverage(snapshot, report)
                : verified
                    ? report?.LastVerifiedUtc is { } checkedUtc
                        ? Loc.TF("Dash_Verified_CheckedAgo",
                            LauncherHelpers.FormatTimeAgo(checkedUtc))
                        : Loc.T("FolderDiagnosis_Why_Healthy")
                    : Loc.T("FolderDiagnosis_Why_Healthy");
        // verified only picks the code suffix and the reason text. Headline, severity, actions and
        // the other texts are the same for verified and unverified.
        return report?.FleetCoverageIncomplete == true
            && CoverageGapIsWait(snapshot.OnlinePeerDeviceIds, report)
            ? Create(snapshot, freshness,
                "folder.fleet_coverage_incomplete", FolderStatusSeverity.Waiting,
                Loc.T("SyncCheck_Incomplete_Title"),
                Loc.T("FolderDiagnosis_What_Waiting"),
                DescribeFleetCoverage(snapshot, report),
                Loc.T("FolderDiagnosis_Data_Safe"),
                Loc.T("FolderDiagnosis_Auto_Retry"),
                Loc.T("FolderDiagnosis_Resolved_Peer"),
                Action(FolderStatusActionId.OpenDevices),
                [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)])
            : Create(snapshot, freshness,
                verified ? "folder.up_to_date_verified" : "folder.up_to_date",
                FolderStatusSeverity.Healthy,
                Loc.T("Dash_State_UpToDate"),
                Loc.T("FolderDiagnosis_What_Healthy"),
                why,
                Loc.T("FolderDiagnosis_Data_Safe"),
                Loc.T("FolderDiagnosis_Auto_Monitor"),
                Loc.T("FolderDiagnosis_Resolved_Healthy"),
                Action(FolderStatusActionId.CheckAgain),
                [Action(FolderStatusActionId.OpenFolder), Action(FolderStatusActionId.CopyDiagnostics)]);
    }

    /// <summary>
    /// Decides whether incomplete fleet coverage should read as waiting. With no usable gap ids it
    /// returns true. Otherwise it is true only when at least one gap device is in the online set.
    /// Example: gaps A and B with online B gives true; an online set that is empty or null gives
    /// false.
    /// </summary>
    internal static bool CoverageGapIsWait(
        IReadOnlySet<string>? onlinePeerDeviceIds,
        SyncStatusReport report)
    {
        // Null, empty and whitespace ids are dropped before counting, so a report whose only gap
        // ids are blank counts as having no named gap. Duplicates from the two id sources are kept
        // but do not affect the Any test.
        var gapIds = CoverageGapIds(report).Where(id => !string.IsNullOrWhiteSpace(id)).ToArray();
        if (gapIds.Length == 0)
        {
            // No named gap to disambiguate: keep the Waiting contract.
            return true;
        }

        // Uses the online set's own Contains, so matching follows that set's comparer.
        return onlinePeerDeviceIds is { Count: > 0 } && gapIds.Any(onlinePeerDeviceIds.Contains);
    }

    /// <summary>
    /// Fallback projection with Attention severity and a CheckAgain primary action. Callers pass
    /// distinct codes (timeouts, stale status, legacy failure), and ToneFor inspects those codes by
    /// substring. RefinementEvidence becomes the reason unless it is null or whitespace.
    /// </summary>
    private static FolderStatusDiagnosis Unknown(
        FolderStatusDiagnosisSnapshot snapshot,
        FolderStatusEvidenceFreshness freshness,
        string code = "folder.unknown")
    {
        return Create(snapshot, freshness,
            code, FolderStatusSeverity.Attention,
            Loc.T("FolderDiagnosis_Headline_Unknown"),
            Loc.T("FolderDiagnosis_What_Attention"),
            string.IsNullOrWhiteSpace(snapshot.RefinementEvidence)
                ? Loc.T("FolderDiagnosis_Why_Unknown")
                : snapshot.RefinementEvidence,
            Loc.T("FolderDiagnosis_Data_Unknown"),
            Loc.T("FolderDiagnosis_Auto_Retry"),
            Loc.T("FolderDiagnosis_Resolved_Unknown"),
            Action(FolderStatusActionId.CheckAgain),
            [Action(FolderStatusActionId.CopyDiagnostics)]);
    }

    /// <summary>
    /// ProjectRow's folder-key arm, its HomeReason and MapIssue all use this method, so the same
    /// never-offered flag always gives the same headline.
    /// </summary>
    internal static string FolderKeyUnavailableHeadline(bool neverOffered)
    {
        return Loc.T(neverOffered
            ? "FolderDiagnosis_Headline_FolderKeyNeverOffered"
            : "Dash_State_FolderKeyUnavailable");
    }

    /// <summary>
    /// The owner variant is chosen when the viewer owns the folder. Both formats take the folder
    /// label as their only argument.
    /// </summary>
    internal static string FolderKeyNeverOfferedWhy(string folderLabel, bool viewerIsOwner)
    {
        return Loc.TF(viewerIsOwner
            ? "Dash_Attention_FolderKeyNeverOffered_Owner"
            : "Dash_Attention_FolderKeyNeverOffered", folderLabel);
    }

    /// <summary>
    /// Every projection ends here. Create derives the decision deadline, secondary issues, evidence
    /// rows, affected paths and the technical block from the snapshot. RowText always equals the
    /// headline. The tooltip is why, or whatHappened when why is blank, and the accessibility text
    /// chains the headline with the main texts. CanAcknowledge is always false.
    /// </summary>
    private static FolderStatusDiagnosis Create(
        FolderStatusDiagnosisSnapshot snapshot,
        FolderStatusEvidenceFreshness freshness,
        string code,
        FolderStatusSeverity severity,
        string headline,
        string whatHappened,
        string why,
        string dataSafety,
        string automaticRecovery,
        string resolvedWhen,
        FolderStatusAction primaryAction,
        IReadOnlyList<FolderStatusAction> secondaryActions,
        DateTimeOffset? decisionDeadlineUtc = null)
    {
        // This is the snapshot's own report, not ProjectRow's empty substitute. A null report
        // therefore leaves issues and affected paths empty and prints unavailable for most
        // technical fields.
        var report = snapshot.Report;
        // Picks the earliest candidate still strictly after NowUtc. Example: now 10:00, caller
        // deadline 10:05, sync-check 10:02 gives 10:02. If sync-check were 09:58 it would be
        // dropped as past and 10:05 would win. Owner-choice diagnoses never consider the
        // sync-check deadline, and the result is null when no candidate remains.
        var nextDecisionOrTimeout = new DateTimeOffset?[]
        {
            decisionDeadlineUtc,
            code == "folder.owner_choice" ? null : snapshot.SyncCheckDeadlineUtc
        }.Where(candidate => candidate is { } deadline && deadline > snapshot.NowUtc)
         .OrderBy(candidate => candidate!.Value)
         .FirstOrDefault();
        // Secondary issues are computed against the snapshot's row kind. The owner-choice
        // diagnosis filters out the pending-decisions issue that would repeat its own headline.
        var issues = SecondaryIssues(snapshot.RowKind, report,
                snapshot.FolderKeyNeverOfferedLabel != null)
            .Where(issue => code != "folder.owner_choice" ||
                issue.Code != "secondary.owner_pending_decisions")
            .ToList();
        // Any remaining secondary issue appends the all-issues clause, so the resolution text also
        // waits on those issues.
        if (issues.Count > 0)
        {
            resolvedWhen = $"{resolvedWhen} {Loc.T("FolderDiagnosis_Resolved_AllIssues")}";
        }

        var evidence = Evidence(snapshot, freshness);
        // The filter compares localized labels, so it relies on Loc.T returning the same text here
        // as it does in Evidence for the freshness label.
        if (code is "folder.access_ended" or "folder.access_revoked")
        {
            // The freshness row would contradict this terminal projection in Copy diagnostics.
            evidence = evidence
                .Where(row => row.Label != Loc.T("FolderDiagnosis_Evidence_Freshness"))
                .ToList();
        }
        // Affected paths come from the raw report lists, whatever the primary row kind, so a
        // path-collision diagnosis can still list unreadable or integrity-failure paths.
        var affected = AffectedItems(report);
        // One name: value line per fact, joined with the platform newline. Missing report fields
        // print unavailable and empty lists print none. The folder-key-offer line is built only
        // for FolderKeyUnavailable rows or when offer diagnostics exist; otherwise it is null and
        // removed by the final filter. All timestamps use ExactTimestamp's UTC round-trip form.
        var technical =
            string.Join(Environment.NewLine, new[]
                {
                    $"code: {code}",
                    $"state: {snapshot.State}",
                    $"row: {snapshot.RowKind}",
                    $"phase: {report?.Phase.ToString() ?? "unavailable"}",
                    $"cause: {report?.Cause.ToString() ?? "unavailable"}",
                    $"contract: {report?.V.ToString() ?? "unavailable"}",
                    $"integrity-failures: {report?.IntegrityFailures.ToString() ?? "unavailable"}",
                    $"unreadable-local-files: {report?.UnreadableLocalFiles.ToString() ?? "unavailable"}",
                    $"unreadable-local-paths: {FormatList(report?.UnreadableLocalPaths)}",
                    $"over-relay-limit-files: {report?.OverRelayLimitFiles.ToString() ?? "unavailable"}",
                    $"over-relay-limit-paths: {FormatList(report?.OverRelayLimitPaths)}",
                    $"relay-upload-limit-bytes: {report?.RelayUploadLimitBytes.ToString() ?? "unavailable"}",
                    $"incompatible-names: {FormatList(report?.IncompatibleInboundPaths)}",
                    $"colliding-paths: {FormatList(report?.ManifestPathCollisionPairs?.Where(pair => pair is not null).Select(pair => $"{pair.FirstPath} <> {pair.SecondPath}").ToArray())}",
                    $"integrity-causes: {FormatList(report?.IntegrityFailureCauses)}",
                    $"integrity-paths: {FormatList(report?.IntegrityFailurePaths)}{(report?.IntegrityFailurePathsTruncated == true ? " (truncated)" : string.Empty)}",
                    $"agent-instance: {report?.AgentInstanceId ?? "unavailable"}",
                    snapshot.RowKind is FolderRowKind.FolderKeyUnavailable ||
                        snapshot.FolderKeyOfferDiagnostics != null
                        ? $"folder-key-offer: {snapshot.FolderKeyOfferDiagnostics ?? "unavailable"}"
                        : null,
                    $"report-sequence: {report?.ReportSequence.ToString() ?? "unavailable"}",
                    $"assignment-generation: {report?.AssignmentGeneration.ToString() ?? "unavailable"}",
                    $"evidence: {freshness}",
                    $"fact-reported-utc: {ExactTimestamp(report?.ReportedAtUtc)}",
                    $"last-report-utc: {ExactTimestamp(snapshot.ReportReceivedUtc)}",
                    $"last-attempt-utc: {ExactTimestamp(snapshot.LastAttemptUtc)}",
                    $"next-retry-utc: {ExactTimestamp(snapshot.NextRetryUtc)}",
                    $"decision-deadline-utc: {ExactTimestamp(nextDecisionOrTimeout)}",
                    $"app-version: {snapshot.AppVersion ?? "unavailable"}",
                    $"agent-version: {snapshot.AgentVersion ?? "unavailable"}",
                    $"folder-devices: {(snapshot.PeerDeviceNames.Count == 0 ? "unavailable" : string.Join(", ", snapshot.PeerDeviceNames))}",
                    $"folder-device-ids: {FormatList(snapshot.PeerDeviceNamesById.Keys.ToArray())}",
                    $"missing-peer-device-ids: {FormatList(report?.MissingPeerDeviceIds)}",
                    $"peer-progress-gaps: {FormatList(report?.PeerProgressGaps?.Select(gap => $"{gap.DeviceId} [{gap.Freshness}; reported={ExactTimestamp(gap.ReportedAtUtc)}]").ToArray())}"
                }
                .Where(static line => line is not null));
        // A blank why falls back to whatHappened, so the tooltip is never built from an empty
        // reason.
        var tooltip = string.IsNullOrWhiteSpace(why)
            ? whatHappened
            : why;
        // Tone comes from severity first and falls back to the code only for Attention results;
        // see ToneFor.
        var tone = ToneFor(code, severity, report);
        // NameProblems are filled only for Current evidence, matching the gate on the name-review
        // action in ProjectRow's PathCollision arm. Stale reports never offer name review.
        return new FolderStatusDiagnosis
        {
            Code = code,
            Severity = severity,
            Tone = tone,
            Headline = headline,
            WhatHappened = whatHappened,
            Why = why,
            DataSafety = dataSafety,
            AutomaticRecovery = automaticRecovery,
            LastAttemptUtc = snapshot.LastAttemptUtc,
            NextRetryUtc = snapshot.NextRetryUtc,
            DecisionDeadlineUtc = nextDecisionOrTimeout,
            ResolvedWhen = resolvedWhen,
            EvidenceRows = evidence,
            PrimaryAction = primaryAction,
            SecondaryActions = secondaryActions,
            SecondaryIssues = issues,
            AffectedItems = affected,
            // Name problems surface only from current evidence.
            NameProblems = freshness == FolderStatusEvidenceFreshness.Current
                ? FolderNameProblem.FromReport(report)
                : [],
            CanAcknowledge = false,
            TechnicalDetails = technical,
            EvidenceFreshness = freshness,
            RowText = headline,
            Tooltip = tooltip,
            AccessibilityText = $"{headline}. {whatHappened} {why} {dataSafety} {resolvedWhen}"
        };
    }

    /// <summary>
    /// Severity decides first, so only severities not matched above reach the code checks. Example:
    /// folder.backfill has Attention severity and gets the Progress tone. folder.status_stale
    /// contains neither unknown nor timed_out and ends as Action. folder.checking_timed_out gets
    /// Unknown.
    /// </summary>
    private static FolderStatusTone ToneFor(
        string code,
        FolderStatusSeverity severity,
        SyncStatusReport? report)
    {
        // Info is not an achieved current fact, so it must not wear the
        // Healthy finish that belongs to "up to date".
        if (severity == FolderStatusSeverity.Info)
        {
            return FolderStatusTone.Info;
        }

        if (severity == FolderStatusSeverity.Healthy)
        {
            return FolderStatusTone.Healthy;
        }

        if (severity == FolderStatusSeverity.Progress)
        {
            return FolderStatusTone.Progress;
        }

        if (severity == FolderStatusSeverity.Waiting)
        {
            return FolderStatusTone.Waiting;
        }

        if (severity == FolderStatusSeverity.Choice)
        {
            return FolderStatusTone.Choice;
        }

        // Case-insensitive substring tests, so every Attention code containing unknown or
        // timed_out shares the Unknown tone, including folder.sync_check_timed_out and
        // folder.unknown.
        if (code.Contains("unknown", StringComparison.OrdinalIgnoreCase) ||
            code.Contains("timed_out", StringComparison.OrdinalIgnoreCase))
        {
            return FolderStatusTone.Unknown;
        }

        if (code.Contains("download_integrity", StringComparison.OrdinalIgnoreCase))
        {
            return FolderStatusTone.Critical;
        }

        if (code is "folder.no_subscriber" or "folder.no_devices")
        {
            return FolderStatusTone.Info;
        }

        if (code == "folder.backfill")
        {
            return FolderStatusTone.Progress;
        }

        // A stranded folder holding the only copy of a peer's missing file is
        // surfaced as a critical risk rather than routine waiting.
        if (code == "folder.stranded_no_donor" && report?.DonorEvidence == DonorWaitEvidence.OnlyCopy)
        {
            return FolderStatusTone.Critical;
        }

        return FolderStatusTone.Action;
    }

    /// <summary>
    /// Lists problems other than the primary row. A complete typed issue list from the report is
    /// used on its own. Otherwise issues are inferred from counters, each suppressed when it would
    /// repeat the primary row kind. A null report gives an empty list.
    /// </summary>
    private static IReadOnlyList<FolderStatusIssue> SecondaryIssues(
        FolderRowKind primary,
        SyncStatusReport? report,
        bool folderKeyNeverOffered)
    {
        if (report is null)
        {
            return [];
        }

        var result = new List<FolderStatusIssue>();
        // Read the typed issue facts before the counter descriptions below.
        if (report.Issues is { Count: > 0 } &&
            report.IssuesComplete == true)
        {
            // Only active issues are read, at most the first 32, and codes are de-duplicated after
            // mapping, so the first issue with a given code wins. The early return means counters
            // are ignored even when they disagree with the typed list.
            foreach (var authored in report.Issues.Where(issue => issue.Active).Take(32))
            {
                // MapIssue returns null for issues that repeat the primary row, and those are
                // skipped rather than added.
                var mapped = MapIssue(authored, primary, folderKeyNeverOffered, report);
                if (mapped is not null &&
                    result.All(existing => existing.Code != mapped.Code))
                {
                    result.Add(mapped);
                }
            }

            return result;
        }

        // Donor waits are left out when the primary row already shows a donor wait or a stranded
        // donor state.
        if (report.WaitingForDonorFiles > 0 && primary != FolderRowKind.WaitingDonor &&
            primary != FolderRowKind.StrandedNoDonor)
        {
            result.Add(new FolderStatusIssue("secondary.donor_wait",
                Loc.TP("Detail_Issues_DonorWaiting", report.WaitingForDonorFiles),
                Action(FolderStatusActionId.OpenDevices)));
        }
        // Integrity failures are listed unless they are already the primary problem. The action
        // offered is a plain recheck.
        if (report.IntegrityFailures > 0 &&
            primary != FolderRowKind.DownloadIntegrityFailure)
        {
            result.Add(new FolderStatusIssue("secondary.download_integrity_failure",
                Loc.TF("Detail_Issues_IntegrityFailures",
                    report.IntegrityFailures.ToString("N0")),
                Action(FolderStatusActionId.CheckAgain)));
        }
        // Blocked files are listed only under BlockedGeneric, where no more specific row explains
        // them. The issue has no action.
        if (report.BlockedFiles > 0 && primary == FolderRowKind.BlockedGeneric)
        {
            result.Add(new FolderStatusIssue("secondary.blocked_files",
                Loc.TF("Detail_Issues_Blocked", report.BlockedFiles.ToString("N0")),
                null));
        }
        // Conflicts are listed unless the primary row is Conflicts. A LocalDivergence primary
        // still shows them.
        if (report.ConflictDecisionsRequired > 0 && primary != FolderRowKind.Conflicts)
        {
            result.Add(new FolderStatusIssue("secondary.conflicts",
                Loc.TF("Detail_Issues_Conflicts",
                    report.ConflictDecisionsRequired.ToString("N0")),
                Action(FolderStatusActionId.ShowConflictCopies)));
        }
        // Counter-only emitters use Cause when FilesInUse is absent.
        var filesInUse = report.FilesInUse > 0
            ? report.FilesInUse
            : report.Cause is SyncCause.FileInUse
                ? report.BlockedFiles
                : 0;
        // Example: FilesInUse 0, Cause FileInUse and BlockedFiles 4 give a count of 4. With any
        // other cause the count is 0 and no issue is added. The review action is always disabled.
        if (filesInUse > 0 && primary != FolderRowKind.WaitingFileInUse)
        {
            result.Add(new FolderStatusIssue("secondary.files_in_use",
                Loc.TF("Detail_Issues_FilesInUse",
                    filesInUse.ToString("N0")), Disabled(FolderStatusActionId.ReviewFilesInUse)));
        }
        // Keep legacy agents without counters mappable through their cause.
        var localChangesNotShared = report.LocalChangesNotSharedCount > 0
            ? report.LocalChangesNotSharedCount
            : report.Cause == SyncCause.LocalChangesNotShared ? report.BlockedFiles : 0;
        // Like files in use, the cause fallback borrows BlockedFiles as the count, and the issue
        // is suppressed when LocalChangesNotShared is already the primary row.
        if (localChangesNotShared > 0 && primary != FolderRowKind.LocalChangesNotShared)
        {
            result.Add(new FolderStatusIssue("secondary.local_changes",
                Loc.TF("Detail_Issues_LocalChangesNotShared",
                    localChangesNotShared.ToString("N0")),
                Action(FolderStatusActionId.ReviewLocalChanges)));
        }
        // Added whatever the primary row is, with a disabled review action. Create removes it only
        // from the owner-choice diagnosis.
        if (report.OwnerPendingDecisions > 0)
        {
            result.Add(new FolderStatusIssue("secondary.owner_pending_decisions",
                Loc.TP("Detail_Issues_OwnerPendingDecisions", report.OwnerPendingDecisions),
                Disabled(FolderStatusActionId.ReviewLocalChanges)));
        }
        // Without a collision counter, a PathCollision cause counts as exactly one collision.
        // Example: PathCollisions 0 with that cause gives 1; with another cause it gives 0 and no
        // issue.
        var pathCollisions = report.PathCollisions > 0
            ? report.PathCollisions
            : report.Cause == SyncCause.PathCollision ? 1 : 0;
        // The action matches the PathCollision arm: name review when FromReport finds problems,
        // otherwise open the folder. This choice does not check evidence freshness.
        if (pathCollisions > 0 && primary != FolderRowKind.PathCollision)
        {
            result.Add(new FolderStatusIssue("secondary.path_collisions",
                Loc.TF("Detail_Issues_PathCollisions",
                    pathCollisions.ToString("N0")),
                FolderNameProblem.FromReport(report).Count > 0
                    ? Action(FolderStatusActionId.ReviewNameProblems)
                    : Action(FolderStatusActionId.OpenFolder)));
        }

        return result;
    }

    /// <summary>
    /// Turns one typed issue into a secondary issue. It returns null when the issue repeats the
    /// primary row. Otherwise the code is prefixed with secondary. and paired with localized text
    /// and an optional action. Unrecognized codes still appear, as the additional-issue label
    /// followed by the raw code, with no action.
    /// </summary>
    private static FolderStatusIssue? MapIssue(
        SyncStatusIssue issue,
        FolderRowKind primary,
        bool folderKeyNeverOffered,
        SyncStatusReport report)
    {
        if (IsPrimaryIssue(issue.Code, primary))
        {
            return null;
        }

        var action = issue.Code switch
        {
            "donor_wait" => Action(FolderStatusActionId.OpenDevices),
            "conflicts" or "local_divergence" => Action(FolderStatusActionId.ShowConflictCopies),
            "local_changes_not_shared" => Action(FolderStatusActionId.ReviewLocalChanges),
            "path_collision" => FolderNameProblem.FromReport(report).Count > 0
                ? Action(FolderStatusActionId.ReviewNameProblems)
                : Action(FolderStatusActionId.OpenFolder),
            "file_in_use" => Disabled(FolderStatusActionId.ReviewFilesInUse),
            "download_integrity_failure" => Action(FolderStatusActionId.CheckAgain),
            "folder_not_writable" => Action(FolderStatusActionId.OpenFolder),
            "folder_key_unavailable" => Action(FolderStatusActionId.OpenDevices),
            _ => null
        };

        if (issue.Code == "donor_wait" &&
            primary is FolderRowKind.WaitingDonor or FolderRowKind.StrandedNoDonor)
        {
            return null;
        }

        // A missing count becomes 0, so count-based texts always format. A conflicts issue without
        // a count reads as zero conflicts.
        var count = issue.Count ?? 0;
        // conflicts and local_divergence share the conflicts wording, and owner_pending_decisions
        // has text but no action. Codes listed only in IsPrimaryIssue, such as disk_full, fall to
        // the additional-issue text when they are not primary.
        var text = issue.Code switch
        {
            "donor_wait" => Loc.TP("Detail_Issues_DonorWaiting", count),
            "conflicts" or "local_divergence" => Loc.TF("Detail_Issues_Conflicts",
                count.ToString("N0")),
            "local_changes_not_shared" => Loc.TF("Detail_Issues_LocalChangesNotShared",
                count.ToString("N0")),
            "path_collision" => Loc.TF("Detail_Issues_PathCollisions",
                count.ToString("N0")),
            "file_in_use" => Loc.TF("Detail_Issues_FilesInUse",
                count.ToString("N0")),
            "owner_pending_decisions" => Loc.TP("Detail_Issues_OwnerPendingDecisions", count),
            "download_integrity_failure" => Loc.TF("Detail_Issues_IntegrityFailures",
                count.ToString("N0")),
            "uploads_held" => Loc.T("Dash_State_UploadsHeld"),
            "folder_not_writable" => Loc.T("Dash_State_FolderNotWritable"),
            "file_over_relay_limit" => Loc.T("Dash_State_FileOverRelayLimit"),
            "folder_key_unavailable" => FolderKeyUnavailableHeadline(folderKeyNeverOffered),
            _ => Loc.T("FolderDiagnosis_IssueAdditional") + ": " + issue.Code
        };
        return new FolderStatusIssue("secondary." + issue.Code, text, action);
    }

    /// <summary>
    /// True when a typed issue code describes the same problem as the primary row kind. The three
    /// peer codes all match WaitingPeer, and donor_wait matches both donor rows. Codes not listed
    /// are never primary.
    /// </summary>
    private static bool IsPrimaryIssue(string code, FolderRowKind primary)
    {
        return code switch
        {
            "disk_full" => primary == FolderRowKind.DiskFull,
            "signed_out" => primary == FolderRowKind.SignedOut,
            "root_missing" => primary == FolderRowKind.RootMissing,
            "quota_exceeded" => primary == FolderRowKind.Quota,
            "local_folder_unreadable" => primary == FolderRowKind.LocalFolderUnreadable,
            "folder_not_writable" => primary == FolderRowKind.FolderNotWritable,
            "file_over_relay_limit" => primary == FolderRowKind.FileOverRelayLimit,
            "folder_key_unavailable" => primary == FolderRowKind.FolderKeyUnavailable,
            "server_unreachable" => primary == FolderRowKind.WaitingServer,
            "peer_offline" or "peer_syncing" or "peer_status_unknown" =>
                primary == FolderRowKind.WaitingPeer,
            "rate_limited" => primary == FolderRowKind.WaitingRateLimited,
            "file_in_use" => primary == FolderRowKind.WaitingFileInUse,
            "uploads_held" => primary == FolderRowKind.WaitingUploadsHeld,
            "joined_not_syncing" => primary == FolderRowKind.JoinedNotSyncing,
            "no_subscriber" => primary == FolderRowKind.NoSubscriber,
            "donor_wait" => primary is FolderRowKind.WaitingDonor or FolderRowKind.StrandedNoDonor,
            "local_divergence" => primary == FolderRowKind.LocalDivergence,
            "path_collision" => primary == FolderRowKind.PathCollision,
            "local_changes_not_shared" => primary == FolderRowKind.LocalChangesNotShared,
            "conflicts" => primary == FolderRowKind.Conflicts,
            "download_integrity_failure" => primary == FolderRowKind.DownloadIntegrityFailure,
            _ => false
        };
    }

    /// <summary>
    /// Builds the labeled evidence rows. The freshness row is always first, and its value key is
    /// built from the enum name, e.g. Stale gives FolderDiagnosis_Freshness_Stale. Every other row
    /// appears only when its data exists.
    /// </summary>
    private static IReadOnlyList<FolderStatusEvidenceRow> Evidence(
        FolderStatusDiagnosisSnapshot snapshot,
        FolderStatusEvidenceFreshness freshness)
    {
        var report = snapshot.Report;
        var rows = new List<FolderStatusEvidenceRow>
        {
            new(Loc.T("FolderDiagnosis_Evidence_Freshness"),
                Loc.T($"FolderDiagnosis_Freshness_{freshness}"))
        };
        // The report-receipt, attempt and retry rows use local time for display. The technical
        // block keeps the same values in exact UTC.
        if (snapshot.ReportReceivedUtc is { } received)
        {
            rows.Add(new FolderStatusEvidenceRow(
                Loc.T("FolderDiagnosis_Evidence_LastReport"),
                LauncherHelpers.FormatLocalDateTime(received)));
        }
        if (snapshot.LastAttemptUtc is { } attempt)
        {
            rows.Add(new FolderStatusEvidenceRow(
                Loc.T("FolderDiagnosis_Evidence_LastAttempt"),
                LauncherHelpers.FormatLocalDateTime(attempt)));
        }
        if (snapshot.NextRetryUtc is { } nextRetry)
        {
            rows.Add(new FolderStatusEvidenceRow(
                Loc.T("FolderDiagnosis_Evidence_NextRetry"),
                LauncherHelpers.FormatLocalDateTime(nextRetry)));
        }
        if (report is not null)
        {
            // Progress appears when either counter is positive. Example: FilesDone 0 of FilesTotal
            // 120 still shows 0 / 120.
            if (report.FilesTotal > 0 || report.FilesDone > 0)
            {
                rows.Add(new FolderStatusEvidenceRow(
                    Loc.T("FolderDiagnosis_Evidence_Progress"),
                    $"{report.FilesDone:N0} / {report.FilesTotal:N0}"));
            }
            if (report.DiskFreeBytes > 0L)
            {
                rows.Add(new FolderStatusEvidenceRow(
                    Loc.T("FolderDiagnosis_Evidence_FreeSpace"),
                    LauncherHelpers.FormatSize(report.DiskFreeBytes)));
            }
            // Only an explicit false adds the incomplete-coverage row. A null IssuesComplete adds
            // nothing.
            if (report.IssuesComplete == false)
            {
                rows.Add(new FolderStatusEvidenceRow(
                    Loc.T("FolderDiagnosis_Evidence_IssueCoverage"),
                    Loc.T("FolderDiagnosis_IssueCoverage_Incomplete")));
            }
        }

        // The raw role string is parsed, and its resource key is what is shown, so the role
        // appears in localized form rather than as stored.
        if (!string.IsNullOrWhiteSpace(snapshot.CurrentRole))
        {
            rows.Add(new FolderStatusEvidenceRow(
                Loc.T("FolderDiagnosis_Evidence_Role"),
                Loc.T(ContactFolderVocabulary.RoleResourceKey(
                    ContactFolderVocabulary.ParseRole(snapshot.CurrentRole)))));
        }
        if (!string.IsNullOrWhiteSpace(snapshot.RefinementEvidence))
        {
            rows.Add(new FolderStatusEvidenceRow(
                Loc.T("FolderDiagnosis_Evidence_Check"),
                snapshot.RefinementEvidence));
        }
        // The device list reuses the folder-scope action text as its label.
        if (snapshot.PeerDeviceNames.Count > 0)
        {
            rows.Add(new FolderStatusEvidenceRow(
                Loc.T("FolderDiagnosis_Action_OpenFolderScope"),
                string.Join(", ", snapshot.PeerDeviceNames)));
        }
        return rows;
    }

    /// <summary>
    /// Explains files refused as too large for the relay. Paths are sanitized, container-style on
    /// non-Windows, then split into attributed paths with a known limit and generic paths without
    /// one, each getting its own clause. Without a positive limit every path is generic. Example:
    /// positive limit, paths a and b, unattributed b gives an over-limit clause for a and a
    /// too-large clause for b.
    /// </summary>
    internal static string DescribeOverRelayLimit(SyncStatusReport report)
    {
        var containerPath = !OperatingSystem.IsWindows();
        var sanitized = SyncStatusReport.SanitizeAffectedPaths(report.OverRelayLimitPaths, containerPath);
        // The ellipsis means more files exist than are listed: either the agent marked the list
        // truncated or the file count exceeds the sanitized paths. Example: 5 files and 3 paths
        // give the ellipsis. It is attached only to the last clause.
        var truncatedSuffix = report.OverRelayLimitPathsTruncated ||
            report.OverRelayLimitFiles > sanitized.Count
                ? " …"
                : string.Empty;
        var limitBytes = report.RelayUploadLimitBytes;
        // With no usable paths, the file count stands in for the list, together with the limit
        // when one is known.
        if (sanitized.Count == 0)
        {
            return limitBytes > 0
                ? Loc.TF("Dash_Attention_FileOverRelayLimit",
                    report.OverRelayLimitFiles.ToString("N0"),
                    VellaTor.Core.Transfers.RelayTransferLimits.Describe(limitBytes))
                : Loc.TF("Dash_Attention_FileRefusedAsTooLarge",
                    report.OverRelayLimitFiles.ToString("N0"));
        }

        // Paths without a known limit are grouped without a named maximum.
        HashSet<string> unattributed = limitBytes <= 0
            ? new HashSet<string>(sanitized, StringComparer.Ordinal)
            : new HashSet<string>(
                SyncStatusReport.SanitizeAffectedPaths(report.OverRelayLimitUnattributedPaths, containerPath),
                StringComparer.Ordinal);
        var attributed = sanitized.Where(path => !unattributed.Contains(path)).ToArray();
        var generic = sanitized.Where(unattributed.Contains).ToArray();
        var clauses = new List<string>();
        if (attributed.Length > 0)
        {
            clauses.Add(Loc.TF("Dash_Attention_FileOverRelayLimit",
                string.Join(", ", attributed) + (generic.Length == 0 ? truncatedSuffix : string.Empty),
                VellaTor.Core.Transfers.RelayTransferLimits.Describe(limitBytes)));
        }
        if (generic.Length > 0)
        {
            clauses.Add(Loc.TF("Dash_Attention_FileRefusedAsTooLarge",
                string.Join(", ", generic) + truncatedSuffix));
        }
        return string.Join(" ", clauses);
    }

    /// <summary>
    /// A zero or negative unreadable count gives the whole-folder message. Otherwise the files
    /// message is used, plus an excluded note listing the sanitized paths when any survive
    /// sanitizing.
    /// </summary>
    internal static string DescribeLocalUnreadable(SyncStatusReport report)
    {
        if (report.UnreadableLocalFiles <= 0)
        {
            return Loc.T("Dash_Attention_LocalFolderUnreadable");
        }

        var paths = SyncStatusReport.SanitizeAffectedPaths(
            report.UnreadableLocalPaths, !OperatingSystem.IsWindows());
        var text = Loc.T("Dash_Attention_FilesUnreadable");
        return paths.Count == 0
            ? text
            : text + " " + Loc.TF("Dash_Excluded_Note", string.Join(", ", paths));
    }

    /// <summary>
    /// Null and empty lists both print none, so the technical block never shows an empty value.
    /// </summary>
    private static string FormatList(IReadOnlyList<string>? values)
    {
        return values is { Count: > 0 }
            ? string.Join(", ", values)
            : "none";
    }

    /// <summary>
    /// Collects example paths from every per-problem list plus the current file. Null lists count
    /// as empty, and the combined list is sanitized once at the end. A null report gives an empty
    /// list.
    /// </summary>
    private static IReadOnlyList<string> AffectedItems(SyncStatusReport? report)
    {
        if (report is null)
        {
            return [];
        }

        // Sources are interleaved breadth-first, one path from each source per round.
        IReadOnlyList<string>[] sources =
        [
            report.IntegrityFailurePaths ?? [],
            report.UnreadableLocalPaths ?? [],
            report.OverRelayLimitPaths ?? [],
            report.RemoteDeletePaths ?? [],
            report.TwoSidedEditPaths ?? [],
            report.LocalChangesNotShared ?? [],
            report.WaitingForDonorPaths ?? [],
            report.IncompatibleInboundPaths ?? [],
            report.CaseVariantHeldPaths ?? [],
            string.IsNullOrWhiteSpace(report.CurrentFile) ? [] : [report.CurrentFile]
        ];
        var candidates = new List<string>();
        // Example: integrity paths i1 and i2, unreadable path u1 and all other lists empty give
        // depth 2 and candidates i1, u1, i2. Each problem type is represented before any type
        // repeats, and filtering is left to SanitizeAffectedPaths.
        var depth = sources.Max(source => source.Count);
        for (var position = 0; position < depth; position++)
        {
            foreach (var source in sources)
            {
                if (position < source.Count)
                {
                    candidates.Add(source[position]);
                }
            }
        }
        return VellaTor.Core.Sync.SyncStatusReport.SanitizeAffectedPaths(candidates, !OperatingSystem.IsWindows());
    }

    /// <summary>
    /// The generic integrity reason is always the start. A positive failure count appends a count
    /// sentence, which names the recorded causes, comma-joined, when there are any.
    /// </summary>
    private static string DescribeIntegrityFailure(SyncStatusReport? report)
    {
        var why = Loc.T("FolderDiagnosis_Why_Integrity");
        if (report is null || report.IntegrityFailures <= 0)
        {
            return why;
        }

        var cause = report.IntegrityFailureCauses is { Count: > 0 } causes
            ? string.Join(", ", causes)
            : null;
        var count = cause is null
            ? Loc.TF("FolderDiagnosis_Why_IntegrityCount",
                report.IntegrityFailures.ToString("N0"))
            : Loc.TF("FolderDiagnosis_Why_IntegrityCountCause",
                report.IntegrityFailures.ToString("N0"),
                cause);
        return why + " " + count;
    }

    /// <summary>
    /// Tested in order: mixed, then two-sided edits only, then remote deletes only. When both
    /// counters are zero, the generic local-divergence text is used.
    /// </summary>
    private static string DescribeDivergence(SyncStatusReport report)
    {
        // Two-sided edits and remote deletes are distinct recovery choices;
        // a mixed sample names both.
        if (report.RemoteDeleteDivergences > 0 && report.TwoSidedEditConflicts > 0)
        {
            return Loc.T("Dash_Attention_MixedDivergence");
        }

        if (report.TwoSidedEditConflicts > 0)
        {
            return Loc.T("Dash_Attention_TwoSidedEditConflict");
        }

        return report.RemoteDeleteDivergences > 0
            ? Loc.T("Dash_Attention_RemoteDeleteDivergence")
            : Loc.T("Dash_Attention_LocalDivergence");
    }

    /// <summary>
    /// Current requires the report to have been received within the freshness window and, when the
    /// agent stamped ReportedAtUtc, that stamp to be within the window too. A missing report or
    /// receive time gives Unavailable.
    /// </summary>
    private static FolderStatusEvidenceFreshness StructuredFreshness(FolderStatusDiagnosisSnapshot snapshot)
    {
        if (snapshot.Report is null || snapshot.ReportReceivedUtc is null)
        {
            return FolderStatusEvidenceFreshness.Unavailable;
        }

        // An up-to-date row with no authored time is always Stale, even if it was just received,
        // so an up-to-date claim is Current only when the agent dated it.
        if (snapshot.Report.ReportedAtUtc is null &&
            snapshot.RowKind is FolderRowKind.UpToDate or FolderRowKind.UpToDateVerified)
        {
            return FolderStatusEvidenceFreshness.Stale;
        }

        return FolderPresentationReducer.IsStatusReportFresh(snapshot.ReportReceivedUtc, snapshot.NowUtc) &&
            (snapshot.Report.ReportedAtUtc is not { } authored ||
                FolderPresentationReducer.IsStatusReportFresh(authored, snapshot.NowUtc))
                ? FolderStatusEvidenceFreshness.Current
                : FolderStatusEvidenceFreshness.Stale;
    }

    /// <summary>
    /// The signal must be non-None, have an observation time no later than NowUtc, and be no older
    /// than the window. Example: observed 10:00 and now 09:59 gives false. Now equal to 10:00 plus
    /// the window gives true, and one tick later gives false.
    /// </summary>
    private static bool IsLegacyCurrent(FolderStatusDiagnosisSnapshot snapshot)
    {
        return snapshot.LegacySignal != FolderStatusSignal.None &&
            snapshot.LegacySignalObservedUtc is { } observed &&
            snapshot.NowUtc >= observed &&
            snapshot.NowUtc - observed <= FolderPresentationReducer.StatusReportFreshnessWindow;
    }

    /// <summary>
    /// A null deadline never expires, and reaching the deadline exactly counts as expired.
    /// </summary>
    private static bool IsExpired(DateTimeOffset? deadlineUtc, DateTimeOffset nowUtc)
    {
        return deadlineUtc is { } deadline && nowUtc >= deadline;
    }

    /// <summary>
    /// MainWindow supplies the resource key for each phase, so syncing headlines here use the same
    /// text as elsewhere.
    /// </summary>
    private static string HeadlineForPhase(SyncPhase phase)
    {
        return Loc.T(MainWindow.SyncingStatusKey(phase));
    }

    /// <summary>
    /// All three peer codes are used only under Waiting severity, so the choice changes the Code
    /// field and the technical code line, not the tone. Causes other than the three listed give
    /// folder.peer_wait.
    /// </summary>
    private static string PeerCode(SyncCause cause)
    {
        return cause switch
        {
            SyncCause.PeerSyncing => "folder.peer_syncing",
            SyncCause.PeerOffline => "folder.peer_offline_legacy",
            SyncCause.PeerStatusUnknown => "folder.peer_status_unknown",
            _ => "folder.peer_wait"
        };
    }

    /// <summary>
    /// Priority: refinement evidence first, then the fleet-coverage list when peer status is
    /// unknown and devices are missing, then the folder's device names, then cause-based text.
    /// Example: Cause PeerOffline, QueuedUploads 3 and no device names give the formatted
    /// peer-waiting text with 3.
    /// </summary>
    private static string DescribePeerWait(
        FolderStatusDiagnosisSnapshot snapshot,
        SyncStatusReport report)
    {
        if (!string.IsNullOrWhiteSpace(snapshot.RefinementEvidence))
        {
            return snapshot.RefinementEvidence;
        }

        if (report.Cause == SyncCause.PeerStatusUnknown &&
            report.MissingPeerDeviceIds is { Count: > 0 })
        {
            return DescribeFleetCoverage(snapshot, report);
        }
        if (snapshot.PeerDeviceNames.Count > 0)
        {
            return $"{Loc.T("FolderDiagnosis_Why_PeerUnknown")} {Loc.T("FolderDiagnosis_Action_OpenFolderScope")}: {string.Join(", ", snapshot.PeerDeviceNames)}.";
        }

        return (report.Cause == SyncCause.PeerSyncing)
            ? Loc.T("Dash_Waiting_PeerSyncing")
            : report.Cause == SyncCause.PeerOffline && report.QueuedUploads > 0
                ? Loc.TF("Dash_Waiting_Peer", report.QueuedUploads)
                : Loc.T("FolderDiagnosis_Why_PeerUnknown");
    }

    /// <summary>
    /// Names devices whose progress is missing or stale. Typed progress gaps are preferred. Stale
    /// and never-reported gaps get a freshness suffix, and names are de-duplicated
    /// case-insensitively. When no name survives, only the generic incomplete-check body is
    /// returned.
    /// </summary>
    private static string DescribeFleetCoverage(
        FolderStatusDiagnosisSnapshot snapshot,
        SyncStatusReport report)
    {
        // The ?? applies after the Select, so only the missing-id fallback is converted. Those
        // gaps get freshness unknown, which adds no suffix.
        var gaps = report.PeerProgressGaps ?? (report.MissingPeerDeviceIds ?? [])
            .Select(id => new PeerProgressGap(id, "unknown", null))
            .ToArray();
        var names = gaps
            .Select(gap =>
            {
                // A blank id skips the dictionary lookup, and the resolver then gets null as the
                // known name together with the raw id.
                var name = FolderPeerDisplayName.Resolve(
                    !string.IsNullOrWhiteSpace(gap.DeviceId) &&
                    snapshot.PeerDeviceNamesById.TryGetValue(gap.DeviceId, out var known)
                        ? known
                        : null,
                    gap.DeviceId);
                var state = gap.Freshness switch
                {
                    "stale" => Loc.T("FolderDiagnosis_Freshness_Stale"),
                    "never" => Loc.T("FolderDiagnosis_Freshness_Unavailable"),
                    _ => string.Empty
                };
                return string.IsNullOrWhiteSpace(state) ? name : $"{name} — {state}";
            })
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (names.Length > 0)
        {
            return $"{Loc.T("SyncCheck_Incomplete_Body")} {Loc.T("FolderDiagnosis_Action_OpenFolderScope")}: {string.Join(", ", names)}.";
        }

        return Loc.T("SyncCheck_Incomplete_Body");
    }

    /// <summary>
    /// Concatenates gap ids and missing ids without removing duplicates. CoverageGapIsWait only
    /// tests for any online match, and DescribeOfflineCoverage de-duplicates the resolved names.
    /// </summary>
    private static IEnumerable<string> CoverageGapIds(SyncStatusReport report)
    {
        return (report.PeerProgressGaps?.Select(gap => gap.DeviceId) ?? [])
            .Concat(report.MissingPeerDeviceIds ?? []);
    }

    /// <summary>
    /// Names the coverage-gap devices as offline peers. Null ids become empty strings before the
    /// lookup, so the dictionary is never asked for a null key. Names that resolve blank are
    /// dropped, and with none left the unnamed offline text is returned.
    /// </summary>
    private static string DescribeOfflineCoverage(
        FolderStatusDiagnosisSnapshot snapshot,
        SyncStatusReport report)
    {
        var names = CoverageGapIds(report)
            .Select(id => id ?? string.Empty)
            .Select(id => FolderPeerDisplayName.Resolve(
                snapshot.PeerDeviceNamesById.TryGetValue(id, out var name) ? name : null,
                id))
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (names.Length > 0)
        {
            return Loc.TF("FolderDiagnosis_Why_OfflinePeerNamed", string.Join(", ", names));
        }

        return Loc.T("FolderDiagnosis_Why_OfflinePeer");
    }

    /// <summary>
    /// Owner and editor, compared case-insensitively, get the writer wording. Any other role,
    /// including null, gets the reader wording.
    /// </summary>
    private static string DescribeLocalChanges(string? currentRole)
    {
        return string.Equals(currentRole, "owner", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(currentRole, "editor", StringComparison.OrdinalIgnoreCase)
                ? Loc.T("FolderDiagnosis_Why_LocalChangesNotShared")
                : Loc.T("FolderDiagnosis_Why_LocalChangesNotShared_Reader");
    }

    /// <summary>
    /// Incompatible inbound names lead with the naming instructions, adding case-variant text when
    /// holds exist. Otherwise the collision text is used, preceded by case-variant text when holds
    /// exist. Example: PathCollisions 3 and CaseVariantHoldCount 1 give both texts, while
    /// PathCollisions 1 gives only the case-variant text.
    /// </summary>
    internal static string PathCollisionAttention(SyncStatusReport report)
    {
        // The larger of the counter and the number of sanitized held paths is used, so either
        // source alone can signal holds.
        var caseVariantCount = Math.Max(
            report.CaseVariantHoldCount,
            SyncStatusReport.SanitizeAffectedPaths(
                report.CaseVariantHeldPaths, false).Count);
        var hasIncompatibleNames = SyncStatusReport.SanitizeAffectedPaths(
            report.IncompatibleInboundPaths, false).Count > 0;

        if (hasIncompatibleNames)
        {
            return caseVariantCount > 0
                ? Loc.T("FolderName_Instructions") + "\n\n" +
                    Loc.T("Dash_Attention_CaseVariantHeld")
                : Loc.T("FolderName_Instructions");
        }

        if (caseVariantCount == 0)
        {
            return Loc.T("Dash_Attention_PathCollision");
        }

        return report.PathCollisions > caseVariantCount
            ? Loc.T("Dash_Attention_CaseVariantHeld") + "\n\n" +
                Loc.T("Dash_Attention_PathCollision")
            : Loc.T("Dash_Attention_CaseVariantHeld");
    }

    /// <summary>
    /// When FromReport finds name problems, the attention text is returned alone. Otherwise the
    /// sanitized incompatible and case-variant paths are appended as bullet lines.
    /// </summary>
    private static string DescribePathCollision(SyncStatusReport report)
    {
        if (FolderNameProblem.FromReport(report).Count > 0)
        {
            return PathCollisionAttention(report);
        }

        var examples = SyncStatusReport
            .SanitizeAffectedPaths(report.IncompatibleInboundPaths, false)
            .Concat(SyncStatusReport.SanitizeAffectedPaths(
                report.CaseVariantHeldPaths, false))
            .ToList();
        return examples.Count == 0
            ? PathCollisionAttention(report)
            : PathCollisionAttention(report) + "\n\n" +
                string.Join('\n', examples.Select(path => "• " + path));
    }

    /// <summary>
    /// The label comes from ActionKey, and enabled actions carry no unavailable reason.
    /// </summary>
    private static FolderStatusAction Action(FolderStatusActionId id)
    {
        return new FolderStatusAction(id, Loc.T(ActionKey(id)), IsEnabled: true);
    }

    /// <summary>
    /// A disabled action is still shown, but not enabled. Every disabled action carries the same
    /// unavailable-reason text.
    /// </summary>
    private static FolderStatusAction Disabled(FolderStatusActionId id)
    {
        return new FolderStatusAction(id, Loc.T(ActionKey(id)),
            IsEnabled: false,
            UnavailableReason: Loc.T("FolderDiagnosis_Action_Unavailable"));
    }

    /// <summary>
    /// StopSyncingHere borrows the remove-folder title. Every other id maps to the prefix plus its
    /// enum name, e.g. CheckAgain gives FolderDiagnosis_Action_CheckAgain.
    /// </summary>
    private static string ActionKey(FolderStatusActionId id)
    {
        return id == FolderStatusActionId.StopSyncingHere
            ? "Main_RemoveFolder_StopHereTitle"
            : $"FolderDiagnosis_Action_{id}";
    }

    /// <summary>
    /// Values are converted to UTC and written in the round-trip O format. Null prints unavailable.
    /// </summary>
    private static string ExactTimestamp(DateTimeOffset? value)
    {
        return value?.ToUniversalTime().ToString("O") ?? "unavailable";
    }
}

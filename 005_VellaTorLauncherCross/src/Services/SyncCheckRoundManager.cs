using System.Text.Json;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Pure per-folder snapshot policy. Kept as a free static that takes its inputs as parameters rather than
/// reading client state.
/// </summary>
internal static class SyncCheckFolderSnapshotPolicy
{
    /// <summary>
    /// A folder that is not subscribed is never busy or waiting, though it can still be
    /// unavailable, for example with RemoveNeeded.
    /// </summary>
    internal static SyncCheckFolderAvailability Decide(
        FolderSyncState syncState,
        string? durableRestingState,
        SyncStatusReport? report)
    {
        // A folder is subscribed on this device unless folder-sync reports it as not subscribed or to be
        // removed, or its durable resting state says it is not synced here or no longer shared.
        bool subscriptionEnabled = syncState is not (FolderSyncState.NotSubscribed or FolderSyncState.RemoveNeeded)
            && durableRestingState != "not-synced-here"
            && durableRestingState != "no-longer-shared";
        // Waiting for a donor needs both the WaitingForDonorFiles cause and a positive file count;
        // a zero count with that cause leaves the folder busy rather than waiting.
        bool waitingForDonor = subscriptionEnabled && report?.Cause == SyncCause.WaitingForDonorFiles && report.WaitingForDonorFiles > 0;
        // FolderSyncState.Error counts as unavailable unless the report's cause is SyncCause.ProgressUnavailable.
        bool unavailable = syncState is FolderSyncState.RemoveNeeded or FolderSyncState.NotCurrentDevice
                or FolderSyncState.PartialOffline or FolderSyncState.Offline
            || (syncState == FolderSyncState.Error && report?.Cause != SyncCause.ProgressUnavailable);
        // Even when the report's cause is not SyncCause.ProgressUnavailable, an Error state whose
        // report is also in SyncPhase.Error ends up not unavailable, so it falls through to busy
        // instead.
        if (syncState == FolderSyncState.Error && report is { Phase: SyncPhase.Error })
        {
            // A round that has already finished with an engine error is not reported as unavailable.
            unavailable = false;
        }

        // Busy unless the report shows a current phase with a digest.
        bool busy = subscriptionEnabled && !waitingForDonor
            && (unavailable || report is null || report.Phase != SyncPhase.Current || string.IsNullOrEmpty(report.Digest));

        // Donor counts are copied from the report even when waitingForDonor is false; a null
        // report gives zero for both.
        return new SyncCheckFolderAvailability(subscriptionEnabled, busy, unavailable, waitingForDonor,
            report?.WaitingForDonorFiles ?? 0, report?.DonorWaitHours ?? 0);
    }
}

/// <summary>
/// Flags are independent outputs of Decide; for example Unavailable and Busy are both true for a
/// subscribed offline folder.
/// </summary>
internal readonly record struct SyncCheckFolderAvailability(
    bool SubscriptionEnabled,
    bool Busy,
    bool Unavailable,
    bool WaitingForDonor,
    int WaitingForDonorFiles,
    int DonorWaitHours);

/// <summary>One folder's snapshot.</summary>
public sealed record SyncCheckFolderInput(
    string FolderId,
    string DisplayName,
    string LocalPath,
    string Digest,
    int FileCount,
    long TotalBytes,
    string Phase,
    bool SubscriptionEnabled,
    bool Busy,
    bool WaitingForDonor = false,
    int WaitingForDonorFiles = 0,
    int DonorWaitHours = 0);

/// <summary>
/// Immutable handle of a sync-check round: everything needed from the context that originally started the
/// round rides on the handle.
/// </summary>
public sealed record SyncCheckRoundHandle(
    string RoundId,
    IReadOnlyList<string> FolderIds,
    IReadOnlyDictionary<string, string> FolderNames,
    IReadOnlyDictionary<string, string> FolderPaths,
    DateTimeOffset ExpiresAtUtc,
    long AccountGeneration,
    string AccountPrincipalId,
    IReadOnlyDictionary<string, IReadOnlySet<string>>? SubscribedDeviceIds = null);

/// <summary>
/// Carries the round id so callers can tell which swept round the failure refers to.
/// </summary>
public sealed class SyncCheckRoundGoneException : Exception
{
    public SyncCheckRoundGoneException(string roundId) : base($"Sync-check round {roundId} is no longer available (expired and swept).") => RoundId = roundId;
    public string RoundId { get; }
}

/// <summary>
/// Expired sits beside the outcome so a poll can report expiry without throwing
/// SyncCheckRoundGoneException.
/// </summary>
public sealed record SyncCheckPoll(SyncCheckOutcome Outcome, bool Expired);

using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// Members moved here out of MainWindow pieces that are still held out of the build, because code
// that builds (State/SendResultState.cs, ...) calls them. Each stands here once: the piece it came
// from no longer declares it.
public partial class MainWindow
{
    // From MainWindow.HomeSyncStatus.cs.
    internal static bool IsAutomaticAttentionEligible(
        SyncStatusReport report,
        SyncCause candidateCause)
    {
        // A present-but-unusable peer raises automatic attention only when the donor gave a
        // partial response. Conflict, mixed-outcome and unsupported-Android causes never raise
        // it.
        if (candidateCause == SyncCause.PeerPresentUnusable)
        {
            return report.DonorEvidence == DonorWaitEvidence.PartialResponse;
        }
        if (candidateCause == SyncCause.AndroidKeepMyPhoneUnsupported
            || candidateCause is SyncCause.ConflictDecisionRequired or SyncCause.MixedOutcome)
        {
            return false;
        }
        return true;
    }

    // From MainWindow.LifecycleSync.cs.
    /// <summary>
    /// Returns the device names with blank entries dropped, whitespace trimmed and case-insensitive
    /// duplicates removed, keeping first-seen order. For example, [" Laptop", "laptop", ""] becomes
    /// ["Laptop"]. A null or empty input yields an empty array, never null.
    /// </summary>
    internal static IReadOnlyList<string> SanitizeDeviceNames(IReadOnlyList<string>? names)
    {
        if (names is null || names.Count == 0)
            return Array.Empty<string>();

        return names
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static IReadOnlyList<string> DonorWaitCandidates(SyncStatusReport r, DonorWaitPeers peers)
    {
        // Known donor names are the best live hint; fall back to offline devices only when the core
        // does not name a donor.
        var known = SanitizeDeviceNames(r.DonorDeviceNames);
        return known.Count > 0 ? known : peers.Offline;
    }

    private static string JoinDeviceNames(IReadOnlyList<string> names)
    {
        // The first three distinct names are shown, and the overflow count is measured against the
        // full input count. For example, five names with no repeats show three and add "+2"
        // wording. Case-only repeats in the input also add to that overflow count.
        var shown = names.Distinct(StringComparer.CurrentCultureIgnoreCase).Take(3).ToArray();
        var joined = string.Join(", ", shown);
        return names.Count > shown.Length
            ? joined + " " + Loc.TF("Dash_Waiting_DonorAndMore", names.Count - shown.Length)
            : joined;
    }

    internal static string DescribeDonorWaitStatus(SyncStatusReport r, DonorWaitPeers peers = default)
    {
        var candidates = DonorWaitCandidates(r, peers);
        // The multi-device wording names the first candidate and counts the rest. For example,
        // three candidates pass the first name and 2.
        return candidates.Count switch
        {
            0 => Loc.T("Dash_State_WaitingForSource"),
            1 => Loc.TF("Dash_State_WaitingForDevice", candidates[0]),
            _ => Loc.TF("Dash_State_WaitingForDeviceMulti", candidates[0], candidates.Count - 1)
        };
    }

    /// <summary>
    /// The branches run from most specific to least specific. Named donors come first, then offline
    /// peers, then an online roster, then a known-empty roster. Only when the roster is still
    /// unresolved does the bare donor wording apply.
    /// </summary>
    internal static string DescribeDonorWait(SyncStatusReport r, DonorWaitPeers peers = default)
    {
        // "Waiting: N new file(s) from <name>" — plain "donor" when the teammate isn't known,
        // because nobody knows what a donor is. Known donor names must win over a
        // single offline stale device.
        var files = Loc.TP("Dash_Waiting_DonorFiles", r.WaitingForDonorFiles);
        var names = SanitizeDeviceNames(r.DonorDeviceNames);
        if (names.Count > 0)
        {
            // A known donor that needs access gets its own wording, so the user sees that access
            // is the blocker rather than the device being away.
            return Loc.TF(r.KnownDonorNeedsAccess ? "Dash_Waiting_KnownDonorNeedsAccess" : "Dash_Waiting_KnownDonor", files, JoinDeviceNames(names));
        }

        // Donor not in the core's known-device list. When a peer is OFFLINE, say so instead of
        // pretending another device will supply what the donor owes.
        if (peers.Offline.Count > 0)
        {
            return Loc.TF("Dash_Waiting_DonorOfflineDevices", files, JoinDeviceNames(peers.Offline));
        }

        // Peers exist and are online but none is the donor itself.
        if (peers.PeerCount is > 0)
        {
            return Loc.TF("Dash_Waiting_DonorPeersAllOnline", files);
        }

        // "No candidates" is reserved for a peer roster that actually resolved.
        return peers.RosterKnown
            ? Loc.TF("Dash_Waiting_DonorNoPeers", files)
            : Loc.TF("Dash_Waiting_Donor", files);
    }

    /// <summary>Localization key for the syncing status of a transfer phase.</summary>
    internal static string SyncingStatusKey(SyncPhase phase) => phase switch
    {
        SyncPhase.Downloading => "Dash_State_Receiving",
        SyncPhase.Uploading => "Dash_State_Sending",
        _ => "Dash_State_Syncing",
    };

    // From MainWindow.FolderStatusReport.cs.
    /// <summary>Human attention reason — no raw report text.</summary>
    internal static string DescribeTerminalWait(
        FolderRowKind kind,
        SyncStatusReport r,
        DonorWaitPeers peers = default)
        => kind switch
        {
            FolderRowKind.NoSubscriber => r.QueuedUploads > 0
                ? Loc.TF("Dash_Attention_NoSubscriber", r.QueuedUploads)
                : Loc.T("Dash_Attention_NoSubscriberNone"),
            FolderRowKind.WaitingDonor => DescribeDonorWait(r, peers),
            FolderRowKind.StrandedNoDonor => DescribeDonorWait(r, peers),
            _ => string.Empty,
        };

    /// <summary>
    /// What an own-device key request runs under, gathered once by ResolveOwnDeviceKeyContextAsync
    /// and re-checked by CheckOwnDeviceKeyContext: the account generation, the relay's API address,
    /// the account owner, this device, its participant id and prepared participant bearer, its
    /// E2E public key and that key's pairing code, and the contact-security directory the request
    /// record is kept in. (MainWindow.ShareUploadTypes.cs declares the other part of this record.)
    /// </summary>
    private sealed partial record OwnDeviceKeyContext(
        long Generation,
        string Server,
        string Owner,
        string Device,
        Guid Participant,
        string Token,
        string E2eKey,
        string Code,
        string Directory);

    /// <summary>
    /// Whether the "not syncing" banner shows, whether it suggests installing the available
    /// update, and why it shows (EvaluateDeviceSyncBanner).
    /// </summary>
    internal sealed record DeviceSyncBannerState(bool Show, bool SuggestUpdate, DeviceSyncBannerReason Reason);

    /// <summary>
    /// Where a user who reached the plan's collaborator limit is sent (the roster to free a seat, or
    /// the plans screen), the message key shown, and the plan suggested (null when none is larger).
    /// </summary>
    internal sealed record CollaboratorCapacityPrompt(CollaboratorCapacityRoute Route, string MessageKey, string? NextPlan);

    /// <summary>
    /// The last manual file send, kept so its retry resends the same file to the same target under
    /// the same client transfer id and note, and the native-tester proof can name it.
    /// </summary>
    private sealed record ManualSendRequest(
        string FilePath,
        string FileName,
        ManualSendTarget Target,
        string? ClientTransferId,
        string? NoteText);

    /// <summary>One requested change and the outcome the relay gave it (a folder-scope device
    /// subscription change and its SubscriptionOutcome). The decompiled closure helpers name it be.</summary>
    internal sealed record ChangeResult<TChange, TOutcome>(TChange Change, TOutcome Outcome);

    /// <summary>
    /// The account identity the relay reports for a bearer (GET /me/quota): its user id, its
    /// e-mail, and whether the relay included the account identity in the answer.
    /// </summary>
    private sealed record AuthoritativeAccountIdentity(string? UserId, string? AccountEmail, bool AccountIdentityIncluded);

    /// <summary>
    /// The state a manual-transfer E2E preparation runs against, captured on the UI thread before
    /// the work moves off it: the account generation, the owner and device, the synced folders'
    /// local paths it may recover a session from (empty when recovery is not allowed), and the
    /// active folder of the auth session.
    /// </summary>
    private sealed record ManualTransferPreparationContext(
        long Generation,
        string? Owner,
        string Device,
        string[] FolderPaths,
        string? ActiveFolder);
}

using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// <c>GH-1844</c>: immutable projection of every folder-status signal the renderer
/// must NOT observe while a pure-presentation path is composing. Eliminates the
/// f4cbf45 (<c>GH-1763</c>) structural defect class where the donor-wait
/// transient-hold path read <c>Directory.GetFiles(...).Any()</c> and a
/// <c>DriveInfo.AvailableFreeSpace</c> syscall INSIDE the per-row timer tick.
///
/// Every field captured up-front is a *snapshot* of an observable that lives
/// elsewhere. The presentation path then reads ONLY this snapshot and the
/// cached local on-disk condition (which has its own TTL+invalidation cache;
/// see <see cref="FolderStatusLocalCondition"/>).
/// </summary>
internal sealed record FolderStatusDiagnosisSnapshot
{
    /// <summary>
    /// State and RowKind are required, so a snapshot cannot be built without them; every other
    /// member falls back to its default when omitted.
    /// </summary>
    public required FolderSyncState State { get; init; }
    public bool NotSyncedHere { get; init; }
    public required FolderRowKind RowKind { get; init; }

    public SyncStatusReport? Report { get; init; }
    public DateTimeOffset? ReportReceivedUtc { get; init; }
    /// <summary>
    /// These deadlines are all nullable; null means no deadline was captured, so they are compared
    /// against NowUtc only when present.
    /// </summary>
    public DateTimeOffset? CheckingDeadlineUtc { get; init; }
    public DateTimeOffset? InitialSyncDeadlineUtc { get; init; }
    public DateTimeOffset? SyncCheckDeadlineUtc { get; init; }
    /// <summary>
    /// Defaults to the moment the snapshot is constructed, so every deadline comparison made from
    /// this record uses one fixed instant instead of the clock at each read.
    /// </summary>
    public DateTimeOffset NowUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// LEGACY committed user-facing band signal. The presentation pipeline computes
    /// this for diagnostic equivalence with pre-GH-1844 labels; AssessUp's
    /// <c>FolderStatusSignal.None</c> case is the no-opinion path.
    /// </summary>
    public MainWindow.FolderStatusSignal LegacySignal { get; init; }
    /// <summary>
    /// Pairs with LegacySignal; null means no observation instant was captured for that signal.
    /// </summary>
    public DateTimeOffset? LegacySignalObservedUtc { get; init; }
    public string? CurrentRole { get; init; }

    /// <summary>
    /// Wall-clock instant the renderer last OBSERVED <see cref="CurrentRole"/>.
    /// The renderer is the SOLE stamper — the producer (coordinator / startup state)
    /// hands the renderer the raw value, and the renderer stamps utcNow at the
    /// observation boundary. Required for the consumer-side staleness gate
    /// (<c>FolderStatusDonorWaitBand.RoleCoversThisFolder</c>): a viewer that
    /// ceased to be the named owner cannot retain the owner-authoritative role
    /// past the 60s TTL.
    /// </summary>
    public DateTimeOffset? CurrentRoleObservedUtc { get; init; }
    public bool AgentRunning { get; init; }
    public string? RefinementEvidence { get; init; }

    /// <summary>
    /// <c>GH-1904</c>: platform-aware "this device was offered, never met the
    /// transfer's folder-knowledge bar" evidence (e.g. <c>"in 9 / 9 offers"</c>)
    /// from <c>SyncStatusClient.WasFolderKeyNeverOfferedToMeLabel()</c>. Folded
    /// into the engine donor-set refinement so a dead-but-heartbeat-fresh
    /// ex-donor (true stall suffix <c>[5]</c>) is neither reported healthy nor
    /// masqueraded as "availability changing". null = unavailable / the engine
    /// (Windows) path is unchanged.
    /// </summary>
    public string? FolderKeyNeverOfferedLabel { get; init; }
    /// <summary>
    /// <c>GH-1904</c>: whether the VIEWING device is the group owner (the
    /// offerer- roundtrip evidence the anti-suppression guard requires). Only
    /// meaningful alongside <see cref="FolderKeyNeverOfferedLabel"/>.
    /// </summary>
    public bool FolderKeyNeverOfferedViewerIsOwner { get; init; }

    /// <summary>
    /// <c>GH-1917</c>: the direct-console-run mirror of <c>GH-1916</c>'s DIAG-emit
    /// chain. A pre-rendered compaction of
    /// <c>SyncStatusClient.GetFolderKeyOfferTelemetrySummary()</c> — the observable-by-
    /// construction source of the <c>GH-1904</c>
    /// <c>Device:FolderKeyNeverOffered</c> band that exists only as a
    /// <c>SyncStatusData</c> field and never reaches the canary-observed log.
    /// </summary>
    public string? FolderKeyOfferDiagnostics { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so a snapshot built without peers can be
    /// enumerated without a null check.
    /// </summary>
    public IReadOnlyList<string> PeerDeviceNames { get; init; } = Array.Empty<string>();

    /// <summary>
    /// <c>GH-1846 §1(i)</c>: the surviving roster holders with non-blank names,
    /// resolved up-front. Eliminates the wrapper that wrapped
    /// <c>PeerDeviceNames</c> and silently dropped empty entries under a in-pool
    /// peer that has not yet declared a name.
    /// </summary>
    public MainWindow.DonorWaitPeers DonorPeers { get; init; }

    /// <summary>
    /// <c>GH-1846 §1(a)</c>: pre-resolved <c>deviceId → deviceName</c> for every
    /// device the group roster has resolved a non-blank name for. The presentation
    /// path's per-row transient-hold qualification reads THIS map rather than
    /// calling <c>DisplayNameCache.GetName(...)</c> on a per-row basis — that
    /// lookup previously mutated main-thread state from inside the row tick.
    /// </summary>
    public IReadOnlyDictionary<string, string> PeerDeviceNamesById { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// <c>GH-1846 §1(b)</c>: pre-resolved online device-id snapshot. The
    /// presentation path's per-row hold check uses this set rather than
    /// <c>DidIReplicateRecentlyAsync</c> (SQLite) inline.
    /// </summary>
    public IReadOnlySet<string>? OnlinePeerDeviceIds { get; init; }

    /// <summary>
    /// Retry timing is captured here so the presentation path can report attempt and retry times
    /// from the snapshot alone.
    /// </summary>
    public DateTimeOffset? LastAttemptUtc { get; init; }
    public DateTimeOffset? NextRetryUtc { get; init; }
    /// <summary>
    /// Version strings are carried as captured; null means the version was not available when the
    /// snapshot was built.
    /// </summary>
    public string? AppVersion { get; init; }
    public string? AgentVersion { get; init; }

    /// <summary>
    /// <c>GH-1846 §1(h)</c>: the local on-disk condition for the requested folder,
    /// captured at snapshot build time off the render thread (the build path is
    /// reached via <c>Dispatcher.UIThread.Post</c>, not via the per-row timer).
    /// </summary>
    public FolderStatusLocalCondition LocalCondition { get; init; }
}

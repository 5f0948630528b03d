using VellaTor.Core.Crypto;

namespace VellaTor.Agent;

/// <summary>
/// A folder's E2E policy as reported by the server.
/// </summary>
internal sealed record E2ePolicyResponse(
    string? FolderId,
    bool? E2eEnabled,
    bool? AllDevicesSupportE2e,
    bool? AllDevicesSupportKeyedContentHash = null)
{
    /// <summary>The policy counts only when both flags are present and it names the expected folder.</summary>
    public bool TryGetAuthoritativePolicy(
        string expectedFolderId, out bool folderEnabled, out bool allDevicesSupported)
    {
        folderEnabled = false;
        allDevicesSupported = false;
        if (E2eEnabled is null || AllDevicesSupportE2e is null ||
            !string.Equals(FolderId, expectedFolderId, StringComparison.Ordinal))
        {
            return false;
        }
        folderEnabled = E2eEnabled.Value;
        allDevicesSupported = AllDevicesSupportE2e.Value;
        return true;
    }
}

internal static class E2ePolicyState
{
    private sealed record PolicySnapshot(
        bool FolderEnabled,
        bool AllDevicesSupported,
        bool AllDevicesSupportKeyedContentHash,
        bool KeyedCapabilityReported);

    public static readonly TimeSpan RefreshStaleBound = TimeSpan.FromMinutes(30);
    /// <summary>
    /// The whole snapshot is replaced in one volatile write, so a reader never sees flags from two
    /// different policies.
    /// </summary>
    private static PolicySnapshot? _policy;
    private static DateTimeOffset? _refreshFailingSince;
    private static bool _refreshStaleReported;

    public static bool FolderEnabled => Volatile.Read(ref _policy)?.FolderEnabled ?? false;

    public static bool PolicyKnown => Volatile.Read(ref _policy) is not null;

    /// <summary>
    /// True when the folder's policy requires E2E but this client has
    /// encryption disabled or lacks the folder key. No key exchange is initiated.
    /// </summary>
    public static bool RequiresFolderKeyForReadiness(
        bool clientEncryptionEnabled, bool hasFolderKey)
    {
        var policy = Volatile.Read(ref _policy);
        // An unknown policy returns false here, so readiness is not blocked before any policy is
        // recorded.
        return policy is { FolderEnabled: true } && (!clientEncryptionEnabled || !hasFolderKey);
    }

    /// <summary>
    /// Keyed content hashes are allowed only when the folder is E2E and every
    /// device supports both E2E and the keyed content hash.
    /// </summary>
    public static bool KeyedContentHashAllowed
    {
        get
        {
            var policy = Volatile.Read(ref _policy);
            return policy is { FolderEnabled: true, AllDevicesSupported: true,
                AllDevicesSupportKeyedContentHash: true };
        }
    }

    /// <summary>Records the latest validated folder policy.</summary>
    public static void Record(
        bool folderEnabled, bool allDevicesSupported,
        bool allDevicesSupportKeyedContentHash = false, bool keyedCapabilityReported = true)
        => Volatile.Write(ref _policy, new PolicySnapshot(
            folderEnabled, allDevicesSupported, allDevicesSupportKeyedContentHash,
            keyedCapabilityReported));

    /// <summary>Single safe cause suffix; deliberately never includes path/version/host/nonce.</summary>
    public static string KeyedGateClosedCause
    {
        get
        {
            var policy = Volatile.Read(ref _policy);
            // Checks run in a fixed order, so the first unmet condition names the cause. A later
            // condition is reported only once every earlier one holds.
            return policy is null ? "policy-unknown"
                : !policy.FolderEnabled ? "folder-not-e2e"
                : !policy.AllDevicesSupported ? "device-without-e2e"
                : !policy.KeyedCapabilityReported ? "relay-without-keyed-capability"
                : !policy.AllDevicesSupportKeyedContentHash ? "device-without-keyed-identity"
                : "open";
        }
    }

    /// <summary>
    /// With <paramref name="assumePolicy"/> the folder is treated as E2E with
    /// every device supporting it; otherwise the recorded policy decides.
    /// </summary>
    public static VellaTor.Core.Crypto.EncryptionPolicy.UploadDecision DecideUpload(
        bool assumePolicy, bool clientEncryptionEnabled, bool hasFolderKey)
    {
        // Assuming the policy forces both folder flags true, so only the client's own encryption
        // setting and key decide the upload.
        if (assumePolicy)
            return VellaTor.Core.Crypto.EncryptionPolicy.DecideUpload(
                true, true, clientEncryptionEnabled && hasFolderKey);
        // An unknown policy always holds.
        var policy = Volatile.Read(ref _policy);
        // Without any recorded policy, uploads are held rather than sent under a guessed decision.
        if (policy is null) return VellaTor.Core.Crypto.EncryptionPolicy.UploadDecision.Hold;
        return VellaTor.Core.Crypto.EncryptionPolicy.DecideUpload(
            policy.FolderEnabled, policy.AllDevicesSupported,
            clientEncryptionEnabled && hasFolderKey);
    }

    public static void NoteRefreshSucceeded()
    {
        lock (RefreshLock)
        {
            _refreshFailingSince = null;
            _refreshStaleReported = false;
        }
    }

    /// <summary>
    /// Reports once when policy refreshes have kept failing for the stale bound.
    /// Authentication and authorization failures, or a folder known not to be
    /// E2E, reset the clock. The latch resets on every verified success.
    /// </summary>
    public static bool NoteRefreshFailed(
        string folderId, PolicyRefreshFailureKind kind, string failure, DateTimeOffset now)
    {
        TimeSpan age;
        string notice;
        // One lock makes outage age, emit-once latch, and last-policy read one
        // measurement; a success concurrently clears all three instead of
        // racing the console/telemetry write.
        lock (RefreshLock)
        {
            // These failures, or a folder known not to be E2E, clear both the outage clock and the
            // latch, so they never count toward staleness.
            if (kind is PolicyRefreshFailureKind.Authentication
                or PolicyRefreshFailureKind.Authorization
                || Volatile.Read(ref _policy) is { FolderEnabled: false })
            {
                _refreshFailingSince = null;
                _refreshStaleReported = false;
                return false;
            }
            // The first failure starts the clock. With failures at minute 0 and minute 29, nothing
            // is reported; at minute 30 the age meets the bound and one notice is sent.
            var since = _refreshFailingSince ??= now;
            age = now - since;
            if (_refreshStaleReported || age < RefreshStaleBound) return false;
            // The latch stays set until a success or a reset, so continued failures report only
            // once.
            _refreshStaleReported = true;
        }
        // The console and telemetry writes happen outside the lock, with the age measured inside
        // it.
        notice = RefreshStaleNotice(folderId, failure, age);
        Console.WriteLine($"[sync][E2E] {notice}");
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            notice, "agent-sync", "e2e-policy-refresh-stale");
        return true;
    }

    internal static string RefreshStaleNotice(string folderId, string failure, TimeSpan age)
        => $"Folder {folderId} could not verify its E2E comparison policy for " +
           $"{(int)age.TotalMinutes} min of reachable failed attempts (last attempt: {failure}); " +
           $"the last-known policy is kept (cause={KeyedGateClosedCause}). " +
           "Check Sync Status comparison format remains unverified.";

    internal static void ResetForTests()
    {
        Volatile.Write(ref _policy, null);
        // This also clears the outage clock and the stale latch, so each test starts with no
        // failure history.
        NoteRefreshSucceeded();
    }

    private static readonly object RefreshLock = new();

    /// <summary>Whether the current cycle deferred any folder's upload.</summary>
    public static bool HasHeldUploads
    {
        get { lock (HeldUploadFolders) return HeldUploadFolders.Count > 0; }
    }

    /// <summary>
    /// Clears the folders whose uploads were held in the previous cycle.
    /// </summary>
    public static void BeginCycle()
    {
        // Only the held folders are cleared per cycle. ReportedHolds is never cleared in this
        // class, so each hold notice fires at most once per process.
        lock (HeldUploadFolders) HeldUploadFolders.Clear();
    }

    /// <summary>
    /// Remembers a folder whose upload was deferred this cycle.
    /// </summary>
    public static void NoteHeldUpload(string folderId)
    {
        // Blank ids are ignored, so HasHeldUploads counts only named folders.
        if (string.IsNullOrWhiteSpace(folderId)) return;
        lock (HeldUploadFolders) HeldUploadFolders.Add(folderId);
    }

    /// <summary>
    /// Emit-once latch for the E2E upload hold notice: true only the first
    /// time a folder is reported.
    /// </summary>
    public static bool ShouldReportHold(string folderId)
    {
        // Trimming makes " a" and "a" one key. A null or blank id never reports.
        var key = (folderId ?? string.Empty).Trim();
        if (key.Length == 0) return false;
        lock (ReportedHolds) return ReportedHolds.Add(key);
    }

    private static readonly HashSet<string> HeldUploadFolders = new(StringComparer.Ordinal);
    private static readonly HashSet<string> ReportedHolds = new(StringComparer.Ordinal);
}

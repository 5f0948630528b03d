/*
 * Turns sync agent log lines into transfer progress, file counters, attention notices and status
 * text for the launcher, and publishes every change through events. Each line goes first through
 * UpdateInFlight, which tracks chunk progress per path. When the line carries a folder id,
 * UpdateFolderTransfer then updates that folder's plan and done accounting. Last,
 * ProcessAgentLogLineCore runs handlers for the global totals, unsynced files, the upgrade prompt,
 * download notices, LAN state, conflicts and locked files, and status. Callers must call
 * TickTransferUi periodically: it flushes grouped download notices, parks stale in-flight entries,
 * retires finished folders and finished global transfers, and refreshes the readout at most every
 * 250 ms. In-flight keys are built as folder id, NUL, escaped path, with an extra NUL suffix for
 * downloads, and several methods depend on that prefix shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// All state lives in instance fields. Reset empties the state and tells every listener, including
/// each folder that had progress, to show zero.
/// </summary>
public sealed class SyncTelemetryTracker
{
    /// <summary>
    /// Conflict reasons that, on a conflict line with no copy name, produce no notification at all
    /// instead of the generic needs-attention notice; compared ordinally, so case matters.
    /// </summary>
    private static readonly HashSet<string> InformationalConflictReasons = new(StringComparer.Ordinal)
    {
        "SYNC_CONFLICT_ALREADY_PRESERVED",
        "UPLOAD_VERSION_CONFLICT_ALREADY_PRESERVED",
        "UPLOAD_VERSION_CONFLICT_ALREADY_HANDLED",
        "UPLOAD_VERSION_CONFLICT",
    };

    /// <summary>
    /// Captures the text after the first whitespace-preceded "path=" up to the end of the line,
    /// dropping trailing whitespace, so paths may contain spaces.
    /// </summary>
    private static readonly Regex MetricPathRegex = new(
        @"\spath=(?<path>.+?)\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches upload-progress and download-progress metric lines; total= and gen= are optional,
    /// type= is required, and the path runs to the end of the line. For example "[sync][METRICS]
    /// upload-progress size=4096 total=8192 gen=a1 type=UPLOAD path=docs/a b.txt" yields kind
    /// upload, size 4096, total 8192, gen a1 and path "docs/a b.txt".
    /// </summary>
    private static readonly Regex UploadProgressRegex = new(
        @"\[sync\]\[METRICS\]\s+(?<kind>upload|download)-progress\s+size=(?<size>\d+)(?:\s+total=(?<total>\d+))?(?:\s+gen=(?<gen>\S+))?\s+type=\S+\s+path=(?<path>.+?)\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches abandoned lines for either direction with an optional size; no group records the
    /// direction, so callers check for "download-abandoned" in the raw text.
    /// </summary>
    private static readonly Regex UploadAbandonedRegex = new(
        @"\[sync\]\[METRICS\]\s+(?:upload|download)-abandoned(?:\s+size=(?<size>\d+))?\s+type=\S+\s+path=(?<path>.+?)\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Extracts the path from a done-add line and requires size= and type= before it. The pattern
    /// does not check the [sync][METRICS] prefix, so callers test for it first.
    /// </summary>
    private static readonly Regex DonePathRegex = new(
        @"done-add\s+size=\d+\s+type=\S+\s+path=(?<path>.+?)\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Returns a path only when the type is exactly UPLOAD, ignoring case. Batch and download types
    /// give null, so only single-file upload plans get a PlannedUploads entry.
    /// </summary>
    private static string? SingleUploadPath(string line, string type) =>
        string.Equals(type, "UPLOAD", StringComparison.OrdinalIgnoreCase)
        && MetricPathRegex.Match(line) is { Success: true } m
            ? m.Groups["path"].Value
            : null;

    /// <summary>
    /// True when the type token contains UPLOAD but not DOWNLOAD. It is also true when the line has
    /// no type= token, so such done lines take their credit from the upload in-flight entry.
    /// </summary>
    private static bool IsUploadDone(string line)
    {
        var m = Regex.Match(line, @"\stype=(?<type>\S+)");
        return !m.Success ||
               (m.Groups["type"].Value.Contains("UPLOAD", StringComparison.OrdinalIgnoreCase) &&
                !m.Groups["type"].Value.Contains("DOWNLOAD", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trims the path and turns backslashes into slashes, so Windows-style paths match too. It
    /// matches the marker name on its own or as the last path segment, which keeps directory
    /// markers out of the synced-file count.
    /// </summary>
    internal static bool IsDirectoryMarker(string path)
    {
        var normalized = path.Trim().Replace('\\', '/');
        return normalized.Equals(".vellator.dir", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith("/.vellator.dir", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Moves entries with no progress for InFlightDisplayWindow (10 minutes) from _inFlight to
    /// _prunedInFlight. Their bytes stop counting toward displayed progress, but UpdateInFlight can
    /// restore them if progress resumes, and a done-add can still credit them. Keys are collected
    /// first because a dictionary cannot be changed while it is enumerated.
    /// </summary>
    private void PruneStaleInFlight(DateTimeOffset now)
    {
        List<string>? stale = null;
        foreach (var (key, state) in _inFlight)
            if (now - state.LastSeen >= InFlightDisplayWindow)
                (stale ??= []).Add(key);

        if (stale is null)
            return;
        foreach (var key in stale)
        {
            _prunedInFlight[key] = _inFlight[key];
            _inFlight.Remove(key);
            // Every key contains a NUL (see UploadProgressKey), so the text before the first NUL
            // is the folder id. It is empty for lines logged without a folder, and then no folder
            // is marked.
            var nul = key.IndexOf('\0');
            var folderId = key[..nul];
            // Marking the folder dirty makes the next TickFolderTransfers raise it again, now
            // without the parked bytes.
            if (folderId.Length > 0 && _folderTransfers.TryGetValue(folderId, out var ft))
                ft.Dirty = true;
        }
        _dirty = true;
    }

    /// <summary>
    /// Handles three kinds of line: progress, abandoned and done-add. The credit is cleared on
    /// every call so that TryUpdateTransferTelemetry, which runs later for the same line, only sees
    /// credit set by this line's done-add.
    /// </summary>
    private void UpdateInFlight(string rawLine, string? folderId, DateTimeOffset now)
    {
        _inFlightCreditOfCurrentLine = 0L;
        var progressMatch = UploadProgressRegex.Match(rawLine);
        if (progressMatch.Success)
        {
            // The key includes the direction, so an upload and a download of the same path never
            // share a byte count.
            var key = UploadProgressKey(folderId, progressMatch.Groups["path"].Value, string.Equals(progressMatch.Groups["kind"].Value, "download", StringComparison.Ordinal));
            // A parked entry brings back its Gen and Bytes, so a resumed transfer continues its
            // running count instead of counting its earlier bytes a second time. A fresh entry
            // starts with LastSeen at MinValue.
            if (!_inFlight.TryGetValue(key, out var state))
                _inFlight[key] = state = _prunedInFlight.Remove(key, out var pruned)
                    ? new InFlightUpload { Gen = pruned.Gen, Bytes = pruned.Bytes }
                    : new InFlightUpload();

            var gen = progressMatch.Groups["gen"].Success ? progressMatch.Groups["gen"].Value : null;
            // Payload is the running byte count for this path. A total= value is already a running
            // count; without one, size= is treated as a step added to the stored bytes, with
            // negative values clamped to zero. For example, with 1000 stored, "size=500" gives
            // 1500, while "total=1200" gives 1200.
            long payload = progressMatch.Groups["total"].Success && long.TryParse(progressMatch.Groups["total"].Value, out var rt)
                ? rt
                : SaturatingAdd(state.Bytes, long.TryParse(progressMatch.Groups["size"].Value, out var reportedSize)
                    ? Math.Max(0L, reportedSize)
                    : 0L);
            long inc;
            // A gen different from the stored one resets the stored count to this payload and
            // counts the whole payload as new bytes. For example, 5000 stored under gen a, then
            // total=800 with gen b, gives inc 800 and Bytes 800.
            if (gen != null && state.Gen != null && !string.Equals(gen, state.Gen, StringComparison.Ordinal))
            {
                inc = payload;
                state.Bytes = payload;
            }
            else
            {
                // With the same or an unknown gen, only growth counts. A lower payload gives inc 0
                // and leaves Bytes unchanged, so progress never moves backward: 1500 stored and a
                // payload of 1200 keep 1500.
                inc = Math.Max(0L, payload - state.Bytes);
                state.Bytes = Math.Max(state.Bytes, payload);
            }
            // A line without gen keeps the earlier value, so a later line that has one is still
            // compared against it.
            state.Gen = gen ?? state.Gen;
            state.IsDownload = string.Equals(progressMatch.Groups["kind"].Value, "download", StringComparison.Ordinal);
            // LastSeen never moves backward when lines arrive with older timestamps.
            state.LastSeen = now > state.LastSeen ? now : state.LastSeen;

            // Only positive growth feeds the 10-second speed window and clears the global stall
            // flag.
            if (inc > 0L)
            {
                _recentTransfers.Enqueue((now, inc));
                _lastTransferAt = now > _lastTransferAt ? now : _lastTransferAt;
                _transferStalled = false;
                TrimTransferWindow(now);
            }
            _dirty = true;
            return;
        }

        // An abandoned transfer drops both the live and the parked entry, so its bytes leave the
        // progress figure and no credit is recorded.
        var abandonedMatch = UploadAbandonedRegex.Match(rawLine);
        if (abandonedMatch.Success)
        {
            var key = UploadProgressKey(folderId, abandonedMatch.Groups["path"].Value, rawLine.Contains("download-abandoned", StringComparison.Ordinal));
            _prunedInFlight.Remove(key);
            _inFlight.Remove(key);
            _dirty = true;
            return;
        }

        // A done-add removes the upload and download entries for the path and records, as this
        // line's credit, the bytes of the entry that matches the line's direction, preferring the
        // live entry over the parked one. TryUpdateTransferTelemetry subtracts that credit so
        // bytes already counted toward speed are not counted again.
        if (rawLine.Contains("[sync][METRICS] done-add", StringComparison.Ordinal)
            && DonePathRegex.Match(rawLine) is { Success: true } doneMatch)
        {
            // Key for the upload direction, since download defaults to false.
            var key = UploadProgressKey(folderId, doneMatch.Groups["path"].Value);
            var downloadKey = UploadProgressKey(folderId, doneMatch.Groups["path"].Value, download: true);
            _prunedInFlight.Remove(key, out var pruned);
            _inFlight.Remove(key, out var live);
            _prunedInFlight.Remove(downloadKey, out var prunedDownload);
            _inFlight.Remove(downloadKey, out var liveDownload);
            _inFlightCreditOfCurrentLine = IsUploadDone(rawLine)
                ? (live ?? pruned)?.Bytes ?? 0L
                : (liveDownload ?? prunedDownload)?.Bytes ?? 0L;
        }
    }

    /// <summary>
    /// Sums the bytes of live entries for one folder, or for every folder when folderId is null.
    /// Parked entries are left out. The NUL in the prefix keeps folder "ab" from matching keys of
    /// folder "abc".
    /// </summary>
    private long InFlightBytes(string? folderId)
    {
        var prefix = folderId is null ? null : folderId + "\0";
        long total = 0L;
        foreach (var (key, state) in _inFlight)
            if (prefix is null || key.StartsWith(prefix, StringComparison.Ordinal))
                total = SaturatingAdd(total, state.Bytes);
        return total;
    }

    /// <summary>
    /// Reports whether any live entry in scope saw progress less than 2 minutes ago. Entries
    /// stamped later than now do not count. Callers use this to hold a folder or the global readout
    /// open while chunks are still arriving.
    /// </summary>
    internal bool HasRecentInFlight(string? folderId, DateTimeOffset now)
    {
        var prefix = folderId is null ? null : folderId + "\0";
        foreach (var (key, state) in _inFlight)
            if ((prefix is null || key.StartsWith(prefix, StringComparison.Ordinal))
                && now >= state.LastSeen && now - state.LastSeen < InFlightEvidenceWindow)
                return true;
        return false;
    }

    /// <summary>
    /// Both key lists are copied with ToList before any removal, because entries cannot be removed
    /// from a dictionary while its keys are enumerated.
    /// </summary>
    private void DropInFlight(string folderId)
    {
        var prefix = folderId + "\0";
        foreach (var key in _inFlight.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            _inFlight.Remove(key);
        foreach (var key in _prunedInFlight.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            _prunedInFlight.Remove(key);
    }

    /// <summary>
    /// Adds in-flight bytes to delivered bytes. While delivered is below the plan, the result is
    /// capped at planned minus one, but never below delivered, so in-flight bytes alone never show
    /// completion. For example, delivered 900, planned 1000 and in-flight 500 give 1400, capped to
    /// 999. Once delivered reaches the plan, the plain sum is returned.
    /// </summary>
    private static long WithInFlight(long delivered, long planned, long inFlight)
    {
        var withInFlight = SaturatingAdd(delivered, inFlight);
        if (planned <= delivered)
            return withInFlight;
        return Math.Min(withInFlight, Math.Max(delivered, planned - 1L));
    }

    /// <summary>
    /// The key is the folder id (empty when null), NUL, the escaped path, and "\0dl" for downloads.
    /// The prefix scans in PruneStaleInFlight, InFlightBytes, HasRecentInFlight and DropInFlight
    /// depend on this exact shape.
    /// </summary>
    private static string UploadProgressKey(string? folderId, string path, bool download = false)
        => (folderId ?? string.Empty) + "\0" + LogValue.Escape(path) + (download ? "\0dl" : string.Empty);

    private sealed class InFlightUpload
    {
        /// <summary>
        /// Last gen token seen for this path; null until a progress line carries one.
        /// </summary>
        public string? Gen;
        /// <summary>
        /// Running byte count for the current gen. It only grows, unless the gen changes.
        /// </summary>
        public long Bytes;
        public bool IsDownload;
        /// <summary>
        /// Time of the latest progress line for this path; drives parking after 10 minutes and the
        /// 2-minute check.
        /// </summary>
        public DateTimeOffset LastSeen;
    }

    /// <summary>
    /// Live entries, counted in displayed progress.
    /// </summary>
    private readonly Dictionary<string, InFlightUpload> _inFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Entries parked by PruneStaleInFlight; not displayed, but kept for resumption or done credit
    /// until finalize, reset or folder removal.
    /// </summary>
    private readonly Dictionary<string, InFlightUpload> _prunedInFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-folder accounting by folder id. An entry is created by the first metric line for the
    /// folder and removed when the folder completes, goes idle or waits for its key.
    /// </summary>
    private readonly Dictionary<string, FolderTransferState> _folderTransfers = new(StringComparer.Ordinal);

    /// <summary>
    /// Idle time after which an in-flight entry stops counting toward displayed progress.
    /// </summary>
    internal static readonly TimeSpan InFlightDisplayWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Window within which in-flight progress still keeps a transfer from being treated as
    /// finished.
    /// </summary>
    private static readonly TimeSpan InFlightEvidenceWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Bytes credited by the done-add on the line currently being processed. UpdateInFlight sets it
    /// and TryUpdateTransferTelemetry reads it later for the same line.
    /// </summary>
    private long _inFlightCreditOfCurrentLine;
    /// <summary>
    /// Set once Refresh has published a snapshot and cleared when the readout is zeroed;
    /// RelocalizeTransferReadout and RetireGlobalReadoutIfNothingIsTransferring check it.
    /// </summary>
    private bool _readoutShown;

    public event Action<TransferSnapshot>? TransferUiRefreshed;
    /// <summary>
    /// Arguments are the synced file count and the unsynced file count.
    /// </summary>
    public event Action<int, int>? FileCountersChanged;
    /// <summary>
    /// Arguments are a state word and a detail text, such as "conflict" with a count message.
    /// </summary>
    public event Action<string, string>? SyncStatusUpdated;
    /// <summary>
    /// Raised with true, plus the most recent upload-limit cause.
    /// </summary>
    public event Action<bool, string>? UpgradeStatusChanged;
    /// <summary>
    /// Arguments are the number of downloads grouped together and the name of the last one.
    /// </summary>
    public event Action<int, string>? DownloadNotification;
    public event Action? ConnectionStateChanged;
    /// <summary>
    /// Arguments are the conflict count and the blocked-file count.
    /// </summary>
    public event Action<int, int>? AttentionCountsChanged;
    public event Action<string>? AttentionNotification;
    public event Action? ConflictCopyNotification;
    public event Action? OwnEditCopyNotification;
    /// <summary>
    /// Raised with FolderTransferProgress.Zero when a folder's progress should be cleared.
    /// </summary>
    public event Action<string, FolderTransferProgress>? FolderTransferUpdated;

    /// <summary>
    /// Byte amounts with their time; TrimTransferWindow keeps only the last 10 seconds, and Refresh
    /// divides the sum by 10 to get speed.
    /// </summary>
    private readonly Queue<(DateTimeOffset Timestamp, long Bytes)> _recentTransfers = new();
    /// <summary>
    /// At most one entry per path; a repeat replaces the existing entry in place.
    /// </summary>
    private readonly List<UnsyncedSyncReportItem> _unsyncedFiles = [];

    /// <summary>
    /// Global delivered bytes. For folder-tagged lines this is recomputed from folder sums;
    /// otherwise done-add sizes are added directly.
    /// </summary>
    private long _transferredBytes;
    private long _plannedBytes;
    private int _syncedFileCount;
    /// <summary>
    /// Starts at MinValue so the first Refresh is never throttled.
    /// </summary>
    private DateTimeOffset _lastRefreshAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastTransferAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Speed smoothed across refreshes; zero means there is no earlier sample to blend with.
    /// </summary>
    private double _smoothedSpeedBytesPerSec;
    private bool _transferStalled;
    private bool _dirty;
    /// <summary>
    /// Replaced by the first http(s) address found on an upgrade action line.
    /// </summary>
    private string _upgradeUrl = "https://vellator.com/pricing";
    /// <summary>
    /// Cause reported with upgrade action lines that arrive before any upload-limit line.
    /// </summary>
    private string _lastUploadLimitCause = "buffer_full";
    private int _pendingDownloadCount;
    private string? _lastDownloadName;
    /// <summary>
    /// Time of the first download in the current group; compared against MaxCoalesceWindow.
    /// </summary>
    private DateTimeOffset _firstPendingDownloadAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastDownloadAt = DateTimeOffset.MinValue;
    private bool _lanEnabled;
    private bool _lanPeerDiscovered;
    private int _conflictCount;
    private readonly List<string> _conflictFiles = [];
    /// <summary>
    /// Prefix of the agent text for a rename-tracking overflow; RenameAttentionText replaces such
    /// text with the localized rescan message.
    /// </summary>
    internal const string RenameOverflowNoticePrefix = "Rename observations overflowed";

    /// <summary>
    /// The Linux hint is appended only when the caller flags a likely watch limit (the watcher line
    /// ended in ": IOException") and the process runs on Linux.
    /// </summary>
    internal static string WatcherUnavailableText(bool watchLimitLikely)
        => Loc.T("Sync_WatcherUnavailable_Body")
           + (watchLimitLikely && OperatingSystem.IsLinux()
                ? " " + Loc.T("Sync_WatcherUnavailable_LinuxHint")
                : string.Empty);

    /// <summary>
    /// Rename notices without the overflow prefix are shown exactly as the agent wrote them.
    /// </summary>
    internal static string RenameAttentionText(string agentBody)
        => agentBody.StartsWith(RenameOverflowNoticePrefix, StringComparison.Ordinal)
            ? Loc.T("Sync_RenameRescan_Body")
            : agentBody;

    /// <summary>
    /// Locked files as (folder id or empty, relative path). A pair is added once and removed by a
    /// done-add for the same pair.
    /// </summary>
    private readonly HashSet<(string FolderId, string Path)> _blockedPaths = [];

    public int ConflictCount => _conflictCount;
    /// <summary>
    /// Replaces the count with a value from outside, clamping negatives to 0. The file-name list is
    /// cleared only at zero and otherwise left as it is. The text uses "copy" for 1 and "copies"
    /// for any other count.
    /// </summary>
    public void SyncConflictCount(int actualCount)
    {
        _conflictCount = actualCount < 0 ? 0 : actualCount;
        if (_conflictCount == 0)
            _conflictFiles.Clear();
        AttentionCountsChanged?.Invoke(_conflictCount, _blockedPaths.Count);
        SyncStatusUpdated?.Invoke(
            _conflictCount == 0 ? "in sync" : "conflict",
            _conflictCount == 0 ? "conflicts resolved" : $"{_conflictCount} conflict cop{(_conflictCount == 1 ? "y" : "ies")} saved — review needed");
    }
    public int BlockedFileCount => _blockedPaths.Count;
    /// <summary>
    /// True while any bytes are planned or delivered or any live in-flight entry exists; parked
    /// entries do not count.
    /// </summary>
    public bool HasActiveTransfer => _plannedBytes > 0 || _transferredBytes > 0 || _inFlight.Count > 0;

    /// <summary>
    /// A folder counts as active once it has planned bytes or planned files, even before anything
    /// is delivered.
    /// </summary>
    public bool HasActiveFolderTransfer(string folderId)
        => _folderTransfers.TryGetValue(folderId, out var state) && (state.BytesPlanned > 0 || state.FilesPlanned > 0);
    public string UpgradeUrl => _upgradeUrl;
    public bool LanEnabled => _lanEnabled;
    public bool LanPeerDiscovered => _lanPeerDiscovered;

    /// <summary>
    /// Lines without a folder use an empty folder id in in-flight keys, and their sizes change the
    /// global totals directly.
    /// </summary>
    public void ProcessAgentLogLine(string line)
    {
        UpdateInFlight(line, folderId: null, DateTimeOffset.UtcNow);
        ProcessAgentLogLineCore(line, folderId: null, DateTimeOffset.UtcNow, countTransfers: true);
    }

    /// <summary>
    /// The handler order matters: TryUpdateTransferTelemetry relies on the credit UpdateInFlight
    /// set earlier for this line. Each handler checks its own markers, so one line can affect
    /// several of them.
    /// </summary>
    private void ProcessAgentLogLineCore(string line, string? folderId, DateTimeOffset observedUtc, bool countTransfers = true)
    {
        if (countTransfers)
            TryUpdateTransferTelemetry(line, folderId, observedUtc);
        TryTrackUnsyncedFile(line);
        TryUpdateUpgradeAction(line);
        TryNotifyDownloadCompleted(line, observedUtc);
        TryUpdateLanStatus(line);
        TryTrackAttention(line, folderId);
        TryUpdateSyncStatus(line);
        NoteTransferDeferredLine(line);
    }

    public void ProcessAgentLogLine(string line, string? folderId)
        => ProcessAgentLogLineAt(line, folderId, DateTimeOffset.UtcNow, countTransfers: true);

    /// <summary>
    /// An empty folder id is treated as null. With a folder id, UpdateFolderTransfer runs before
    /// the core pass, so SyncGlobalTotalsWithFolders already sees that line's folder change. With
    /// countTransfers false, all byte accounting is skipped and the status, attention and
    /// notification handlers still run.
    /// </summary>
    internal void ProcessAgentLogLineAt(string line, string? folderId, DateTimeOffset observedUtc, bool countTransfers = true)
    {
        if (countTransfers)
        {
            UpdateInFlight(line, string.IsNullOrEmpty(folderId) ? null : folderId, observedUtc);
            if (!string.IsNullOrEmpty(folderId))
                UpdateFolderTransfer(line, folderId, observedUtc);
        }
        ProcessAgentLogLineCore(line, string.IsNullOrEmpty(folderId) ? null : folderId, observedUtc, countTransfers);
    }

    public void TickTransferUi()
        => TickTransferUi(DateTimeOffset.UtcNow);

    /// <summary>
    /// Runs the steps in order: flush download notices, park stale entries, retire finished
    /// folders, then finalize a finished global transfer; after finalizing it returns because a
    /// zero snapshot has just been sent. When the speed window is empty but smoothed speed is above
    /// zero during a transfer, it forces a refresh so the speed drops to zero. Otherwise refreshes
    /// are throttled to one per 250 ms.
    /// </summary>
    internal void TickTransferUi(DateTimeOffset now)
    {
        FlushPendingDownloadNotification(now);
        PruneStaleInFlight(now);
        TickFolderTransfers(now);
        if (MaybeFinalizeCompletedTransfer(now))
            return;

        TrimTransferWindow(now);

        if (!_dirty && _recentTransfers.Count == 0 && _smoothedSpeedBytesPerSec > 0 && HasActiveTransfer)
            _dirty = true;

        if (!_dirty || now - _lastRefreshAt < TimeSpan.FromMilliseconds(250))
            return;

        Refresh();
    }

    /// <summary>
    /// Checks run in order and the first match returns. A folder waiting for its key loses all of
    /// its in-flight and folder state. A deferred line marks the folder stalled once and raises it
    /// at once, without the 250 ms throttle.
    /// </summary>
    private void UpdateFolderTransfer(string line, string folderId, DateTimeOffset now)
    {
        if (IsFolderKeyWaitLine(line))
        {
            DropInFlight(folderId);
            if (_folderTransfers.Remove(folderId))
            {
                FolderTransferUpdated?.Invoke(folderId, FolderTransferProgress.Zero);
                RebuildGlobalTransferTelemetryFromFolders();
            }
            return;
        }

        if (IsTransferDeferredLine(line))
        {
            if (_folderTransfers.TryGetValue(folderId, out var state)
                && state.StalledAt == DateTimeOffset.MinValue)
            {
                state.StalledAt = now;
                state.Dirty = true;
                RaiseFolderTransfer(folderId, state, now);
            }
            return;
        }

        // An upload abandon removes the path's plan entry and shrinks the plan by the dropped
        // size, never below what is done. For example, planned 5000, done 2000 and dropped 4000
        // give 2000 planned and one fewer planned file. A download abandon only marks the folder
        // dirty.
        if (UploadAbandonedRegex.Match(line) is { Success: true } aband)
        {
            var state = GetFolderTransfer(folderId);
            var uploadOnly = !line.Contains("download-abandoned", StringComparison.Ordinal);
            if (uploadOnly)
                state.PlannedUploads.Remove(aband.Groups["path"].Value);
            if (uploadOnly
                && aband.Groups["size"].Success
                && long.TryParse(aband.Groups["size"].Value, out var droppedSize))
            {
                state.BytesPlanned = Math.Max(state.BytesDone, state.BytesPlanned - droppedSize);
                state.FilesPlanned = Math.Max(state.FilesDone, state.FilesPlanned - 1);
            }
            state.Dirty = true;
            MaybeRaiseFolderTransfer(folderId, state, now);
            return;
        }

        // Progress sets the folder's direction and clears its stall time.
        if (UploadProgressRegex.IsMatch(line))
        {
            var state = GetFolderTransfer(folderId);
            state.Direction = line.Contains("download-progress", StringComparison.Ordinal)
                ? FolderTransferDirection.Receiving
                : FolderTransferDirection.Sending;
            state.StalledAt = DateTimeOffset.MinValue;
            state.Dirty = true;
            MaybeRaiseFolderTransfer(folderId, state, now);
            return;
        }

        var match = FolderPlanAddRegex.Match(line);
        if (match.Success && long.TryParse(match.Groups["size"].Value, out var planned))
        {
            var state = GetFolderTransfer(folderId);
            var type = match.Groups["type"].Value;
            state.Direction = ParseDirection(type, state.Direction);
            // A count= group marks a batch line, which never gets a single path. When a single
            // upload path is planned again, its earlier size is swapped for the new one instead of
            // added. For example, a plan of 10000 that includes 3000 for this file, re-planned at
            // 4000, becomes 11000.
            var singleUploadPath = match.Groups["count"].Success ? null : SingleUploadPath(line, type);
            if (singleUploadPath is not null && state.PlannedUploads.TryGetValue(singleUploadPath, out var previousPlanned))
            {
                state.PlannedUploads[singleUploadPath] = planned;
                state.BytesPlanned = Math.Max(state.BytesDone, SaturatingAdd(state.BytesPlanned - previousPlanned, planned));
                state.Dirty = true;
                MaybeRaiseFolderTransfer(folderId, state, now);
                return;
            }
            if (singleUploadPath is not null)
                state.PlannedUploads[singleUploadPath] = planned;
            // overallSize and completedSize give absolute totals, and neither bytes done nor bytes
            // planned is ever lowered; the plan is also never below done. A missing completedSize
            // reads as 0.
            if (TryReadMetricLong(line, "overallSize", out var overallSize))
            {
                TryReadMetricLong(line, "completedSize", out var completedSize);
                state.BytesDone = Math.Max(state.BytesDone, Math.Max(0L, completedSize));
                state.BytesPlanned = Math.Max(state.BytesPlanned, Math.Max(state.BytesDone, overallSize));
            }
            else
            {
                // A DOWNLOAD_BATCH size is treated as what remains after the bytes already done,
                // so the plan becomes at least done plus size rather than growing on every line.
                // For example, done 2000 and plan 5000 with a batch of 1000 keep 5000. Other types
                // add their size.
                state.BytesPlanned = type.Contains("DOWNLOAD_BATCH", StringComparison.OrdinalIgnoreCase)
                    ? Math.Max(state.BytesPlanned, SaturatingAdd(state.BytesDone, planned))
                    : SaturatingAdd(state.BytesPlanned, planned);
            }

            if (TryReadMetricInt(line, "overallCount", out var overallCount))
            {
                TryReadMetricInt(line, "completedCount", out var completedCount);
                state.FilesDone = Math.Max(state.FilesDone, Math.Max(0, completedCount));
                state.FilesPlanned = Math.Max(state.FilesPlanned, Math.Max(state.FilesDone, overallCount));
            }
            else
            {
                // A missing or unparsable count counts as one file.
                var count = match.Groups["count"].Success && int.TryParse(match.Groups["count"].Value, out var parsedCount)
                    ? parsedCount
                    : 1;
                state.FilesPlanned = type.Contains("DOWNLOAD_BATCH", StringComparison.OrdinalIgnoreCase)
                    ? Math.Max(state.FilesPlanned, SaturatingAdd(state.FilesDone, count))
                    : SaturatingAdd(state.FilesPlanned, count);
            }
            state.Dirty = true;
            MaybeRaiseFolderTransfer(folderId, state, now);
            return;
        }

        // A done-add adds its size and one file and records the time for the quiet period. It also
        // removes a single upload path's plan entry, so a later plan of the same path is added
        // fresh.
        var doneMatch = Regex.Match(line, @"\[sync\]\[METRICS\]\s+done-add\s+size=(\d+)\s+");
        if (!doneMatch.Success || !long.TryParse(doneMatch.Groups[1].Value, out var size))
            return;

        var doneState = GetFolderTransfer(folderId);
        var doneType = Regex.Match(line, @"\stype=(?<type>\S+)");
        if (doneType.Success)
        {
            doneState.Direction = ParseDirection(doneType.Groups["type"].Value, doneState.Direction);
            if (SingleUploadPath(line, doneType.Groups["type"].Value) is { } donePath)
                doneState.PlannedUploads.Remove(donePath);
        }
        doneState.BytesDone = SaturatingAdd(doneState.BytesDone, size);
        doneState.FilesDone = SaturatingAdd(doneState.FilesDone, 1);
        doneState.LastDoneAt = now;
        doneState.StalledAt = DateTimeOffset.MinValue;
        doneState.Dirty = true;
        MaybeRaiseFolderTransfer(folderId, doneState, now);
    }

    /// <summary>
    /// Reads name=digits only as a whole token, at the line start or after whitespace and followed
    /// by whitespace or the end. It returns false with value 0 when the token is missing or the
    /// number overflows a long.
    /// </summary>
    private static bool TryReadMetricLong(string line, string name, out long value)
    {
        value = 0;
        var match = Regex.Match(line, @"(?:^|\s)" + Regex.Escape(name) + @"=(\d+)(?:\s|$)");
        return match.Success && long.TryParse(match.Groups[1].Value, out value);
    }

    private static bool TryReadMetricInt(string line, string name, out int value)
    {
        value = 0;
        var match = Regex.Match(line, @"(?:^|\s)" + Regex.Escape(name) + @"=(\d+)(?:\s|$)");
        return match.Success && int.TryParse(match.Groups[1].Value, out value);
    }

    /// <summary>
    /// With a non-negative right operand the sum clamps at long.MaxValue instead of wrapping.
    /// </summary>
    private static long SaturatingAdd(long left, long right) => left <= long.MaxValue - right ? left + right : long.MaxValue;

    /// <summary>
    /// Recomputes only the global byte totals from folder state; stall flags and speed are left
    /// untouched.
    /// </summary>
    private void SyncGlobalTotalsWithFolders()
    {
        _plannedBytes = _folderTransfers.Values.Aggregate(0L, (total, state) => SaturatingAdd(total, state.BytesPlanned));
        _transferredBytes = _folderTransfers.Values.Aggregate(0L, (total, state) => SaturatingAdd(total, state.BytesDone));
    }

    private static int SaturatingAdd(int left, int right) => left <= int.MaxValue - right ? left + right : int.MaxValue;

    /// <summary>
    /// DOWNLOAD is tested first, so a type containing both words counts as receiving; a type with
    /// neither keeps the fallback.
    /// </summary>
    private static FolderTransferDirection ParseDirection(string type, FolderTransferDirection fallback)
    {
        if (type.Contains("DOWNLOAD", StringComparison.OrdinalIgnoreCase))
            return FolderTransferDirection.Receiving;
        return type.Contains("UPLOAD", StringComparison.OrdinalIgnoreCase)
            ? FolderTransferDirection.Sending
            : fallback;
    }

    /// <summary>
    /// The agent reports the folder idle, so its in-flight and folder state are dropped. If folder
    /// state existed, listeners get zero and the global totals are rebuilt, which may retire the
    /// readout when no folder is left.
    /// </summary>
    public void NoteFolderIdle(string folderId)
    {
        if (string.IsNullOrEmpty(folderId))
            return;
        DropInFlight(folderId);
        if (_folderTransfers.Remove(folderId))
        {
            FolderTransferUpdated?.Invoke(folderId, FolderTransferProgress.Zero);
            RebuildGlobalTransferTelemetryFromFolders();
        }
    }

    /// <summary>
    /// Marks an active folder stalled once and raises it right away. Then, when any global transfer
    /// exists, it sets the global stall flag and runs a tick so the readout switches to its stalled
    /// text.
    /// </summary>
    public void NoteFolderStalled(string folderId)
    {
        if (string.IsNullOrEmpty(folderId))
            return;
        if (_folderTransfers.TryGetValue(folderId, out var state)
            && state.StalledAt == DateTimeOffset.MinValue)
        {
            state.StalledAt = DateTimeOffset.UtcNow;
            state.Dirty = true;
            RaiseFolderTransfer(folderId, state, DateTimeOffset.UtcNow);
        }

        if (_plannedBytes <= 0 && _transferredBytes <= 0 && _inFlight.Count == 0)
            return;
        _transferStalled = true;
        _dirty = true;
        TickTransferUi();
    }

    /// <summary>
    /// Recomputes global totals and the stall flag from folders. It clears the speed window and the
    /// smoothed speed, so speed starts from zero again, and takes the latest folder done time as
    /// the last transfer time. With no folders left it hands over to retirement instead.
    /// </summary>
    private void RebuildGlobalTransferTelemetryFromFolders()
    {
        if (_folderTransfers.Count == 0)
        {
            RetireGlobalReadoutIfNothingIsTransferring();
            return;
        }
        _plannedBytes = _folderTransfers.Values.Aggregate(0L, (total, state) => SaturatingAdd(total, state.BytesPlanned));
        _transferredBytes = _folderTransfers.Values.Aggregate(0L, (total, state) => SaturatingAdd(total, state.BytesDone));
        _transferStalled = _folderTransfers.Values.Any(state => state.StalledAt != DateTimeOffset.MinValue);
        _recentTransfers.Clear();
        _smoothedSpeedBytesPerSec = 0d;
        _lastTransferAt = _folderTransfers.Values.Max(state => state.LastDoneAt);
        _dirty = false;
        if (_plannedBytes <= 0 && _transferredBytes <= 0 && _inFlight.Count == 0)
        {
            TransferUiRefreshed?.Invoke(TransferSnapshot.Zero);
            _readoutShown = false;
            return;
        }
        Refresh();
    }

    /// <summary>
    /// Does nothing while any folder remains, or when nothing is planned or delivered and no
    /// readout is on screen. It sends a diagnostic notice when the retired readout was below its
    /// plan without a stall, then resets global state and sends a zero snapshot.
    /// </summary>
    private void RetireGlobalReadoutIfNothingIsTransferring()
    {
        if (_folderTransfers.Count > 0)
            return;
        if (_plannedBytes <= 0 && _transferredBytes <= 0 && !_readoutShown)
            return;
        if (_transferredBytes < _plannedBytes && !_transferStalled)
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "Global sync progress was stranded below 100% (plan-add with no matching done-add); retired when the agent reported every folder idle. Either the plan/done accounting is wrong, or planned files were refused upload and are still pending.",
                "launcher-progress",
                new[] { "launcher-global-progress-stranded" });
        ResetTransferTelemetry();
        TransferUiRefreshed?.Invoke(TransferSnapshot.Zero);
    }

    private FolderTransferState GetFolderTransfer(string folderId)
    {
        if (!_folderTransfers.TryGetValue(folderId, out var state))
            _folderTransfers[folderId] = state = new FolderTransferState();
        return state;
    }

    /// <summary>
    /// Folder updates are throttled to one per 250 ms. A skipped update leaves Dirty set, so
    /// TickFolderTransfers raises it later.
    /// </summary>
    private void MaybeRaiseFolderTransfer(string folderId, FolderTransferState state, DateTimeOffset now)
    {
        if (now - state.LastRaisedAt < TimeSpan.FromMilliseconds(250))
            return;
        RaiseFolderTransfer(folderId, state, now);
    }

    /// <summary>
    /// The bytes reported include the folder's live in-flight bytes, capped by WithInFlight so they
    /// never show completion on their own.
    /// </summary>
    private void RaiseFolderTransfer(string folderId, FolderTransferState state, DateTimeOffset now)
    {
        state.LastRaisedAt = now;
        state.Dirty = false;
        FolderTransferUpdated?.Invoke(folderId, new FolderTransferProgress(
            WithInFlight(state.BytesDone, state.BytesPlanned, InFlightBytes(folderId)),
            state.BytesPlanned,
            state.FilesDone,
            state.FilesPlanned,
            state.Direction,
            state.StalledAt != DateTimeOffset.MinValue));
    }

    /// <summary>
    /// A folder is finished when nothing is outstanding, no in-flight progress arrived in the last
    /// 2 minutes, and at least 3 seconds have passed since its last done-add. LastDoneAt is
    /// MinValue before any done-add, so the quiet-period test then passes at once. Other folders
    /// are raised only if dirty.
    /// </summary>
    private void TickFolderTransfers(DateTimeOffset now)
    {
        if (_folderTransfers.Count == 0)
            return;

        List<string>? completed = null;
        foreach (var (folderId, state) in _folderTransfers)
        {
            if (HasNothingOutstanding(state) && !HasRecentInFlight(folderId, now)
                                             && now - state.LastDoneAt >= TransferCompleteQuietPeriod)
                (completed ??= []).Add(folderId);
            else if (state.Dirty)
                RaiseFolderTransfer(folderId, state, now);
        }

        if (completed is null)
            return;

        foreach (var folderId in completed)
        {
            _folderTransfers.Remove(folderId);
            DropInFlight(folderId);
            FolderTransferUpdated?.Invoke(folderId, FolderTransferProgress.Zero);
        }

        if (_folderTransfers.Count == 0)
        {
            RetireGlobalReadoutIfNothingIsTransferring();
            return;
        }
        // Other folders remain, so the global totals are recomputed and the next refresh redraws
        // the readout.
        SyncGlobalTotalsWithFolders();
        _dirty = true;
    }

    /// <summary>
    /// Byte counts decide when any bytes are planned; otherwise file counts do. For example, 0
    /// bytes planned with 2 files planned and 1 done is still outstanding.
    /// </summary>
    private static bool HasNothingOutstanding(FolderTransferState state)
        => state.BytesPlanned > 0
            ? state.BytesDone >= state.BytesPlanned
            : state.FilesPlanned <= state.FilesDone;

    /// <summary>
    /// Finishes the global readout only when something was counted, delivered bytes have reached
    /// the plan, no live in-flight progress arrived in the last 2 minutes, and 3 seconds have
    /// passed since the last transfer. It returns true after sending a zero snapshot; folder state
    /// is left for TickFolderTransfers.
    /// </summary>
    private bool MaybeFinalizeCompletedTransfer(DateTimeOffset now)
    {
        if (_plannedBytes <= 0 && _transferredBytes <= 0)
            return false;

        if (_transferredBytes < _plannedBytes)
            return false;

        if (HasRecentInFlight(null, now))
            return false;

        if (now - _lastTransferAt < TransferCompleteQuietPeriod)
            return false;

        _inFlight.Clear();
        _prunedInFlight.Clear();
        _readoutShown = false;
        _transferredBytes = 0;
        _plannedBytes = 0;
        _smoothedSpeedBytesPerSec = 0d;
        _recentTransfers.Clear();
        _transferStalled = false;
        _dirty = false;
        TransferUiRefreshed?.Invoke(TransferSnapshot.Zero);
        return true;
    }

    /// <summary>
    /// Sets the global stall flag on a deferred line, but only while a global transfer has bytes
    /// planned or delivered.
    /// </summary>
    private void NoteTransferDeferredLine(string line)
    {
        if (_plannedBytes <= 0 && _transferredBytes <= 0)
            return;

        if (!IsTransferDeferredLine(line))
            return;

        _transferStalled = true;
        _dirty = true;
    }

    /// <summary>
    /// Housekeeping lines, such as rescans, staging and reconcile notices, are kept out of stall
    /// detection even when they also contain a deferral marker.
    /// </summary>
    internal static bool IsBackgroundHousekeepingLine(string line)
    {
        return line.Contains("[RESTAGE]", StringComparison.Ordinal)
               || line.Contains("[LOCALSCAN]", StringComparison.Ordinal)
               || line.Contains("[STAGING]", StringComparison.Ordinal)
               || line.Contains("[RECONCILE]", StringComparison.Ordinal)
               || line.Contains("[HASH-TIMEOUT]", StringComparison.Ordinal)
               || line.Contains("[FINGERPRINT-TIMEOUT]", StringComparison.Ordinal)
               || line.Contains("] Restage ", StringComparison.Ordinal)
               || line.Contains("] Local scan ", StringComparison.Ordinal)
               || line.Contains("] Staging deferred", StringComparison.Ordinal)
               || line.Contains("] Reconcile delete deferred", StringComparison.Ordinal);
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the Holding line counts only when it starts with
    /// the Holding prefix and also mentions that the folder has no other subscribed device.
    /// </summary>
    internal static bool IsTransferDeferredLine(string line)
    {
        if (IsBackgroundHousekeepingLine(line))
            return false;

        return line.Contains("[sync][BACKPRESSURE]", StringComparison.Ordinal)
               || line.Contains("[sync][UPLOAD_LIMIT]", StringComparison.Ordinal)
               || line.Contains("[sync][BATCH] Batch download network error", StringComparison.Ordinal)
               || line.Contains("[sync][BATCH] Batch download failed", StringComparison.Ordinal)
               || line.Contains("[sync][UPLOAD_NETWORK_ERROR]", StringComparison.Ordinal)
               || line.Contains("[sync] Upload failed", StringComparison.Ordinal)
               || line.Contains("[sync] Upload session complete failed", StringComparison.Ordinal)
               || line.StartsWith("[sync][UPLOAD] Holding ", StringComparison.Ordinal)
               && line.Contains("folder has no other subscribed device", StringComparison.Ordinal)
               || line.Contains("Pull phase deferred", StringComparison.Ordinal)
               || line.Contains("Background operation deferred", StringComparison.Ordinal)
               || line.Contains("[sync][DISKFULL]", StringComparison.Ordinal);
    }

    private static bool IsFolderKeyWaitLine(string line)
        => HasBlockedReason(line, "SYNC_FOLDER_KEY_UNAVAILABLE");

    private static bool HasBlockedReason(string line, string expectedReason)
    {
        // \A anchors the match at the line start, and the reason is compared exactly, so a BLOCKED
        // marker in the middle of a line is ignored.
        var match = Regex.Match(line, @"\A\[sync\]\[BLOCKED\]\s+reason=(?<reason>\S+)");
        return match.Success && string.Equals(match.Groups["reason"].Value, expectedReason, StringComparison.Ordinal);
    }

    /// <summary>
    /// Clears only the global readout state; folder state, counters and attention state are left
    /// alone.
    /// </summary>
    private void ResetTransferTelemetry()
    {
        _readoutShown = false;
        _inFlight.Clear();
        _prunedInFlight.Clear();
        _transferredBytes = 0;
        _plannedBytes = 0;
        _smoothedSpeedBytesPerSec = 0d;
        _recentTransfers.Clear();
        _lastTransferAt = DateTimeOffset.MinValue;
        _transferStalled = false;
        _dirty = false;
    }

    /// <summary>
    /// Clears all state, sends zero for each folder that had progress, then zeroes the transfer,
    /// counter and attention displays and refreshes the connection state.
    /// </summary>
    public void Reset()
    {
        ResetTransferTelemetry();
        if (_folderTransfers.Count > 0)
        {
            var folders = _folderTransfers.Keys.ToList();
            _folderTransfers.Clear();
            foreach (var folderId in folders)
                FolderTransferUpdated?.Invoke(folderId, FolderTransferProgress.Zero);
        }
        _syncedFileCount = 0;
        _unsyncedFiles.Clear();
        _lanEnabled = false;
        _lanPeerDiscovered = false;
        _conflictCount = 0;
        _conflictFiles.Clear();
        _blockedPaths.Clear();
        _pendingDownloadCount = 0;
        _lastDownloadName = null;
        _firstPendingDownloadAt = DateTimeOffset.MinValue;
        _lastDownloadAt = DateTimeOffset.MinValue;
        TransferUiRefreshed?.Invoke(TransferSnapshot.Zero);
        FileCountersChanged?.Invoke(0, 0);
        AttentionCountsChanged?.Invoke(0, 0);
        ConnectionStateChanged?.Invoke();
    }

    /// <summary>
    /// Builds the numbered report of files stopped by upload limits. The default branch covers
    /// file_too_big and any other cause text.
    /// </summary>
    public string BuildUnsyncedFilesReport()
    {
        if (_unsyncedFiles.Count == 0)
            return "No unsynced files were reported in this session.";

        var builder = new StringBuilder();
        builder.AppendLine("These files couldn't pass through the relay yet.");
        builder.AppendLine();
        builder.AppendLine("The relay is a temporary, end-to-end-encrypted buffer your files pass THROUGH on");
        builder.AppendLine("the way to your other devices — it is not permanent storage. Each file has to fit");
        builder.AppendLine("inside the free space in that buffer, so a single very large file can be blocked");
        builder.AppendLine("even when the buffer is mostly empty.");
        builder.AppendLine();

        for (var i = 0; i < _unsyncedFiles.Count; i++)
        {
            var u = _unsyncedFiles[i];
            builder.AppendLine($"{i + 1}. {u.Path}  ({u.FileSize})");

            // Buffer figures are printed only when both used and available are present;
            // legacy-format items have neither, so they get only the reason line.
            var haveNumbers = !string.IsNullOrEmpty(u.Used) && !string.IsNullOrEmpty(u.Available);
            switch (u.Cause)
            {
                case "server_limit":
                    builder.AppendLine($"   Why: this file is larger than the server's per-file upload limit ({u.RelayBufferSize}).");
                    break;
                case "buffer_full":
                    if (haveNumbers)
                        builder.AppendLine($"   Relay buffer: {u.Used} used of {u.RelayBufferSize} — full.");
                    builder.AppendLine("   Why: your relay buffer is full, so no new files fit until it drains.");
                    break;
                default: // file_too_big
                    if (haveNumbers)
                        builder.AppendLine($"   Relay buffer: {u.Used} used of {u.RelayBufferSize} — {u.Available} free.");
                    builder.AppendLine($"   Why: {u.FileSize} is larger than the free relay space{(haveNumbers ? " (" + u.Available + ")" : "")}, so it can't fit right now.");
                    break;
            }
            builder.AppendLine("   Fix: let queued files finish, remove large files from the folder, or upgrade to Pro (10 GB relay).");
            builder.AppendLine();
        }

        // TrimEnd removes the blank line after the last entry.
        return builder.ToString().TrimEnd();
    }

    public string BuildConflictsReport()
    {
        if (_conflictFiles.Count == 0)
            return "No sync conflicts were reported in this session.";

        var builder = new StringBuilder();

        for (var i = 0; i < _conflictFiles.Count; i++)
        {
            builder.AppendLine($"{i + 1}. {_conflictFiles[i]}");
            builder.AppendLine("   Your local version was kept; the incoming version was saved next to it as a .conflict copy. Review both and delete the one you don't need.");
            builder.AppendLine();
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Checks run in order: not running means offline, LAN with a peer is online, LAN without a
    /// peer is searching, and anything else is relay.
    /// </summary>
    public (StatusKind Kind, string Text) GetConnectionState(bool isRunning)
    {
        if (!isRunning) return (StatusKind.Offline, "Offline");
        if (_lanEnabled && _lanPeerDiscovered) return (StatusKind.Online, "LAN");
        if (_lanEnabled) return (StatusKind.Syncing, "LAN (searching)");
        return (StatusKind.Waiting, "Relay");
    }

    /// <summary>
    /// Updates global accounting. For folder-tagged lines, totals are recomputed from folder state
    /// already updated by UpdateFolderTransfer; otherwise sizes change the totals directly. A
    /// plan-add of size 0 is ignored here.
    /// </summary>
    private void TryUpdateTransferTelemetry(string line, string? folderId, DateTimeOffset observedUtc)
    {
        var plannedMatch = Regex.Match(line, @"\[sync\]\[METRICS\]\s+plan-add\s+size=(\d+)\s+");
        if (plannedMatch.Success && long.TryParse(plannedMatch.Groups[1].Value, out var plannedSize) && plannedSize > 0)
        {
            if (folderId is not null)
                SyncGlobalTotalsWithFolders();
            else
                _plannedBytes = SaturatingAdd(_plannedBytes, plannedSize);
            _dirty = true;
            TickTransferUi();
            return;
        }

        if (UploadAbandonedRegex.Match(line) is { Success: true } aband)
        {
            if (folderId is not null)
                SyncGlobalTotalsWithFolders();
            else if (aband.Groups["size"].Success && long.TryParse(aband.Groups["size"].Value, out var droppedSize))
                _plannedBytes = Math.Max(_transferredBytes, _plannedBytes - droppedSize);
            _dirty = true;
            TickTransferUi();
            return;
        }

        // Progress lines feed speed and in-flight display only, through UpdateInFlight; here they
        // just trigger a tick.
        if (UploadProgressRegex.IsMatch(line))
        {
            // Live chunk progress. Powers the byte/second readout only — deliberately does NOT bump
            // _syncedFileCount or _transferredBytes, so the "synced N files" counter stays whole-file
            // while the speed readout still moves during a single large transfer.
            TickTransferUi();
            return;
        }

        var doneMatch = Regex.Match(line, @"\[sync\]\[METRICS\]\s+done-add\s+size=(\d+)\s+");
        if (!doneMatch.Success || !long.TryParse(doneMatch.Groups[1].Value, out var transferredSize))
            return;

        var donePathMatch = DonePathRegex.Match(line);
        // A done-add clears a locked-file entry with the same folder and path.
        if (donePathMatch.Success)
            ClearBlockedPathIfResolved(donePathMatch.Groups["path"].Value, folderId);
        // A done-add without a path counts as a file.
        var isFile = !donePathMatch.Success || !IsDirectoryMarker(donePathMatch.Groups["path"].Value);

        // A zero-size done-add counts a synced file, unless it is a directory marker, and adds no
        // bytes or speed.
        if (transferredSize == 0)
        {
            if (!isFile)
                return;
            _syncedFileCount = SaturatingAdd(_syncedFileCount, 1);
            FileCountersChanged?.Invoke(_syncedFileCount, _unsyncedFiles.Count);
            return;
        }

        if (folderId is not null)
            SyncGlobalTotalsWithFolders();
        else
            _transferredBytes = SaturatingAdd(_transferredBytes, transferredSize);
        _transferStalled = false;
        if (isFile)
            _syncedFileCount = SaturatingAdd(_syncedFileCount, 1);
        _lastTransferAt = observedUtc > _lastTransferAt ? observedUtc : _lastTransferAt;

        // Only the bytes not already counted from progress lines go into the speed window. For
        // example, a done size of 10000 with a credit of 8000 enqueues 2000; a credit above the
        // size enqueues nothing.
        var remainingInFlight = transferredSize - Math.Min(transferredSize, _inFlightCreditOfCurrentLine);
        if (remainingInFlight > 0L)
            _recentTransfers.Enqueue((observedUtc, remainingInFlight));

        TrimTransferWindow(observedUtc);
        _dirty = true;
        FileCountersChanged?.Invoke(_syncedFileCount, _unsyncedFiles.Count);
        TickTransferUi();
    }

    private void TryTrackUnsyncedFile(string line)
    {
        if (!line.Contains("[sync][UPLOAD_LIMIT]", StringComparison.Ordinal))
            return;

        // Each field is captured lazily up to the whitespace before the next field name, so values
        // may contain spaces, and missing= must be a single token.
        var match = Regex.Match(
            line,
            @"path=(?<path>.*?)\s+fileSize=(?<fileSize>.*?)\s+buffer=(?<buffer>.*?)\s+used=(?<used>.*?)\s+available=(?<available>.*?)\s+missing=(?<missing>\S+)");
        if (match.Success)
        {
            var cause = ClassifyUploadLimitCause(line);
            AddOrUpdateUnsynced(new UnsyncedSyncReportItem(
                match.Groups["path"].Value.Trim(),
                match.Groups["buffer"].Value.Trim(),
                match.Groups["fileSize"].Value.Trim(),
                match.Groups["used"].Value.Trim(),
                match.Groups["available"].Value.Trim(),
                cause,
                DateTimeOffset.Now));
            return;
        }

        // Older agent format: only path + fileSize + a combined limit.
        var legacyMatch = Regex.Match(
            line,
            @"path=(?<path>.*?)\s+fileSize=(?<fileSize>.*?)\s+limit=(?<limit>.+)$");
        if (!legacyMatch.Success)
            return;

        AddOrUpdateUnsynced(new UnsyncedSyncReportItem(
            legacyMatch.Groups["path"].Value.Trim(),
            legacyMatch.Groups["limit"].Value.Trim(),
            legacyMatch.Groups["fileSize"].Value.Trim(),
            string.Empty,
            string.Empty,
            "server_limit",
            DateTimeOffset.Now));
    }

    /// <summary>
    /// Matches by exact path; a repeated path keeps its position with the newest details.
    /// </summary>
    private void AddOrUpdateUnsynced(UnsyncedSyncReportItem item)
    {
        var existingIndex = _unsyncedFiles.FindIndex(x => string.Equals(x.Path, item.Path, StringComparison.Ordinal));
        if (existingIndex >= 0)
            _unsyncedFiles[existingIndex] = item;
        else
            _unsyncedFiles.Add(item);

        FileCountersChanged?.Invoke(_syncedFileCount, _unsyncedFiles.Count);
    }

    /// <summary>
    /// An explicit cause= with lowercase letters and underscores wins, then the server upload limit
    /// phrase, then any available value other than "0 B" means file_too_big. Otherwise the cause is
    /// buffer_full; for example, "available=0 B missing=5 MB" gives buffer_full.
    /// </summary>
    private static string ClassifyUploadLimitCause(string line)
    {
        var causeMatch = Regex.Match(line, @"cause=(?<c>[a-z_]+)");
        if (causeMatch.Success)
            return causeMatch.Groups["c"].Value;
        if (line.Contains("server upload limit", StringComparison.OrdinalIgnoreCase))
            return "server_limit";
        var availabilityMatch = Regex.Match(line, @"available=(?<a>.*?)\s+missing=");
        if (availabilityMatch.Success && !string.Equals(availabilityMatch.Groups["a"].Value.Trim(), "0 B", StringComparison.Ordinal))
            return "file_too_big";
        return "buffer_full";
    }

    private void TryUpdateUpgradeAction(string line)
    {
        if (line.Contains("[sync][UPLOAD_LIMIT]", StringComparison.Ordinal))
        {
            _lastUploadLimitCause = ClassifyUploadLimitCause(line);
            UpgradeStatusChanged?.Invoke(true, _lastUploadLimitCause);
            return;
        }

        var match = Regex.Match(line, @"\[sync\]\[ACTION\]\[UPGRADE\].*?(https?://\S+)");
        if (!match.Success)
            return;

        // Trailing '.', ',' and ';' are stripped from the address.
        _upgradeUrl = match.Groups[1].Value.TrimEnd('.', ',', ';');
        UpgradeStatusChanged?.Invoke(true, _lastUploadLimitCause);
    }

    /// <summary>
    /// Counts a finished download from an "applied download:" line or from a done-add whose type
    /// contains DOWNLOAD, keeping only the file name. Notices are grouped, and
    /// FlushPendingDownloadNotification sends them.
    /// </summary>
    private void TryNotifyDownloadCompleted(string line, DateTimeOffset observedUtc)
    {
        string? fileName = null;

        var downloadedMatch = Regex.Match(line, @"applied download:\s*(?<path>.+)$");
        if (downloadedMatch.Success)
        {
            fileName = Path.GetFileName(downloadedMatch.Groups["path"].Value.Trim());
        }
        else if (line.Contains("[sync][METRICS] done-add", StringComparison.Ordinal))
        {
            var typeMatch = Regex.Match(line, @"done-add\s+size=\d+\s+type=(?<type>\S+)");
            if (!typeMatch.Success || !typeMatch.Groups["type"].Value.Contains("DOWNLOAD", StringComparison.OrdinalIgnoreCase))
                return;

            var pathMatch = Regex.Match(line, @"done-add\s+size=\d+\s+type=\S+\s+path=(?<path>.+?)\s*$");
            if (pathMatch.Success)
                fileName = Path.GetFileName(pathMatch.Groups["path"].Value.Trim());
        }

        if (string.IsNullOrWhiteSpace(fileName))
            return;

        var timestamp = observedUtc;
        // The first download of a group starts the 60-second window.
        if (_pendingDownloadCount == 0)
            _firstPendingDownloadAt = timestamp;

        _pendingDownloadCount++;
        _lastDownloadName = fileName;
        _lastDownloadAt = timestamp > _lastDownloadAt ? timestamp : _lastDownloadAt;
    }

    /// <summary>
    /// Sends one grouped notice once 3 seconds pass without a new download, or once 60 seconds pass
    /// since the first download of the group. For example, downloads at 0, 1 and 2 seconds produce
    /// one notice at 5 seconds with count 3 and the last name. A steady stream of downloads still
    /// produces a notice every 60 seconds.
    /// </summary>
    internal void FlushPendingDownloadNotification(DateTimeOffset now)
    {
        if (_pendingDownloadCount == 0)
            return;

        var quietElapsed = now - _lastDownloadAt >= DownloadQuietPeriod;
        var windowElapsed = now - _firstPendingDownloadAt >= MaxCoalesceWindow;
        if (!quietElapsed && !windowElapsed)
            return;

        DownloadNotification?.Invoke(_pendingDownloadCount, _lastDownloadName ?? string.Empty);

        _pendingDownloadCount = 0;
        _lastDownloadName = null;
    }

    /// <summary>
    /// Reads LAN state from [sync][LAN] lines, and the first matching phrase wins. Disabling or
    /// failing to start also clears peer discovery.
    /// </summary>
    private void TryUpdateLanStatus(string line)
    {
        if (!line.Contains("[sync][LAN]", StringComparison.Ordinal))
            return;

        if (line.Contains("Enabled (port=", StringComparison.Ordinal))
        {
            _lanEnabled = true;
            ConnectionStateChanged?.Invoke();
            return;
        }

        if (line.Contains("Disabled via", StringComparison.Ordinal)
            || line.Contains("Failed to initialize", StringComparison.Ordinal))
        {
            _lanEnabled = false;
            _lanPeerDiscovered = false;
            ConnectionStateChanged?.Invoke();
            return;
        }

        if (line.Contains("Peer discovered:", StringComparison.Ordinal))
        {
            _lanPeerDiscovered = true;
            ConnectionStateChanged?.Invoke();
            return;
        }

        if (line.Contains("Peer departed:", StringComparison.Ordinal))
        {
            _lanPeerDiscovered = false;
            ConnectionStateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Handles rename notices, watcher failures, conflicts and locked files in that order; the
    /// first kind that matches returns.
    /// </summary>
    private void TryTrackAttention(string line, string? folderId)
    {
        if (line.StartsWith("[sync][NOTICE][RENAME-ATTENTION] ", StringComparison.Ordinal))
        {
            AttentionNotification?.Invoke(RenameAttentionText(
                line["[sync][NOTICE][RENAME-ATTENTION] ".Length..]));
            return;
        }

        if (line.StartsWith("[sync][WATCHER] watcher could not start;", StringComparison.Ordinal))
        {
            AttentionNotification?.Invoke(
                WatcherUnavailableText(line.EndsWith(": IOException", StringComparison.Ordinal)));
            return;
        }

        var conflictIndex = line.IndexOf("[sync][CONFLICT]", StringComparison.Ordinal);
        if (conflictIndex >= 0)
        {
            var incomingMatch = Regex.Match(line, @"saved-incoming-as='(?<name>[^']*)'");
            var ownEditMatch = Regex.Match(line, @"(?:preserved-own-edit-as|preserved-losing-edit-as)='(?<name>[^']*)'");
            // When both names are present, the incoming-copy name takes precedence over the
            // own-edit name.
            var copyMatch = incomingMatch.Success ? incomingMatch : ownEditMatch;
            if (!copyMatch.Success)
            {
                var afterMarker = line[(conflictIndex + "[sync][CONFLICT]".Length)..];
                // The reason counts only when it follows the conflict marker directly after
                // whitespace.
                var reasonMatch = Regex.Match(afterMarker, @"\A\s+reason=(?<r>\S+)");
                var reason = reasonMatch.Success ? reasonMatch.Groups["r"].Value : string.Empty;
                if (reason == "SYNC_CONFLICT_PRESERVE_FAILED"
                    || afterMarker.Contains(" preserve-losing-edit skipped ", StringComparison.Ordinal))
                {
                    AttentionNotification?.Invoke(Loc.T("Notify_ConflictPreserveFailed_Body"));
                    return;
                }
                if (reason == "CASE_ONLY_NAME_COLLISION")
                {
                    AttentionNotification?.Invoke(Loc.T("Notify_CaseOnlyCollision_Body"));
                    return;
                }

                // An empty remainder or an informational reason produces no notice.
                if (afterMarker.Trim().Length <= 0 || InformationalConflictReasons.Contains(reason))
                    return;

                AttentionNotification?.Invoke(Loc.T("Notify_SyncNeedsAttention"));
                return;
            }

            // Each copy line adds one to the count and appends its name, so a name that repeats is
            // listed again.
            _conflictCount++;
            _conflictFiles.Add(copyMatch.Groups["name"].Value);
            AttentionCountsChanged?.Invoke(_conflictCount, _blockedPaths.Count);
            SyncStatusUpdated?.Invoke("conflict", $"{_conflictCount} conflict cop{(_conflictCount == 1 ? "y" : "ies")} saved — review needed");
            // The save IS the warning; don't add a separate "Needs attention" bell entry.
            if (incomingMatch.Success)
                ConflictCopyNotification?.Invoke();
            else
                OwnEditCopyNotification?.Invoke();
            return;
        }

        if (HasBlockedReason(line, "SYNC_FILE_LOCKED"))
        {
            // The path is read up to a " v<digits>" token; if none is found, the whole line serves
            // as the key. The user is notified only the first time each folder and path pair is
            // added.
            var pathMatch = Regex.Match(line, @"path=(?<path>.+?)\s+v\d+");
            var relative = pathMatch.Success ? pathMatch.Groups["path"].Value.Trim() : line;
            if (_blockedPaths.Add((folderId ?? string.Empty, relative)))
            {
                AttentionCountsChanged?.Invoke(_conflictCount, _blockedPaths.Count);
                SyncStatusUpdated?.Invoke("blocked", $"{_blockedPaths.Count} file{(_blockedPaths.Count == 1 ? "" : "s")} in use — close the program to finish syncing");
                AttentionNotification?.Invoke($"\"{Path.GetFileName(relative)}\" is open in another program. It will sync once you close it.");
            }
            return;
        }
    }

    private void ClearBlockedPathIfResolved(string syncedPath, string? folderId)
    {
        if (_blockedPaths.Count == 0 || string.IsNullOrWhiteSpace(syncedPath))
            return;
        // The status goes back to running once the last blocked file has been delivered.
        if (_blockedPaths.Remove((folderId ?? string.Empty, syncedPath.Trim())))
        {
            AttentionCountsChanged?.Invoke(_conflictCount, _blockedPaths.Count);
            if (_blockedPaths.Count == 0)
                SyncStatusUpdated?.Invoke("pending", "running");
        }
    }

    /// <summary>
    /// The first matching rule wins, so a disk-full line sets disk-full even when it also matches a
    /// later rule.
    /// </summary>
    private void TryUpdateSyncStatus(string line)
    {
        if (line.Contains("[sync][DISKFULL]", StringComparison.Ordinal))
        {
            SyncStatusUpdated?.Invoke("pending", "disk-full");
            return;
        }

        if (line.Contains("[sync] Watcher ", StringComparison.Ordinal))
        {
            SyncStatusUpdated?.Invoke("pending", "running");
            return;
        }

        if (line.Contains("[sync] Uploaded:", StringComparison.Ordinal)
            || line.Contains("[sync] Downloaded v", StringComparison.Ordinal))
        {
            SyncStatusUpdated?.Invoke("pending", "running");
            return;
        }

        if (line.Contains("[sync] Upload failed", StringComparison.Ordinal)
            || line.Contains("[sync][UPLOAD_LIMIT]", StringComparison.Ordinal)
            || line.Contains("[sync][UPLOAD_NETWORK_ERROR]", StringComparison.Ordinal)
            || line.Contains("[sync] Pull phase failed", StringComparison.Ordinal)
            || line.Contains("[sync] Background operation failed", StringComparison.Ordinal))
        {
            SyncStatusUpdated?.Invoke("pending", "retrying");
            return;
        }

        if (line.Contains("[sync] Local scan summary:", StringComparison.Ordinal))
        {
            // Any syncable files mean running; a count of zero means idle.
            var syncableMatch = Regex.Match(line, @"syncable=(\d+)");
            if (syncableMatch.Success && int.TryParse(syncableMatch.Groups[1].Value, out var syncable))
                SyncStatusUpdated?.Invoke("pending", syncable > 0 ? "running" : "idle");
        }
    }

    /// <summary>
    /// Rotates the queue once, putting back only entries at most 10 seconds old, which keeps their
    /// order. Entries with timestamps after now are also kept.
    /// </summary>
    private void TrimTransferWindow(DateTimeOffset now)
    {
        var count = _recentTransfers.Count;
        for (var i = 0; i < count; i++)
        {
            var entry = _recentTransfers.Dequeue();
            if (now - entry.Timestamp <= TimeSpan.FromSeconds(10))
                _recentTransfers.Enqueue(entry);
        }
    }

    /// <summary>
    /// Rebuilds the transfer readout strings on the current language culture.
    /// No-op before the first transfer readout.
    /// </summary>
    public void RelocalizeTransferReadout()
    {
        if (_readoutShown)
            Refresh();
    }

    /// <summary>
    /// Speed is the byte sum in the window divided by 10 seconds, blended as 0.65 old plus 0.35
    /// new; an empty window sets it to 0 at once. For example, 5,000,000 bytes in the window give
    /// 500,000 B/s, and with 300,000 before, the smoothed value becomes 370,000.
    /// </summary>
    private void Refresh()
    {
        _lastRefreshAt = DateTimeOffset.UtcNow;
        _dirty = false;

        var speedBytesPerSec = _recentTransfers.Aggregate(0L, (total, transfer) => SaturatingAdd(total, transfer.Bytes)) / 10d;
        _smoothedSpeedBytesPerSec = _recentTransfers.Count == 0
            ? 0d
            : _smoothedSpeedBytesPerSec <= 0d
                ? speedBytesPerSec
                : (_smoothedSpeedBytesPerSec * 0.65d) + (speedBytesPerSec * 0.35d);

        var inFlight = InFlightBytes(null);
        var transferredWithInFlight = WithInFlight(_transferredBytes, _plannedBytes, inFlight);
        // The total is never below delivered plus in-flight bytes, so the percentage stays at or
        // below 100.
        var totalBytes = Math.Max(_plannedBytes, transferredWithInFlight);
        var progress = totalBytes <= 0
            ? 0d
            : Math.Clamp(transferredWithInFlight * 100d / totalBytes, 0d, 100d);

        // Progress stays at 99.9 until delivered bytes reach the plan, so rounding can never show
        // 100% early.
        if (_transferredBytes < _plannedBytes && progress > 99.9d)
            progress = 99.9d;

        var eta = LauncherHelpers.FormatEta(Math.Max(0, totalBytes - transferredWithInFlight), _smoothedSpeedBytesPerSec);
        var allFoldersStalled = _folderTransfers.Count > 0
                                && _folderTransfers.Values.All(state => state.StalledAt != DateTimeOffset.MinValue);
        // The stalled text is used only when no bytes arrived in the last 10 seconds, even if a
        // stall was flagged.
        var readoutStalled = (_transferStalled || allFoldersStalled) && _recentTransfers.Count == 0;
        var detail = readoutStalled
            ? Loc.TF("Home_Transfer_Speed", LauncherHelpers.FormatSpeed(_smoothedSpeedBytesPerSec), eta)
            : Loc.TF("Home_Transfer_SyncingSpeed", LauncherHelpers.FormatSpeed(_smoothedSpeedBytesPerSec), eta);
        var done = Loc.TF("Home_Transfer_Done", LauncherHelpers.FormatTransferBytes(transferredWithInFlight));
        var total = Loc.TF("Home_Transfer_Total", LauncherHelpers.FormatTransferBytes(transferredWithInFlight), LauncherHelpers.FormatTransferBytes(totalBytes), progress.ToString("0.#"));

        var snapshot = new TransferSnapshot(detail, done, total, progress)
        {
            BytesDone = transferredWithInFlight,
            BytesTotal = totalBytes,
            BytesPerSecond = _smoothedSpeedBytesPerSec,
        };
        _readoutShown = true;
        TransferUiRefreshed?.Invoke(snapshot);
    }

    /// <summary>
    /// Fixed English texts, not localized.
    /// </summary>
    public static readonly TransferSnapshot Zero = new(
        "Speed: 0 KB/s · ETA: --",
        "Synced: 0 B",
        "Total: 0 B (0%)",
        0d);

    /// <summary>
    /// Plan-add lines carry a size and a type; a count= token marks a batch line.
    /// </summary>
    private static readonly Regex FolderPlanAddRegex = new(
        @"\[sync\]\[METRICS\]\s+plan-add\s+size=(?<size>\d+)\s+type=(?<type>\S+)(?:\s+count=(?<count>\d+))?",
        RegexOptions.Compiled);

    /// <summary>
    /// Quiet time after the last delivery before a folder or the global readout counts as finished.
    /// </summary>
    private static readonly TimeSpan TransferCompleteQuietPeriod = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Quiet time after the last download before a grouped notice is sent.
    /// </summary>
    private static readonly TimeSpan DownloadQuietPeriod = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Longest time downloads are grouped before a notice is sent anyway.
    /// </summary>
    private static readonly TimeSpan MaxCoalesceWindow = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Per-folder totals. Planned values are kept at or above the matching done values, and
    /// MinValue times mean the event has not happened yet.
    /// </summary>
    private sealed class FolderTransferState
    {
        public long BytesDone;
        public long BytesPlanned;
        public int FilesDone;
        public int FilesPlanned;
        public DateTimeOffset LastDoneAt = DateTimeOffset.MinValue;
        public FolderTransferDirection Direction;
        public DateTimeOffset LastRaisedAt = DateTimeOffset.MinValue;
        /// <summary>
        /// Set once per stall and cleared by progress or a done-add; any other value marks the
        /// folder stalled.
        /// </summary>
        public DateTimeOffset StalledAt = DateTimeOffset.MinValue;
        /// <summary>
        /// Set by each change and cleared by RaiseFolderTransfer, so a change skipped by the
        /// throttle is sent on the next tick.
        /// </summary>
        public bool Dirty;
        /// <summary>
        /// Planned size of each single-file upload plan by path; a re-plan replaces the size, and a
        /// done-add or upload abandon removes the entry.
        /// </summary>
        public readonly Dictionary<string, long> PlannedUploads = new(StringComparer.Ordinal);
    }
}

using System.Collections.Concurrent;

namespace VellaTor.Server;

/// <summary>
/// Remembers, per device, which of its shared folders were recently served by a poll loop, when
/// the device last polled, and the folder posture it last stated, so the poll endpoints can tell
/// whether anything still serves a folder.
/// </summary>
/// <remarks>
/// In-memory only: a relay restart resets the watch. Devices not heard from for an hour are
/// pruned.
/// </remarks>
internal sealed class BrowsePollerRegistry
{
    /// <summary>
    /// How long a folder stays remembered as served after it was last heard; also how long a
    /// device must be watched before <see cref="NobodyServes"/> can answer true, and how often a
    /// folder may be reported.
    /// </summary>
    public static readonly TimeSpan ServingMemory = TimeSpan.FromMinutes(15);

    public static readonly TimeSpan RequestGrace = TimeSpan.FromSeconds(20);

    private static readonly TimeSpan EvictAfter = TimeSpan.FromHours(1);
    private static readonly TimeSpan PruneEvery = TimeSpan.FromMinutes(5);

    /// <summary>How long a device may stay silent before its next poll resets its watch.</summary>
    public static readonly TimeSpan SilenceResetsWatch = TimeSpan.FromMinutes(2);

    /// <summary>How long a stated folder posture ("folders are off") counts after it was stated.</summary>
    public static readonly TimeSpan FoldersOffMemory = TimeSpan.FromMinutes(2);

    /// <summary>
    /// UTC ticks of the last prune; read and swapped with Interlocked so one caller prunes per
    /// interval.
    /// </summary>
    private long _lastPruneTicks;

    public void RecordPoll(string deviceId, IReadOnlySet<string> servedFolderIds, DateTimeOffset nowUtc,
        bool folderOnly = false, bool? foldersOff = null)
    {
        // The entry's first-seen time is reset by this poll anyway, since Polled starts false.
        var device = _devices.GetOrAdd(deviceId, _ => new DeviceEntry(nowUtc));
        lock (device)
        {
            if (folderOnly) device.LastFolderOnlyPollUtc = nowUtc;
            // The posture is applied before the watch reset, which leaves it untouched.
            if (foldersOff is { } off)
            {
                device.FoldersOff = off;
                device.FoldersOffStatedUtc = nowUtc;
            }
            // The first poll, or the first after a long silence, starts a fresh watch.
            if (!device.Polled || nowUtc - device.LastPollUtc > SilenceResetsWatch)
            {
                device.Polled = true;
                device.FirstSeenUtc = nowUtc;
                device.LastServedAllUtc = null;
                device.Folders.Clear();
            }
            device.LastPollUtc = nowUtc;
            // An empty set means the poll named no specific folder.
            if (servedFolderIds.Count == 0) device.LastServedAllUtc = nowUtc;
            foreach (var folderId in servedFolderIds)
                device.Folders[folderId] = nowUtc;
            // Materialized first because removing from a Dictionary while enumerating it throws.
            foreach (var stale in device.Folders.Where(f => nowUtc - f.Value > ServingMemory).Select(f => f.Key).ToList())
                device.Folders.Remove(stale);
        }
        PruneDevices(nowUtc);
    }

    public void StateFoldersOff(string deviceId, DateTimeOffset nowUtc)
    {
        // Creates the entry without starting a watch; Polled stays false until a poll.
        var device = _devices.GetOrAdd(deviceId, _ => new DeviceEntry(nowUtc));
        lock (device)
        {
            device.FoldersOff = true;
            device.FoldersOffStatedUtc = nowUtc;
        }
        PruneDevices(nowUtc);
    }

    public DateTimeOffset? LastFolderOnlyPoll(string deviceId)
    {
        if (!_devices.TryGetValue(deviceId, out var device)) return null;
        lock (device)
            return device.LastFolderOnlyPollUtc;
    }

    public bool FolderBrowseOff(string deviceId, DateTimeOffset nowUtc)
    {
        if (!_devices.TryGetValue(deviceId, out var device)) return false;
        lock (device)
            return device.FoldersOff && device.FoldersOffStatedUtc is { } stated
                && nowUtc - stated <= FoldersOffMemory;
    }

    public void RecordServed(string deviceId, string folderId, DateTimeOffset nowUtc)
    {
        // Never creates a device entry: an unknown device or an empty folder id is ignored.
        if (string.IsNullOrEmpty(folderId) || !_devices.TryGetValue(deviceId, out var device)) return;
        lock (device)
            device.Folders[folderId] = nowUtc;
    }

    public bool NobodyServes(string deviceId, string folderId, DateTimeOffset nowUtc)
    {
        if (!_devices.TryGetValue(deviceId, out var device)) return false;
        lock (device)
        {
            // A device watched for 10 minutes answers false even for a folder never served.
            if (nowUtc - device.FirstSeenUtc < ServingMemory) return false;
            if (device.LastServedAllUtc is { } servedAll && nowUtc - servedAll <= ServingMemory) return false;
            // True only after 15 minutes of watch, with no serve-all poll and no mention of this
            // folder in the last 15 minutes.
            return !device.Folders.TryGetValue(folderId, out var served) || nowUtc - served > ServingMemory;
        }
    }

    public bool ShouldReport(string deviceId, string folderId, DateTimeOffset nowUtc)
    {
        if (!_devices.TryGetValue(deviceId, out var device)) return false;
        lock (device)
        {
            if (device.Reported.TryGetValue(folderId, out var reported) && nowUtc - reported < ServingMemory)
                return false;
            // Stamped when answering true, so a folder is reported at most once per 15 minutes per
            // device.
            device.Reported[folderId] = nowUtc;
            return true;
        }
    }

    private void PruneDevices(DateTimeOffset nowUtc)
    {
        var lastPrune = Interlocked.Read(ref _lastPruneTicks);
        // Only the caller that wins the swap prunes; the rest return at once.
        if (nowUtc.UtcTicks - lastPrune < PruneEvery.Ticks
            || Interlocked.CompareExchange(ref _lastPruneTicks, nowUtc.UtcTicks, lastPrune) != lastPrune)
            return;
        foreach (var pair in _devices)
        {
            bool evict;
            lock (pair.Value)
            {
                // Last heard is the later of the last poll and the last stated posture.
                var lastHeard = pair.Value.FoldersOffStatedUtc is { } stated && stated > pair.Value.LastPollUtc
                    ? stated
                    : pair.Value.LastPollUtc;
                evict = nowUtc - lastHeard > EvictAfter;
            }
            if (evict)
                _devices.TryRemove(pair);
        }
    }

    private sealed class DeviceEntry(DateTimeOffset firstSeenUtc)
    {
        public DateTimeOffset FirstSeenUtc { get; set; } = firstSeenUtc;
        public DateTimeOffset LastPollUtc { get; set; } = firstSeenUtc;
        // False until the device's first poll, which starts the watch (see RecordPoll).
        public bool Polled { get; set; }

        /// <summary>The last time a poll named no specific folder.</summary>
        public DateTimeOffset? LastServedAllUtc { get; set; }

        /// <summary>The last time a folder-only poll landed.</summary>
        public DateTimeOffset? LastFolderOnlyPollUtc { get; set; }

        /// <summary>The last stated folder posture — whether the PC stated its folders off.</summary>
        public bool FoldersOff { get; set; }

        /// <summary>When the posture was last stated.</summary>
        public DateTimeOffset? FoldersOffStatedUtc { get; set; }

        /// <summary>Folder id → the last time a poll or a serve named it.</summary>
        public Dictionary<string, DateTimeOffset> Folders { get; } = new(StringComparer.Ordinal);

        /// <summary>Folder id → when it was last reported.</summary>
        public Dictionary<string, DateTimeOffset> Reported { get; } = new(StringComparer.Ordinal);
    }

    private readonly ConcurrentDictionary<string, DeviceEntry> _devices = new(StringComparer.Ordinal);
}

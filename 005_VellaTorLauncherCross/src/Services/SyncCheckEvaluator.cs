using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Turns the device reports of one sync-check round into a verdict: one cell per device and
/// folder, a status per folder and an overall status. Pure: it reads only its arguments.
/// </summary>
public static class SyncCheckEvaluator
{
    /// <summary>
    /// Evaluates a round. A device whose last sign of life is older than
    /// <paramref name="staleCutoff"/> counts as offline and its report is ignored, so a vanished
    /// device can neither keep nor fake agreement. When <paramref name="subscribedDeviceIds"/>
    /// names a folder's subscribed devices, those are the devices the folder is compared across;
    /// otherwise only devices that reported the folder are.
    /// </summary>
    public static SyncCheckOutcome Evaluate(
        IReadOnlyList<string> folderIds,
        IReadOnlyList<SyncCheckDeviceState> devices,
        DateTimeOffset staleCutoff,
        IReadOnlyDictionary<string, IReadOnlySet<string>>? subscribedDeviceIds = null)
    {
        var folders = new List<SyncCheckFolderResult>();
        var silent = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var offline = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folderId in folderIds.Distinct(StringComparer.Ordinal))
        {
            IReadOnlySet<string>? members = null;
            var membershipKnown = subscribedDeviceIds is not null
                && subscribedDeviceIds.TryGetValue(folderId, out members);
            var cells = new List<SyncCheckCell>();
            var pending = new List<(SyncCheckDeviceState Device, SyncCheckFolderState Folder)>();
            var silentInFolder = 0;
            foreach (var device in devices)
            {
                var name = FolderPeerDisplayName.Resolve(device.DeviceName, device.DeviceId);
                var fresh = device.LastSeenUtc >= staleCutoff;
                var report = fresh && device.HasReported
                    ? device.Folders.FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal))
                    : null;
                var subscribed = membershipKnown
                    ? members!.Contains(device.DeviceId)
                    : report is not null && report.SubscriptionEnabled;
                if (!subscribed)
                {
                    // A device the roster leaves out, or one that reports the folder unsubscribed.
                    if (membershipKnown || report is not null)
                        cells.Add(Cell(device, name, SyncCheckCellState.NotSubscribed));
                    continue;
                }
                if (!fresh)
                {
                    offline.Add(name);
                    cells.Add(Cell(device, name, SyncCheckCellState.Offline));
                    continue;
                }
                if (!device.HasReported)
                {
                    silent.Add(name);
                    silentInFolder++;
                    cells.Add(Cell(device, name, SyncCheckCellState.Offline));
                    continue;
                }
                if (report is null)
                {
                    cells.Add(Cell(device, name, SyncCheckCellState.MissingFolder));
                    continue;
                }
                if (!report.SubscriptionEnabled)
                {
                    cells.Add(Cell(device, name, SyncCheckCellState.NotSubscribed, report));
                    continue;
                }
                if (report.WaitingForDonor)
                {
                    cells.Add(Cell(device, name, SyncCheckCellState.WaitingForDonor, report));
                    continue;
                }
                if (string.Equals(report.Phase, "blocked", StringComparison.OrdinalIgnoreCase))
                {
                    cells.Add(Cell(device, name, SyncCheckCellState.Blocked, report));
                    continue;
                }
                if (report.Busy || string.IsNullOrWhiteSpace(report.Digest))
                {
                    cells.Add(Cell(device, name, SyncCheckCellState.Busy, report));
                    continue;
                }
                pending.Add((device, report));
            }

            // The reference digest is this device's when it reported one, else the most common
            // one. Digests of another form (keyed versus plain) cannot be compared with it.
            var reference = pending.FirstOrDefault(p => p.Device.IsThisDevice).Folder?.Digest
                ?? pending.GroupBy(p => p.Folder.Digest, StringComparer.Ordinal)
                    .OrderByDescending(group => group.Count())
                    .ThenBy(group => group.Key, StringComparer.Ordinal)
                    .Select(group => group.Key)
                    .FirstOrDefault();
            var differing = new List<string>();
            foreach (var (device, report) in pending)
            {
                var name = FolderPeerDisplayName.Resolve(device.DeviceName, device.DeviceId);
                if (!FolderDigest.SameForm(report.Digest, reference))
                {
                    cells.Add(Cell(device, name, SyncCheckCellState.Busy, report, comparisonFormatUnverified: true));
                }
                else if (string.Equals(report.Digest, reference, StringComparison.Ordinal))
                {
                    cells.Add(Cell(device, name, SyncCheckCellState.Match, report));
                }
                else
                {
                    differing.Add(name);
                    cells.Add(Cell(device, name, SyncCheckCellState.Differs, report));
                }
            }

            var status = FolderStatus(cells, silentInFolder);
            var detail = status == SyncCheckStatus.Divergence && differing.Count > 0
                ? "Differing devices: " + string.Join(", ", differing)
                : null;
            folders.Add(new SyncCheckFolderResult(folderId, status, cells, detail, membershipKnown));
        }

        var overall = folders.Count == 0
            ? SyncCheckStatus.Incomplete
            : folders.Select(folder => folder.Status).OrderBy(Severity).First();
        if (overall == SyncCheckStatus.Pass && offline.Count > 0) overall = SyncCheckStatus.PassOffline;
        var complete = folders.Count > 0 && folders.All(folder => IsFinal(folder.Status));
        return new SyncCheckOutcome(overall, complete, folders, silent.ToList(), offline.ToList());
    }

    /// <summary>
    /// True while the round is waiting only on comparison format: nothing differs, nothing is
    /// blocked, and every folder not yet settled waits solely on cells whose digest form cannot
    /// be compared (at least one such folder).
    /// </summary>
    public static bool IsComparisonFormatEligible(SyncCheckOutcome outcome)
    {
        if (outcome.Complete) return false;
        var unsettled = outcome.Folders.Where(folder => !IsFinal(folder.Status)).ToList();
        return unsettled.Count > 0
            && outcome.Folders.All(folder => folder.Status is not (SyncCheckStatus.Divergence or SyncCheckStatus.Blocked))
            && unsettled.All(IsPureComparisonFormatUnverified);
    }

    /// <summary>
    /// True for a folder still checking only because one or more devices answered with a digest
    /// form that cannot be compared; a plainly busy device makes it false.
    /// </summary>
    public static bool IsPureComparisonFormatUnverified(SyncCheckFolderResult folder)
    {
        if (folder.Status != SyncCheckStatus.Busy) return false;
        var busy = folder.Cells.Where(cell => cell.State == SyncCheckCellState.Busy).ToList();
        return busy.Count > 0 && busy.All(cell => cell.ComparisonFormatUnverified);
    }

    /// <summary>
    /// A round ends when the server expired it, when its verdict is complete, on the first
    /// divergence (which later reports cannot undo), or once the caller's grace has run out.
    /// </summary>
    public static bool ShouldFinalizeRound(SyncCheckOutcome outcome, bool expired, bool graceElapsed) =>
        expired || outcome.Complete || outcome.Overall == SyncCheckStatus.Divergence || graceElapsed;

    private static SyncCheckStatus FolderStatus(IReadOnlyList<SyncCheckCell> cells, int silentDevices)
    {
        if (cells.Any(cell => cell.State == SyncCheckCellState.Differs)) return SyncCheckStatus.Divergence;
        if (cells.Any(cell => cell.State is SyncCheckCellState.Blocked or SyncCheckCellState.MissingFolder))
            return SyncCheckStatus.Blocked;
        if (cells.Any(cell => cell.State == SyncCheckCellState.Busy)) return SyncCheckStatus.Busy;
        if (cells.Any(cell => cell.State == SyncCheckCellState.WaitingForDonor)) return SyncCheckStatus.WaitingForDonor;
        // An online device that has not answered yet may still answer: not settled.
        if (silentDevices > 0) return SyncCheckStatus.Incomplete;
        // Agreement among the devices that answered is the folder's pass, also with others offline
        // (its cells say so); the round's verdict names the offline devices.
        return cells.Any(cell => cell.State == SyncCheckCellState.Match) ? SyncCheckStatus.Pass : SyncCheckStatus.Incomplete;
    }

    private static bool IsFinal(SyncCheckStatus status) =>
        status is SyncCheckStatus.Pass or SyncCheckStatus.PassOffline
            or SyncCheckStatus.Divergence or SyncCheckStatus.Blocked;

    /// <summary>Worst first: a divergence outranks everything, a clean pass ranks last.</summary>
    private static int Severity(SyncCheckStatus status) => status switch
    {
        SyncCheckStatus.Divergence => 0,
        SyncCheckStatus.Blocked => 1,
        SyncCheckStatus.Incomplete => 2,
        SyncCheckStatus.Busy => 3,
        SyncCheckStatus.WaitingForDonor => 4,
        SyncCheckStatus.PassOffline => 5,
        _ => 6,
    };

    private static SyncCheckCell Cell(
        SyncCheckDeviceState device,
        string name,
        SyncCheckCellState state,
        SyncCheckFolderState? report = null,
        bool comparisonFormatUnverified = false) =>
        new(device.DeviceId,
            name,
            state,
            report?.Digest,
            report?.FileCount ?? 0,
            report?.TotalBytes ?? 0,
            report?.WaitingForDonorFiles ?? 0,
            report?.DonorWaitHours ?? 0,
            comparisonFormatUnverified,
            device.IsThisDevice);
}

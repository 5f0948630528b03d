using VellaTor.Agent;
using VellaTor.Core.Diagnostics;

internal partial class Program
{
    /// <summary>
    /// The donor's restage run, once a cycle: lists the folder's files whose payload the relay no
    /// longer holds (GET /api/transfers/restage-needed, the folder in X-Folder-Id) and uploads again
    /// each one this device holds as that version (<see cref="UploadFile" /> with forceRestage), so
    /// a device that comes after the others acknowledged still gets it. The session's
    /// restagePollBudget decides when the listing is polled and how long a poll may take, its
    /// restageDonorSnapshot keeps what this device could donate from the last listing (the "not a
    /// donor" line is said once for each such listing), and its restageFailures hold back a version
    /// whose upload again failed.
    /// </summary>
    private static async Task RunRestageAsync(
        SyncSession session,
        string folderId,
        string folderPath,
        string serverUrl,
        HttpClient httpClient,
        LocalStateStore stateStore,
        PathLockRegistry pathLocks,
        DurableUploadQueueStore uploadQueue,
        Dictionary<string, string> knownHashes,
        object gate,
        string objectsRoot,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken ct)
    {
        var budget = session.restagePollBudget;
        if (!budget.IsDue(DateTimeOffset.UtcNow))
            return;
        RestageNeededResponse? listing;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(budget.Deadline);
            using var response = await SendWithRetryAsync(
                token => httpClient.GetAsync($"{serverUrl}/api/transfers/restage-needed", token),
                retryCount, retryBaseDelay, deadline.Token);
            budget.RecordAnswer();
            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine($"[sync] Restage poll failed for folder {folderId}: HTTP {(int)response.StatusCode}.");
                return;
            }
            listing = await ParseJsonPayloadAsync<RestageNeededResponse>(response.Content, "restage listing", deadline.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            budget.RecordTimeout(DateTimeOffset.UtcNow);
            var unreachable = $"Restage poll unreachable: {budget.ConsecutiveTimeouts} consecutive timeouts for folder {folderId} " +
                              $"(deadline now {(int)budget.Deadline.TotalSeconds}s) — donor self-heal cannot run for this folder.";
            Console.WriteLine("[sync][RESTAGE] " + unreachable);
            return;
        }
        if (listing?.Items is not { Count: > 0 } items)
        {
            session.restageDonorSnapshot = RestageDonorSnapshot.Empty;
            return;
        }

        var missing = 0;
        var held = 0;
        var confirmed = 0;
        var mismatch = 0;
        var donated = new List<RestageNeededEntry>();
        try
        {
            foreach (var item in items.Select(KeyedContentIdentity.FromRelay))
            {
                var path = Path.Combine(folderPath, item.RelativePath);
                var state = stateStore.Get(item.RelativePath);
                // A path this device already holds newer than listed was restaged (or changed) since.
                if (state?.Version > item.Version)
                    continue;
                missing++;
                if (state?.LastSyncedHash is null || !File.Exists(path))
                    continue;
                // This device holds the listed version when its synced state is that version (an
                // encrypted folder lists the sealed hash) or that content, and the file still is.
                if ((state.Version != item.Version && !string.Equals(state.LastSyncedHash, item.ContentHash, StringComparison.OrdinalIgnoreCase))
                    || !string.Equals(await ComputeFileHashAsync(path, ct), state.LastSyncedHash, StringComparison.OrdinalIgnoreCase))
                {
                    mismatch++;
                    continue;
                }
                held++;
                if (!session.restageFailures.IsBackedOff(item, DateTimeOffset.UtcNow))
                    donated.Add(item);
            }
            // A forced restage uploads only a file that held still for the stability window (two
            // seconds): the first pass observes each file, the second one, a little past the window
            // (a timer may fire a moment early), uploads what waited.
            for (var pass = 0; pass < 2 && donated.Count > 0; pass++)
            {
                if (pass > 0)
                    await Task.Delay(TimeSpan.FromSeconds(2.5), ct);
                foreach (var item in donated.ToList())
                {
                    await UploadFile(Path.Combine(folderPath, item.RelativePath), httpClient, serverUrl, folderPath, pathLocks, ct,
                        stateStore, GetAgentMaxUploadBytes(), uploadQueue, forceRestage: true, knownHashes: knownHashes, gate: gate,
                        retryCount: retryCount, retryBaseDelay: retryBaseDelay, objectsRoot: objectsRoot);
                    if (stateStore.Get(item.RelativePath)?.Version > item.Version)
                    {
                        confirmed++;
                        donated.Remove(item);
                        session.restageFailures.Forget(item);
                    }
                }
            }
            foreach (var item in donated)
                session.restageFailures.RecordFailure(item, DateTimeOffset.UtcNow);
        }
        catch (IOException ex) when (ex.HResult is 28 or unchecked((int)0x80070070))
        {
            var diskFull = $"Restage background run hit disk-full ({ex.Message}); retrying next cycle.";
            Console.WriteLine("[sync][RESTAGE] " + diskFull);
            Telemetry.CaptureNotice(diskFull, "agent-sync", "agent-restage-disk-full");
        }

        if (confirmed > 0)
        {
            var donor = $"Relay confirmed {confirmed} donor restage upload(s) for folder {folderId} (reported={listing.Count}).";
            Console.WriteLine("[sync][RESTAGE] " + donor);
            Telemetry.CaptureNotice(donor, "agent-sync", "agent-restage-swept-blobs");
        }
        var previous = session.restageDonorSnapshot;
        var snapshot = session.restageDonorSnapshot = new RestageDonorSnapshot(
            items.Select(item => item.OriginDeviceName).Distinct(StringComparer.Ordinal).ToList(),
            items.Any(item => !item.OriginHasFolderAccess), missing, items.Count, missing > 0 && held == 0);
        // Said once for each listing this device cannot supply, not every cycle.
        if (snapshot.CheckedSourcesMissing && !(previous.CheckedSourcesMissing && previous.SourcesChecked == missing))
        {
            var noDonor = $"Restage poll: {missing} missing blob(s) for folder {folderId} but this device is not a donor (mismatch={mismatch}).";
            Console.WriteLine("[sync][RESTAGE] " + noDonor);
            Telemetry.CaptureNotice(noDonor, "agent-sync", "agent-restage-no-local-donor");
        }
    }
}

using VellaTor.Agent;
using VellaTor.Core.Diagnostics;

internal partial class Program
{
    /// <summary>
    /// The donor's restage run, once a cycle: lists the folder's files whose payload the relay no
    /// longer holds (GET /api/transfers/restage-needed, the folder in X-Folder-Id) and uploads again
    /// each one this device holds as that version (<see cref="UploadFile" /> with forceRestage), so
    /// a device that comes after the others acknowledged still gets it. Answers how many listed
    /// files are still missing when this device holds none of them (said once per count through
    /// <paramref name="reportedNoDonor" />), else 0.
    /// </summary>
    private static async Task<int> RunRestageAsync(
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
        int reportedNoDonor,
        CancellationToken ct)
    {
        RestageNeededResponse? listing;
        using (var response = await SendWithRetryAsync(
                   token => httpClient.GetAsync($"{serverUrl}/api/transfers/restage-needed", token),
                   retryCount, retryBaseDelay, ct))
        {
            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine($"[sync] Restage poll failed for folder {folderId}: HTTP {(int)response.StatusCode}.");
                return reportedNoDonor;
            }
            listing = await ParseJsonPayloadAsync<RestageNeededResponse>(response.Content, "restage listing", ct);
        }
        if (listing?.Items is not { Count: > 0 } items)
            return 0;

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
                donated.Add(item);
            }
            // A forced restage uploads only a file that held still for the stability window (two
            // seconds): the first pass observes each file, the second one uploads what waited.
            for (var pass = 0; pass < 2 && donated.Count > 0; pass++)
            {
                if (pass > 0)
                    await Task.Delay(TimeSpan.FromSeconds(2), ct);
                foreach (var item in donated.ToList())
                {
                    await UploadFile(Path.Combine(folderPath, item.RelativePath), httpClient, serverUrl, folderPath, pathLocks, ct,
                        stateStore, GetAgentMaxUploadBytes(), uploadQueue, forceRestage: true, knownHashes: knownHashes, gate: gate,
                        retryCount: retryCount, retryBaseDelay: retryBaseDelay, objectsRoot: objectsRoot);
                    if (stateStore.Get(item.RelativePath)?.Version > item.Version)
                    {
                        confirmed++;
                        donated.Remove(item);
                    }
                }
            }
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
        if (held > 0 || missing == 0)
            return 0;
        // Said once for each listing this device cannot supply, not every cycle.
        if (reportedNoDonor != missing)
        {
            var noDonor = $"Restage poll: {missing} missing blob(s) for folder {folderId} but this device is not a donor (mismatch={mismatch}).";
            Console.WriteLine("[sync][RESTAGE] " + noDonor);
            Telemetry.CaptureNotice(noDonor, "agent-sync", "agent-restage-no-local-donor");
        }
        return missing;
    }
}

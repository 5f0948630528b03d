using System.Net;
using VellaTor.Agent;
using VellaTor.Agent.Lan;
using VellaTor.Core.Accounts;
using VellaTor.Core.Crypto;
using VellaTor.Core.Sync;

internal partial class Program
{
    /// <summary>
    /// The folder's sync loop once the device session and upload queue are ready: the watcher's
    /// handlers (SyncSession) reconcile each changed path and wake the loop, the background change
    /// stream wakes it on relay changes, and every <paramref name="pollSeconds" /> (or on a wake)
    /// one cycle runs: scan (renames first, then local changes and deletes), fetch the change feed,
    /// download and apply, acknowledge, drain the upload queue, and print the status line the
    /// launcher reads.
    /// </summary>
    private static async Task<int> RunSyncLoopAsync(
        string folderPath,
        string serverUrl,
        int pollSeconds,
        HashSet<string> excludePatterns,
        string folderId,
        string userId,
        string deviceId,
        string apiToken,
        string authSessionPath,
        AgentAuthSession authSession,
        HttpClient httpClient,
        DurableUploadQueueStore uploadQueue,
        CancellationTokenSource cts)
    {
        var serviceRoot = Path.Combine(folderPath, ".vellator");
        // Reader mode: nothing local is published until the quarantine store is attached and the
        // folder role allows it (owner or editor, from VELLATOR_FOLDER_ROLE or the launcher's role
        // file; a launcher-started agent without its role stays unauthorized until the file names
        // it, a hand-started one without either runs as the folder's owner).
        var quarantineFailed = false;
        using var quarantine = AuthorizationMutationQuarantineStore.OpenForStartup(
            Path.Combine(serviceRoot, "state", "authorization-quarantine.db"),
            error =>
            {
                quarantineFailed = true;
                new SyncSession { configuredFolderId = folderId, deviceId = deviceId }.ReportQuarantineStorageUnavailable(error);
            });
        if (quarantineFailed)
            return 1;
        AgentReaderMode.Attach(quarantine);
        var rolePath = ReadEnvString("VELLATOR_FOLDER_ROLE_PATH");
        var roleText = ReadEnvString("VELLATOR_FOLDER_ROLE")
                       ?? (rolePath is null ? nameof(FolderMemberRole.Owner) : ReadHandedOverRole(rolePath, folderId, authSession.OwnerUserId ?? userId));
        // The relay names an editor "member" (its role words are member/viewer).
        static bool Publishes(string? text) => string.Equals(text, "member", StringComparison.OrdinalIgnoreCase)
            || Enum.TryParse<FolderMemberRole>(text, ignoreCase: true, out var role) && role != FolderMemberRole.Viewer;
        var authorized = Publishes(roleText);
        if (authorized)
            quarantine.RestoreAuthorization();
        else
        {
            quarantine.EnterUnauthorized();
            Console.WriteLine($"[sync][READER] Folder role {roleText ?? "unknown"}: local changes are held, not uploaded.");
        }
        var objectsRoot = Path.Combine(serviceRoot, "objects");
        var downloadsRoot = Path.Combine(serviceRoot, "downloads");
        using var stateStore = new LocalStateStore(Path.Combine(serviceRoot, "state", "local-state.db"));
        using var localTrash = new LocalTrashStore(Path.Combine(serviceRoot, "trash"));
        var knownHashes = new Dictionary<string, string>(StringComparer.Ordinal);
        var suppressUntilUtc = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        var gate = new object();
        var pathLocks = new PathLockRegistry();
        var inboundMoves = new InboundMoveSuppressionRegistry(TimeSpan.FromMinutes(2), 4096);
        const int retryCount = 3;
        var retryBaseDelay = TimeSpan.FromMilliseconds(500);
        var ct = cts.Token;

        ApplyBearerToken(httpClient, authSession.AccessToken);
        UploadOperationConflictRecovery.BeginScope(serverUrl, folderId, authSession.OwnerUserId ?? userId, deviceId);

        // The watcher's events go to the session's handlers (each reconciles its path on the one
        // ordered watcher queue); renames go through the rename pump, in order, as the delete of
        // the old name and the create of the new one (the relay keeps the old path: automatic
        // shared rename is off). Every included event also wakes the loop.
        var session = new SyncSession
        {
            folderPath = folderPath, serverUrl = serverUrl, httpClient = httpClient, configuredFolderId = folderId,
            deviceId = deviceId, stateStore = stateStore, localTrash = localTrash, objectsRoot = objectsRoot,
            knownHashes = knownHashes, suppressUntilUtc = suppressUntilUtc, inMemoryStateGate = gate, pathLocks = pathLocks,
            excludePatterns = excludePatterns, uploadQueue = uploadQueue, maxUploadBytes = GetAgentMaxUploadBytes(),
            retryCount = retryCount, retryBaseDelay = retryBaseDelay, mutationQuarantine = quarantine,
            inboundMoveSuppressions = inboundMoves, shutdown = new ShutdownHandler { cts = cts },
            remoteDirectoryRetirementEffects = new RemoteDirectoryRetirementEffects(),
            watcherDeliveryBarrier = new WatcherDeliveryBarrier(),
            localFilesystemGeneration = new LocalFilesystemSnapshotGeneration(),
            fingerprintVerificationLatch = new FingerprintVerificationLatch(), fullScanScheduler = new FullScanScheduler(),
            authSession = authSession, markerSelfWriteSuppression = new LocalMarkerSelfWriteSuppression(), apiToken = apiToken,
            restagePollBudget = new RestagePollBudget(), restageDonorSnapshot = RestageDonorSnapshot.Empty,
            restageFailures = new RestageFailureState(),
        };
        using var lateRenames = session.lateRenameConvergence = LateRenameAgentWiring.Create(folderPath,
            Path.Combine(serviceRoot, "state", "late-rename.db"), folderId, stateStore.Get, session.IsUsableLocalPath,
            (path, _) => ComputeFileHash(path), inboundMoves, serviceRoot, session.SuppressPath);
        long filesystemGeneration = 0;
        void Wake(string fullPath)
        {
            if (!IsWatcherPathIncluded(fullPath, folderPath, excludePatterns)) return;
            Interlocked.Increment(ref filesystemGeneration);
            BackgroundChangeStreamWake.Signal();
        }
        using var renames = session.renameObservationPump =
            new RenameObservationPump<(RenamedEventArgs Event, LocalMutationAuthorizationObservation Observation, bool Held)>(
                observed =>
                {
                    var e = observed.Event;
                    // A rename the agent made itself (a download landing under its name) is not a local change.
                    if (IsWatcherSuppressedAnyPath(e.FullPath, suppressUntilUtc, gate)
                        || IsWatcherSuppressedAnyPath(e.OldFullPath, suppressUntilUtc, gate))
                        return;
                    session.OnWatcherDeleted(null, new FileSystemEventArgs(WatcherChangeTypes.Deleted,
                        Path.GetDirectoryName(e.OldFullPath)!, Path.GetFileName(e.OldFullPath)));
                    session.OnWatcherCreated(null!, new FileSystemEventArgs(WatcherChangeTypes.Created,
                        Path.GetDirectoryName(e.FullPath)!, Path.GetFileName(e.FullPath)));
                },
                session.fullScanScheduler.RequestIntegrityHeal);
        using var watcher = new FileSystemWatcher(folderPath) { IncludeSubdirectories = true };
        watcher.Created += session.OnWatcherCreated;
        watcher.Changed += session.OnWatcherChanged;
        watcher.Deleted += session.OnWatcherDeleted;
        watcher.Renamed += (_, e) => renames.TryPost((e, AgentReaderMode.PeekMutationAuthorization(), false));
        watcher.Error += (_, e) => renames.ReportCallbackFailure(e.GetException());
        watcher.Created += (_, e) => Wake(e.FullPath);
        watcher.Changed += (_, e) => Wake(e.FullPath);
        watcher.Deleted += (_, e) => Wake(e.FullPath);
        watcher.Renamed += (_, e) => { Wake(e.OldFullPath); Wake(e.FullPath); };
        watcher.EnableRaisingEvents = true;
        Volatile.Write(ref session.localEventsReady, true);

        using var browseCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A 401 from the change stream or a cycle asks for a refresh on the next cycle.
        var authRefresh = session.backgroundAuthRefresh = new BackgroundAuthRefreshSignal();
        var preservedListing = new PreservedLocalListingPublisher();
        var backgroundTasks = new List<Task>
        {
            StartBackgroundChangeStreamAsync(serverUrl, [], () => authSession, deviceId, new ManagedAuthState(),
                message => Console.WriteLine("[sync][NOTICE] " + message), browseCts, authRefresh.Request,
                "Presence heartbeat stopped for this process; folder sync continues.", forceHeartbeat: true),
            ObjectStoreGc.RunLoopAsync(objectsRoot, stateStore.EnumerateSyncedHashes, TimeSpan.FromMinutes(5),
                TimeSpan.FromHours(ReadEnvInt("VELLATOR_OBJECT_GC_INTERVAL_HOURS", 6, 1, 168)),
                TimeSpan.FromHours(ReadEnvInt("VELLATOR_OBJECT_GC_GRACE_HOURS", 24, 1, 720)), Console.WriteLine, ct),
        };

        // LAN peers of an end-to-end folder read its synced files from this agent directly; their
        // requests are signed with a secret derived from the folder key.
        await using var lanServer = new LanServer();
        if (folderId != "default-folder" && FolderKeyHandoff.TryReadConfigured(folderPath) is { } lanKey)
        {
            LanAuth.Configure(folderId, lanKey);
            try
            {
                await lanServer.StartAsync(0, folderId, folderPath,
                    () => stateStore.ListAll().Where(entry => !string.IsNullOrEmpty(entry.LastSyncedHash))
                        .Select(entry => new LanFileInfo(entry.RelativePath, entry.LastSyncedHash!, entry.SizeBytes ?? 0, entry.Version))
                        .ToList(),
                    BackgroundChangeStreamWake.Signal, ct);
                var lanPeers = new LanPeerRegistry(deviceId, folderId);
                LanState.DeviceId = deviceId;
                LanState.TransferClient = new LanTransferClient(lanPeers, folderId, deviceId);
                LanState.Enabled = true;
                backgroundTasks.Add(LanDiscovery.RunAsync(lanPeers, deviceId,
                    ReadEnvString("VELLATOR_DEVICE_NAME") ?? Environment.MachineName, folderId, lanServer.Port, ct));
            }
            catch (IOException ex)
            {
                Console.WriteLine($"[sync][LAN] HTTP server not started: {LogValue.Escape(ex.Message)}");
            }
        }

        var fullScanRequest = new FullScanRequestClosure { fullScanRequestPath = Path.Combine(serviceRoot, "fullscan.request") };
        var uploadDrain = new UploadDrainCycleClosure { runScope = session, scanDrainTelemetry = new StreamingScanDrainTelemetry() };
        var cursor = stateStore.GetSyncCursor();
        var fullManifest = true;
        var fullScan = true;
        long statusSequence = 1;
        string? lastSignature = null;
        var lastStatusUtc = DateTimeOffset.MinValue;
        Console.WriteLine($"[sync] Syncing {LogValue.Escape(folderPath)} with {serverUrl} every {pollSeconds}s.");
        while (!ct.IsCancellationRequested)
        {
            var phase = SyncPhase.InSync;
            var cause = SyncCause.None;
            var waitingForDonorFiles = 0;
            string? blockedLine = null;
            try
            {
                authSession = await RefreshIfNeededAsync(httpClient, serverUrl, apiToken, deviceId, userId, folderId,
                    authSessionPath, authSession, allowReRegister: true, ct, force: authRefresh.TryConsume());
                ApplyBearerToken(httpClient, authSession.AccessToken);
                session.authSession = authSession;
                // A role the launcher hands over later (its role file) lifts reader mode; a lowered one turns it on again.
                var handedRole = rolePath is null ? null : ReadHandedOverRole(rolePath, folderId, authSession.OwnerUserId ?? userId);
                if (!authorized && Publishes(handedRole))
                {
                    authorized = true;
                    quarantine.RestoreAuthorization();
                    Console.WriteLine("[sync][READER] Folder role arrived: local changes are published.");
                }
                else if (authorized && handedRole is not null && !Publishes(handedRole))
                {
                    authorized = false;
                    quarantine.EnterUnauthorized();
                    Console.WriteLine($"[sync][READER] Folder role {handedRole}: local changes are held, not uploaded.");
                }
                await PollPeerStateAsync(httpClient, serverUrl, folderId, ct);
                await ServePreservedLocalAsync(folderPath, stateStore, localTrash, quarantine, knownHashes, gate, preservedListing, ct);

                // Watcher work queued so far finishes first; a rename-pump loss or a held watcher
                // event asks for a full pass.
                await ScheduleRootedWatcherMutation(() => Task.CompletedTask);
                // The launcher's re-sync request (.vellator/fullscan.request) asks for one too.
                if (fullScanRequest.AcceptFullScanRequest())
                    session.fullScanScheduler.RequestManual();
                if (session.fullScanScheduler.TryTakeDue(DateTimeOffset.UtcNow, out _))
                    fullScan = true;
                // Scan: every included file without synced state or whose size
                // or time moved (all files on the first pass, the reconcile skips unchanged
                // content), and tracked files that vanished (renames claimed first). Every folder
                // first gets its directory marker, so an empty folder syncs like a file.
                var files = RenameCandidateTraversal.Files(folderPath, path => IsWatcherPathIncluded(path, folderPath, excludePatterns), ct).ToList();
                files = (await EnsureScanDirectoryMarkersAsync(new LocalFolderScanSnapshot(folderPath, files, stateStore.CreateScanSnapshot(),
                    Interlocked.Read(ref filesystemGeneration)), folderPath, stateStore, session.markerSelfWriteSuppression, ct)).Files.ToList();
                var changed = new List<string>();
                foreach (var file in files)
                {
                    if (!TryGetRelativePath(folderPath, file, out var relative)) continue;
                    var state = stateStore.Get(relative);
                    var info = new FileInfo(file);
                    if (fullScan || state is null || string.IsNullOrEmpty(state.LastSyncedHash)
                        || (state.SizeBytes is { } size && size != info.Length)
                        || (state.LastWriteTicks is { } ticks && ticks != info.LastWriteTimeUtc.Ticks))
                        changed.Add(file);
                }
                fullScan = false;
                var vanished = stateStore.ListAll()
                    .Where(entry => !string.IsNullOrEmpty(entry.LastSyncedHash)
                                    && !File.Exists(Path.Combine(folderPath, entry.RelativePath)))
                    .ToList();
                if (vanished.Count > 0)
                {
                    var stateSnapshot = stateStore.CreateScanSnapshot();
                    var claimed = await ReconcileRenamedFilesFromScanAsync(
                        new LocalFolderScanSnapshot(folderPath, files, stateSnapshot, Interlocked.Read(ref filesystemGeneration)),
                        stateStore, folderPath, pathLocks, knownHashes, gate, () => Interlocked.Read(ref filesystemGeneration),
                        serverUrl, httpClient, retryCount, retryBaseDelay, ct, vanished);
                    changed.AddRange(vanished.Where(entry => !claimed.Contains(entry.RelativePath))
                        .Select(entry => Path.Combine(folderPath, entry.RelativePath)));
                }
                if (changed.Count > 0)
                {
                    phase = SyncPhase.Push;
                    await ReconcilePaths(changed.Distinct(StringComparer.Ordinal).ToList(), folderPath, serverUrl, httpClient,
                        stateStore, localTrash, objectsRoot, knownHashes, suppressUntilUtc, gate, pathLocks, excludePatterns,
                        uploadQueue, GetAgentMaxUploadBytes(), retryCount, retryBaseDelay, ct);
                }

                // Fetch the relay's changes, page by page, and apply them.
                while (true)
                {
                    var batch = await FetchChangesAsync(serverUrl, httpClient, cursor, deviceId, retryCount, retryBaseDelay,
                        ct, fullManifest, 40, TimeSpan.FromSeconds(60));
                    // The newest record of each path (the file list holds each path's history); a
                    // payload the relay lost (404, a restage is asked for) fails the cycle only once
                    // the others landed, so every lost payload is asked for in one pass.
                    HttpRequestException? blobMissing = null;
                    foreach (var record in batch.Files.GroupBy(file => file.RelativePath, StringComparer.Ordinal)
                                 .Select(path => path.MaxBy(file => file.Version)!))
                    {
                        try
                        {
                            if (await ApplyRemoteRecordAsync(record, folderPath, serverUrl, downloadsRoot, httpClient, stateStore,
                                    uploadQueue, localTrash, inboundMoves, knownHashes, suppressUntilUtc, gate, excludePatterns, retryCount, retryBaseDelay, ct))
                                phase = SyncPhase.Pull;
                        }
                        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                        {
                            blobMissing = ex;
                            waitingForDonorFiles++;
                        }
                    }
                    if (blobMissing is not null)
                        throw blobMissing;
                    fullManifest = false;
                    var advanced = batch.NextCursor > cursor;
                    if (advanced)
                    {
                        cursor = batch.NextCursor;
                        stateStore.SetSyncCursor(cursor);
                    }
                    if (!batch.UsedCursorApi || !advanced || batch.Files.Count < 40) break;
                }

                // Acknowledge what landed (the batch route, else one by one), then the cursor.
                var acks = stateStore.ListPendingDownloadAcks(100);
                if (!await SendAckBatchAsync(httpClient, serverUrl, stateStore, acks, retryCount, retryBaseDelay, ct))
                {
                    foreach (var ack in acks)
                        if (await SendAckAsync(httpClient, serverUrl, ack.ItemId, retryCount, retryBaseDelay, ct))
                            stateStore.MarkDownloadAckTerminal(ack.ItemId, ack.Version);
                }
                if (cursor > 0)
                    await AcknowledgeChangeCursorAsync(serverUrl, httpClient, deviceId, cursor, retryCount, retryBaseDelay, ct);

                // The drain runs exclusively, and reads the paths woken since the last one first.
                await uploadDrain.DrainPendingUploadsAsync();
                if (uploadQueue.CountPending() > 0)
                {
                    phase = SyncPhase.Push;
                    cause = SyncCause.LocalChangesNotShared;
                }
                // Files the relay lost that this device holds go up again for the devices that still need them.
                await RunRestageAsync(session, folderId, folderPath, serverUrl, httpClient, stateStore, pathLocks, uploadQueue,
                    knownHashes, gate, objectsRoot, retryCount, retryBaseDelay, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (HttpRequestException ex)
            {
                var authFailed = ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
                if (ex.StatusCode == HttpStatusCode.Unauthorized)
                    authRefresh.Request();
                phase = SyncPhase.Blocked;
                // Lost payloads the relay asked a donor to restage: the wait is for the device that holds them.
                cause = authFailed ? SyncCause.AuthExpired : waitingForDonorFiles > 0 ? SyncCause.WaitingForDonorFiles : SyncCause.ServerUnreachable;
                blockedLine =
                    $"[sync][BLOCKED] reason={(authFailed ? "AUTH" : "SERVER_UNREACHABLE")} Sync cycle failed (HTTP {(int?)ex.StatusCode}): {LogValue.Escape(ex.Message)}";
                // The launcher reads this line as its device's revocation (it stops the agents and signs out).
                if (ex.Message.Contains("device_revoked", StringComparison.Ordinal))
                    blockedLine += Environment.NewLine + "[sync][AUTH] Device was revoked; sync stays blocked until this device signs in again.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                           or System.Text.Json.JsonException or TaskCanceledException)
            {
                phase = SyncPhase.Degraded;
                // An encrypted download held until another device sends this folder's key: the wait is for that key.
                cause = ex is FolderKeyUnavailableForDownloadException ? SyncCause.FolderKeyUnavailable : SyncCause.Unknown;
                Console.WriteLine($"[sync] Sync cycle failed; retrying next cycle: {ex.GetType().Name}: {LogValue.Escape(ex.Message)}");
            }

            // The folder's digest over what this device holds in step with the relay (the sync check compares it).
            var digest = KeyedContentIdentity.ComputeFolderDigest(stateStore.ListAll()
                .Where(entry => !string.IsNullOrEmpty(entry.LastSyncedHash) && !entry.PreservedLocal)
                .Select(entry => new FolderManifestEntry(entry.RelativePath, entry.SizeBytes ?? 0, entry.LastSyncedHash)));
            var signature = $"{phase}/{cause}/{digest?.Digest}";
            if (signature != lastSignature)
            {
                lastSignature = signature;
                lastStatusUtc = DateTimeOffset.UtcNow;
                WriteLoopStatus(folderId, deviceId, phase, cause, statusSequence++, uploadQueue.CountPending(), digest, waitingForDonorFiles);
                if (blockedLine is not null)
                    Console.WriteLine(blockedLine);
            }
            // The launcher counts a report older than 75 s stale ("Last known: ..."): an unchanged state is repeated every 30 s.
            else if (DateTimeOffset.UtcNow - lastStatusUtc >= TimeSpan.FromSeconds(30))
            {
                lastStatusUtc = DateTimeOffset.UtcNow;
                WriteLoopStatus(folderId, deviceId, phase, cause, statusSequence++, uploadQueue.CountPending(), digest, waitingForDonorFiles);
            }
            // A file seen changing uploads once it held still (two seconds): its full pass may
            // come before the next poll.
            session.ScheduleIntegrityHealIfPending();
            var wait = TimeSpan.FromSeconds(pollSeconds);
            if (session.fullScanScheduler.DueUtc is { } due && due - DateTimeOffset.UtcNow < wait)
                wait = due > DateTimeOffset.UtcNow ? due - DateTimeOffset.UtcNow : TimeSpan.Zero;
            try
            {
                await BackgroundChangeStreamWake.WaitAsync(wait, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        watcher.EnableRaisingEvents = false;
        browseCts.Cancel();
        await Task.WhenAll(backgroundTasks).ContinueWith(static _ => { });
        Console.WriteLine("[sync] Stopped.");
        return 0;
    }

    /// <summary>
    /// Applies one relay record: a delete removes the local file when it still holds the synced
    /// content; a newer version downloads (as a delta from the local base when there is one); a
    /// local file that changed since it last synced first moves to a conflict copy beside it. The
    /// landed version is recorded and queued for acknowledgement. True when the record changed the
    /// folder.
    /// </summary>
    private static async Task<bool> ApplyRemoteRecordAsync(
        ServerFileRecord record,
        string folderPath,
        string serverUrl,
        string downloadsRoot,
        HttpClient httpClient,
        LocalStateStore stateStore,
        DurableUploadQueueStore uploadQueue,
        LocalTrashStore localTrash,
        InboundMoveSuppressionRegistry inboundMoves,
        Dictionary<string, string> knownHashes,
        Dictionary<string, DateTimeOffset> suppressUntilUtc,
        object gate,
        IReadOnlySet<string> excludePatterns,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken ct)
    {
        var relative = record.RelativePath;
        var target = Path.Combine(folderPath, relative);
        if (!FolderSessionPathSafety.IsSafeFolderSessionPath(target) || !IsWatcherPathIncluded(target, folderPath, excludePatterns))
            return false;
        var state = stateStore.Get(relative);
        if (state is not null && state.Version >= record.Version)
            return false;
        var localHash = File.Exists(target) ? await ComputeFileHash(target) : null;
        var locallyEdited = localHash is not null && !string.Equals(localHash, state?.LastSyncedHash, StringComparison.OrdinalIgnoreCase);
        if (record.IsDeleted)
        {
            // A local file that never synced or changed since is not the relay's to delete: it is
            // held back as a preserved local copy (its hash as kept) until the user keeps or
            // deletes it.
            if (locallyEdited)
            {
                uploadQueue.RemovePending(relative);
                var kept = new FileInfo(target);
                stateStore.Upsert(relative, record.Version, localHash, kept.Length, kept.LastWriteTimeUtc.Ticks, preservedLocal: true);
                stateStore.EnqueueDownloadAck(record.Id, record.Version);
                Console.WriteLine($"[sync][CONFLICT] Local copy of {LogValue.Escape(relative)} kept; the relay deleted v{record.Version}.");
                return false;
            }
            if (localHash is not null)
            {
                // The trash copy must exist before the file goes.
                if (await localTrash.CaptureFileAsync(target, relative, state?.Version ?? record.Version,
                        TrashReason.RemoteDelete, "sync-remote-delete", ct) is null)
                    return false;
                LockAndSuppress(target, suppressUntilUtc, gate, DateTimeOffset.UtcNow.AddSeconds(5));
                File.Delete(target);
                Console.WriteLine($"[sync][IMPORTANT][DELETE] path={LogValue.Escape(relative)} v{record.Version}");
            }
            stateStore.Upsert(relative, record.Version, null);
            stateStore.EnqueueDownloadAck(record.Id, record.Version);
            return localHash is not null;
        }

        // The plain identity of the relay's content (an encrypted record's declared identity decoded);
        // the download names the body as the relay holds it.
        var remoteHash = KeyedContentIdentity.FromRelay(GetFileRecordContentHash(record));
        if (locallyEdited && !string.Equals(localHash, remoteHash, StringComparison.OrdinalIgnoreCase))
        {
            // Both sides changed: the local edit moves to a conflict copy beside the file (the scan
            // publishes it as a file of its own) and its queued upload goes; the relay's version
            // then lands under the name.
            var conflictPath = BuildConflictPath(target);
            LockAndSuppress(target, suppressUntilUtc, gate, DateTimeOffset.UtcNow.AddSeconds(5));
            uploadQueue.RemovePending(relative);
            File.Move(target, conflictPath);
            Console.WriteLine($"[sync][CONFLICT] Local edit of {LogValue.Escape(relative)} kept as {LogValue.Escape(Path.GetFileName(conflictPath))}; relay v{record.Version} lands under the name.");
            localHash = null;
        }
        var landed = false;
        // What the local file holds once the record landed (an encrypted folder's body lands opened).
        var landedHash = remoteHash;
        if (!string.Equals(localHash, remoteHash, StringComparison.OrdinalIgnoreCase))
        {
            // Suppressed before its folder is made: the watcher's new-folder branch leaves the
            // marker this download lands alone.
            LockAndSuppress(target, suppressUntilUtc, gate, DateTimeOffset.UtcNow.AddSeconds(5));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            landedHash = await DownloadObjectAsync(httpClient, serverUrl, record.Id, target, downloadsRoot, record.ContentHash, record.Size, retryCount, retryBaseDelay, ct,
                deltaBaseHash: localHash, localBasePath: localHash is null ? null : target, encFolderRoot: folderPath,
                encFolderId: record.FolderId, expectedLogicalSizeBytes: record.LogicalSizeBytes,
                expectedWireSizeBytes: record.WireSizeBytes, expectedWireContentHash: record.WireContentHash,
                inboundMoveSuppression: inboundMoves, progressRelativePath: relative) ?? remoteHash;
            Console.WriteLine($"[sync][METRICS] done-add size={record.Size} type=DOWNLOAD path={LogValue.Escape(relative)}");
            Console.WriteLine($"[sync][IMPORTANT][DOWNLOAD] size={record.Size} path={LogValue.Escape(relative)} v{record.Version}");
            landed = true;
        }
        var info = new FileInfo(target);
        stateStore.Upsert(relative, record.Version, landedHash, info.Length, info.LastWriteTimeUtc.Ticks);
        lock (gate)
            knownHashes[target] = landedHash;
        stateStore.EnqueueDownloadAck(record.Id, record.Version);
        return landed;
    }

    /// <summary>
    /// The member's role the launcher handed over in its role file (VELLATOR_FOLDER_ROLE_PATH, a
    /// FolderId/UserId/Role record), when it was written for this folder and account; else null.
    /// </summary>
    private static string? ReadHandedOverRole(string path, string folderId, string userId)
    {
        if (!FolderSessionPathSafety.TryReadTextFile(path, out var raw))
            return null;
        try
        {
            var record = System.Text.Json.JsonDocument.Parse(raw).RootElement;
            return string.Equals(record.GetProperty("FolderId").GetString(), folderId, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(record.GetProperty("UserId").GetString(), userId, StringComparison.OrdinalIgnoreCase)
                ? record.GetProperty("Role").GetString()
                : null;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The structured status line the launcher's SyncStatusReport reads, once per change.</summary>
    private static void WriteLoopStatus(string folderId, string deviceId, SyncPhase phase, SyncCause cause, long sequence, int queuedUploads,
        FolderDigestResult? digest, int waitingForDonorFiles)
    {
        var now = DateTimeOffset.UtcNow;
        var report = new SyncStatusReport
        {
            FolderId = folderId,
            Phase = phase,
            Cause = cause,
            ReportedAtUtc = now,
            AgentInstanceId = $"{deviceId}:{Environment.ProcessId}",
            ReportSequence = sequence,
            QueuedUploads = queuedUploads,
            Verified = phase == SyncPhase.InSync,
            LastVerifiedUtc = phase == SyncPhase.InSync ? now : null,
            Digest = digest?.Digest,
            DigestFiles = digest?.FileCount ?? 0,
            DigestBytes = digest?.TotalBytes ?? 0,
            WaitingForDonorFiles = waitingForDonorFiles,
        };
        report = report with
        {
            Issues = SyncStatusIssueProjection.FromReport(report, report.AgentInstanceId, report.ReportSequence, report.AssignmentGeneration, now),
            IssuesComplete = true,
        };
        Console.WriteLine(report.ToLogLine());
        Console.Out.Flush();
    }
}

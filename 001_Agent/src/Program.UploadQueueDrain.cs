using System.Net;

internal partial class Program
{
    /// <summary>
    /// One drain cycle of the durable upload queue (the pending-upload wake runs it exclusively):
    /// <see cref="DrainUploadQueueAsync" /> with the configured number of window passes when
    /// <paramref name="remainingWindowPasses" /> is not positive
    /// (VELLATOR_UPLOAD_DRAIN_PASSES, default 3).
    /// </summary>
    internal static Task RunPendingUploadDrainCycleAsync(
        DurableUploadQueueStore uploadQueue,
        string serverUrl,
        HttpClient httpClient,
        string? bootstrapToken,
        LocalStateStore stateStore,
        string rootFolder,
        int retryCount,
        TimeSpan retryBaseDelay,
        bool batchEnabled,
        int batchMaxFiles,
        long batchMaxBytes,
        long batchFileSizeThreshold,
        string folderId,
        CancellationToken cancellationToken,
        Action<DateTimeOffset>? onUploadSucceeded,
        ScanDrainOwnership? scanDrainOwnership,
        int remainingWindowPasses,
        HashSet<string>? deferredRestageEntries)
        => DrainUploadQueueAsync(
            uploadQueue, serverUrl, httpClient, bootstrapToken, stateStore, rootFolder, retryCount, retryBaseDelay,
            batchEnabled, batchMaxFiles, batchMaxBytes, batchFileSizeThreshold, folderId, cancellationToken,
            onUploadSucceeded, scanDrainOwnership,
            remainingWindowPasses > 0 ? remainingWindowPasses : ReadEnvInt("VELLATOR_UPLOAD_DRAIN_PASSES", 3, 1, 20),
            deferredRestageEntries);

    /// <summary>
    /// Uploads the queue's current window one entry at a time under the authorization and conflict
    /// scope observed at the start (nothing leaves while this agent may not publish): entries in
    /// refusal backoff or deferred for restage wait, each other entry goes through
    /// <see cref="UploadFileAsync" /> and, once the relay committed it, is completed with
    /// <see cref="HandleSuccessfulUpload" />. A change of authorization or of the dispatch scope, or
    /// a relay that stays unreachable, ends the cycle; a failure of one entry is logged and the
    /// rest go on. Another pass follows while passes remain and the last one shrank the queue.
    /// The batch parameters belong to the batch path; this drain sends single entries.
    /// </summary>
    internal static async Task DrainUploadQueueAsync(
        DurableUploadQueueStore uploadQueue,
        string serverUrl,
        HttpClient httpClient,
        string? bootstrapToken,
        LocalStateStore stateStore,
        string rootFolder,
        int retryCount,
        TimeSpan retryBaseDelay,
        bool batchEnabled,
        int batchMaxFiles,
        long batchMaxBytes,
        long batchFileSizeThreshold,
        string folderId,
        CancellationToken cancellationToken,
        Action<DateTimeOffset>? onUploadSucceeded,
        ScanDrainOwnership? scanDrainOwnership,
        int remainingWindowPasses,
        HashSet<string>? deferredRestageEntries)
    {
        var authorization = AgentReaderMode.ObserveMutationAuthorization();
        if (!authorization.Authorized)
            return;
        var scope = UploadOperationConflictRecovery.CaptureScope(serverUrl, folderId);
        var deferred = deferredRestageEntries ?? new HashSet<string>(StringComparer.Ordinal);
        var pendingBefore = uploadQueue.CountPending();
        if (pendingBefore == 0)
        {
            UploadQuotaState.ClearQuotaBlocked();
            return;
        }

        var passStartedUtc = DateTimeOffset.UtcNow;
        foreach (var entry in ReadUploadQueueWindow(uploadQueue, rootFolder, advanceWindow: true))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (UnattributedUploadRefusalBackoff.IsDeferred(entry.RelativePath, entry.ContentHash, passStartedUtc)
                || deferred.Contains(UploadQueueEntryKey(entry)))
                continue;
            try
            {
                var record = await UploadFileAsync(
                    serverUrl, httpClient, uploadQueue, stateStore, entry, UploadQueueEntryLocalPath(entry, rootFolder),
                    retryCount, retryBaseDelay, cancellationToken,
                    forceFullUpload: false,
                    sessionRecoveryAttempted: false,
                    rootFolder,
                    authorization,
                    scope);
                if (record is null)
                    continue;
                if (HandleSuccessfulUpload(uploadQueue, stateStore, rootFolder, entry, record.Version, entry.ContentHash,
                        onUploadSucceeded, scanDrainOwnership, record.LocalUploadOperationId))
                {
                    Console.WriteLine($"[sync][IMPORTANT][UPLOAD] size={entry.SizeBytes} path={LogValue.Escape(entry.RelativePath)}");
                    LanState.NotifyPeersFireAndForget(entry.RelativePath, entry.ContentHash, entry.SizeBytes);
                }
            }
            catch (Exception ex) when (ex is UploadMutationAuthorizationChangedException or UploadIdentityHistoryUnavailableException)
            {
                Console.WriteLine($"[sync][HOLD] Upload drain stopped: {ex.Message}");
                return;
            }
            catch (UploadChunkAbortCycleSignal)
            {
                return;
            }
            catch (UploadOperationIdentityConflictException)
            {
                // The relay holds another upload under this operation id: a relay head that is this
                // entry's content completes it, else the entry takes a fresh operation id (a
                // bounded number of times) for the next pass.
                RelayHeadLookupResult conflict;
                try
                {
                    conflict = await EnsureUploadConflictHeadReadAsync(uploadQueue, serverUrl, httpClient, entry, scope, cancellationToken);
                }
                catch (UploadIdentityHistoryUnavailableException ex)
                {
                    Console.WriteLine($"[sync][HOLD] Upload drain stopped: {ex.Message}");
                    return;
                }
                if (conflict.HoldingHead is { } head)
                    HandleSuccessfulUpload(uploadQueue, stateStore, rootFolder, entry, head.Version, entry.ContentHash,
                        onUploadSucceeded, scanDrainOwnership, entry.OperationId);
                else if (conflict.MustDefer || !UploadOperationConflictRecovery.TryRemint(uploadQueue, entry, httpClient, serverUrl))
                    Console.WriteLine($"[sync][HOLD] The relay holds another upload under this operation id; left queued. path={LogValue.Escape(entry.RelativePath)}");
            }
            catch (HttpRequestException ex) when (ex.StatusCode is null or HttpStatusCode.ServiceUnavailable or HttpStatusCode.BadGateway or HttpStatusCode.GatewayTimeout or HttpStatusCode.TooManyRequests)
            {
                Console.WriteLine($"[sync] Relay unreachable during upload drain; retrying next cycle: {LogValue.Escape(ex.Message)}");
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException)
            {
                Console.WriteLine($"[sync] Upload failed path={LogValue.Escape(entry.RelativePath)}: {ex.GetType().Name}: {LogValue.Escape(ex.Message)}");
            }
        }

        var pendingAfter = uploadQueue.CountPending();
        if (pendingAfter == 0)
        {
            UploadQuotaState.ClearQuotaBlocked();
            return;
        }

        if (remainingWindowPasses > 1 && pendingAfter < pendingBefore)
        {
            await DrainUploadQueueAsync(
                uploadQueue, serverUrl, httpClient, bootstrapToken, stateStore, rootFolder, retryCount, retryBaseDelay,
                batchEnabled, batchMaxFiles, batchMaxBytes, batchFileSizeThreshold, folderId, cancellationToken,
                onUploadSucceeded, scanDrainOwnership, remainingWindowPasses - 1, deferred);
        }
    }
}

using System.Net;
using System.Net.Http.Headers;

// Program helpers the upload-attempt closures of Program.UploadClosures.cs call (single, batch and session
// uploads, and the remote-access session renewal).
internal partial class Program
{
    private sealed class ChunkSendClosure
    {
        public ChunkUploadClosure chunkUpload = null!;
        public int chunkIndex;
        public byte[] bytes = null!;
        public string chunkHash = null!;
        public long chunkBytesReported;

        /// <summary>
        /// One attempt at sending this chunk (PUT /upload-sessions/{id}/chunks/{index} with its
        /// SHA-256). The dispatch authority is checked before every attempt; a successful attempt
        /// counts only the chunk's bytes not yet counted, so a retry never counts them twice.
        /// </summary>
        internal async Task<HttpResponseMessage> SendAsync(CancellationToken ct)
        {
            var upload = chunkUpload.sessionUpload;
            EnsureDispatchAuthorityCurrent(upload.expectedAuthorization, upload.sessionScope, ct);
            var request = new HttpRequestMessage(
                HttpMethod.Put,
                $"{upload.serverUrl}/upload-sessions/{Uri.EscapeDataString(chunkUpload.session.SessionId)}/chunks/{chunkIndex}")
            {
                Content = new ByteArrayContent(bytes),
            };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            request.Headers.TryAddWithoutValidation("X-Chunk-Sha256", chunkHash);
            var response = await upload.httpClient.SendAsync(request, ct);
            if (response.IsSuccessStatusCode && chunkBytesReported < bytes.Length)
            {
                chunkUpload.uploadProgress.AddWireBytes(bytes.Length - chunkBytesReported);
                chunkBytesReported = bytes.Length;
            }
            return response;
        }
    }

    /// <summary>The key under which a drain pass remembers an entry it deferred for restage: path and content, case-insensitive.</summary>
    internal static string DeferredRestageKey(DurableUploadQueueEntry entry)
        => entry.RelativePath.ToLowerInvariant() + "\n" + entry.ContentHash.ToLowerInvariant();

    /// <summary>The key under which a batch holds a conflicted entry back: its operation.</summary>
    internal static string HeldEntryKey(DurableUploadQueueEntry entry)
        => entry.OperationId + "\n" + entry.RelativePath;

    /// <summary>
    /// Notes that a queued upload will be staged again: because the local file changed after it was
    /// queued (<paramref name="locallySuperseded" />) or because its operation is reminted.
    /// </summary>
    internal static void NoteRestage(DurableUploadQueueEntry entry, bool locallySuperseded)
    {
        Console.WriteLine(
            $"[sync] Upload restage noted operation={entry.OperationId} path={LogValue.Escape(entry.RelativePath)} " +
            $"reason={(locallySuperseded ? "local-change" : "remint")}");
    }

    /// <summary>
    /// True when the local file behind a queued upload no longer is what was queued: it is gone, or
    /// it was written after this drain pass started. A check made while the authorization changed
    /// is not trusted and counts as superseded.
    /// </summary>
    internal static bool IsLocallySuperseded(
        string rootFolder,
        string relativePath,
        LocalStateStore stateStore,
        DurableUploadQueueStore uploadQueue,
        DateTime drainPassStartedUtc,
        Func<bool> isAuthorizationCurrent)
    {
        if (!isAuthorizationCurrent())
            return true;
        var fullPath = Path.Combine(rootFolder, relativePath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(fullPath))
            return stateStore.Get(relativePath) is not null || uploadQueue.ListPendingForPaths([relativePath], 2).Count > 0;
        return File.GetLastWriteTimeUtc(fullPath) > drainPassStartedUtc;
    }

    /// <summary>
    /// True when an upload must not be sent because its source is gone: the object it would read
    /// no longer exists, or the queue no longer holds the operation.
    /// </summary>
    internal static bool IsUploadSourceMissing(
        DurableUploadQueueStore uploadQueue,
        DurableUploadQueueEntry entry,
        string sourcePath,
        string resolvedSourcePath)
        => !File.Exists(entry.ObjectPath) && !File.Exists(resolvedSourcePath)
            || IsUploadSuperseded(uploadQueue, entry, sourcePath, resolvedSourcePath);

    /// <summary>
    /// True when the relay refused the upload because the bytes it received do not match the size
    /// the upload declared (the file changed while it was read); the entry is restaged later.
    /// </summary>
    internal static bool IsSizeMismatchRejection(HttpStatusCode statusCode, string body, string relativePath, long declaredSizeBytes)
    {
        if (statusCode is not (HttpStatusCode.BadRequest or HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity))
            return false;
        var code = ReadUploadErrorCode(body);
        if (code is null || !code.Contains("size", StringComparison.OrdinalIgnoreCase))
            return false;
        Console.WriteLine($"[sync] Upload refused for a size mismatch path={LogValue.Escape(relativePath)} declared={declaredSizeBytes} code={code}");
        return true;
    }

    /// <summary>Reports a refused upload: the plan notice for a 402, and one line naming the path and the relay's code.</summary>
    internal static void ReportUploadRejection(HttpStatusCode statusCode, string body, string relativePath)
    {
        MarkUploadSubscriptionBlockedIfApplicable(statusCode, body, relativePath);
        Console.WriteLine(
            $"[sync] Upload refused path={LogValue.Escape(relativePath)} status={(int)statusCode} code={ReadUploadErrorCode(body) ?? "none"}");
    }

    /// <summary>
    /// A fresh read stream over a sealed upload snapshot; a snapshot that no longer opens means the
    /// upload's source went away (<see cref="UploadSourceMissingException" />).
    /// </summary>
    internal static Stream OpenSnapshotStream(ValidatedUploadSnapshot snapshot, DurableUploadQueueEntry entry, string rootFolder)
    {
        try
        {
            return snapshot.OpenRead();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or UnauthorizedAccessException)
        {
            throw new UploadSourceMissingException(entry.RelativePath);
        }
    }

    /// <summary>
    /// Uploads one queued entry through the upload engine (<see cref="UploadFileAsync" />). The engine
    /// has no rename deferral of its own, so <paramref name="onRenameDeferred" /> is not called.
    /// </summary>
    internal static Task<ServerFileRecord?> UploadSingleAsync(
        string serverUrl,
        HttpClient httpClient,
        DurableUploadQueueStore uploadQueue,
        LocalStateStore stateStore,
        DurableUploadQueueEntry entry,
        string sourcePath,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        Action onRenameDeferred,
        string rootFolder,
        UploadConflictRecoveryScope scope,
        LocalMutationAuthorizationObservation expectedAuthorization)
        => UploadFileAsync(
            serverUrl, httpClient, uploadQueue, stateStore, entry, sourcePath, retryCount, retryBaseDelay, cancellationToken,
            forceFullUpload: false, sessionRecoveryAttempted: false, rootFolder, expectedAuthorization, scope);

    /// <summary>Uploads a reminted entry (a new operation for the same content) in full, without a delta.</summary>
    internal static Task<ServerFileRecord?> UploadRemintedAsync(
        string serverUrl,
        HttpClient httpClient,
        DurableUploadQueueStore uploadQueue,
        LocalStateStore stateStore,
        DurableUploadQueueEntry remintedEntry,
        string sourcePath,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        Action onRenameDeferred,
        string rootFolder,
        UploadConflictRecoveryScope scope,
        LocalMutationAuthorizationObservation expectedAuthorization)
        => UploadFileAsync(
            serverUrl, httpClient, uploadQueue, stateStore, remintedEntry, sourcePath, retryCount, retryBaseDelay, cancellationToken,
            forceFullUpload: true, sessionRecoveryAttempted: false, rootFolder, expectedAuthorization, scope);

    /// <summary>
    /// Renews the remote-access session after the relay rejected <paramref name="rejectedToken" />,
    /// one renewal at a time (<paramref name="gate" />) and within the back-off windows: a token
    /// already replaced needs nothing; a launcher-owned session is renewed by the launcher; a
    /// network failure waits 30 s, a refused renewal of the same token 5 min, a session without a
    /// renewable file 5 min.
    /// </summary>
    internal static async Task RefreshRemoteSessionAsync(
        HttpClient httpClient,
        SemaphoreSlim gate,
        RemoteConnectRenewalBackoff backoff,
        string serverUrl,
        string? rejectedToken,
        bool launcherOwned,
        CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var now = DateTimeOffset.UtcNow;
            if (launcherOwned || now < backoff.NetworkUntil || now < backoff.UnrenewableUntil
                || (now < backoff.FailedForcedUntil && string.Equals(backoff.FailedForcedToken, rejectedToken, StringComparison.Ordinal)))
            {
                return;
            }
            var sessionFile = RemoteAccessContext.SessionFileForRenewal(serverUrl);
            var session = sessionFile is null ? null : TryLoadAuthSession(sessionFile);
            if (sessionFile is null || session is null || string.IsNullOrEmpty(session.DeviceId))
            {
                backoff.UnrenewableUntil = now + TimeSpan.FromMinutes(5);
                return;
            }
            if (!string.Equals(session.AccessToken, rejectedToken, StringComparison.Ordinal))
                return;
            var (renewed, status, _) = await RefreshAndPersistAuthSessionAsync(
                httpClient, serverUrl, session.DeviceId, session.RefreshToken, cancellationToken, sessionFile, session,
                fanOutToActiveRoots: false);
            if (renewed is not null)
                return;
            if (status is null)
            {
                backoff.NetworkUntil = now + TimeSpan.FromSeconds(30);
            }
            else
            {
                backoff.FailedForcedToken = rejectedToken;
                backoff.FailedForcedUntil = now + TimeSpan.FromMinutes(5);
            }
        }
        finally
        {
            gate.Release();
        }
    }
}

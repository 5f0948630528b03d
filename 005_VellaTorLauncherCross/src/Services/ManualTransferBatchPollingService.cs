/*
 * Runs a background loop that polls the relay for incoming manual-transfer batches for the
 * signed-in account and saves them under the received folder. The private constructor starts
 * RunAsync at once. RunAsync waits five seconds, then calls PollObservedAsync once per 30-second
 * tick until Dispose cancels the stop token. PollOnceAsync snapshots settings, session and account
 * generation, may repair an ownerless legacy session, and prepares tokens and an E2E client. It
 * then receives through the paged v2 protocol if the relay advertises it, or else through the flat
 * v1 listing. After most awaits it checks the account context again, and refusals go through
 * ReportBatchManualRefusal, which shares the backoff and episode state with PollObservedAsync.
 */
using System.Net.Http;
using System.Net.Http.Json;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Built only through Start, because the constructor is private; the instance is already polling
/// when returned and keeps polling until Dispose is called.
/// </summary>
internal sealed class ManualTransferBatchPollingService : IDisposable
{
    /// <summary>
    /// Case-insensitive matching lets relay JSON property names bind to the DTO properties whatever
    /// their casing; every listing and page read in this class uses these options.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly ISettingsService _settings;
    private readonly AuthTokenService _auth;
    private readonly AccountGenerationGate _accountGeneration;
    /// <summary>
    /// Called once per PollOnceAsync and linked with the stop token, so a lifecycle cancellation
    /// aborts only the current poll; RunAsync logs that case and keeps looping.
    /// </summary>
    private readonly Func<CancellationToken> _captureAccountLifecycleToken;
    /// <summary>
    /// The v1 path calls this through PublishAttentionSafelyAsync, which swallows failures; the v2
    /// path calls it directly, so its exceptions reach the per-batch or per-journal catch blocks in
    /// PollV2Async.
    /// </summary>
    private readonly Func<BatchTransferAttentionUpdate, Task> _publishAttention;
    /// <summary>
    /// The running RunAsync task; Dispose chains disposal of _stop onto its completion.
    /// </summary>
    private readonly Task _loop;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Remembers which context and batch already raised a local-copy-changed notice, so the notice
    /// fires once until Clear or Retain forgets that batch.
    /// </summary>
    private readonly BatchLocalCopyChangeEpisodes _localCopyChangeEpisodes = new();
    /// <summary>
    /// Batch ids already logged as incomplete on the relay; entries are never removed, so each id
    /// is logged at most once for the lifetime of this service.
    /// </summary>
    private readonly HashSet<string> _reportedIncompleteBatches = new(StringComparer.Ordinal);
    /// <summary>
    /// Takes the prepared E2E client, a bearer token and a timeout; PollOnceAsync passes five
    /// minutes for content transfers and 30 seconds for relay control calls.
    /// </summary>
    private readonly Func<ManualTransferE2eClient, string, TimeSpan, HttpClient> _manualClientFactory;
    /// <summary>
    /// Given the manual API base URL and the operation token, it yields the E2E client that
    /// PollOnceAsync checks against the captured device id before using it.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<ManualTransferE2eClient>> _prepareE2e;
    /// <summary>
    /// Optional observer, invoked with a null refusal after a healthy poll and with the refusal
    /// whenever ReportBatchManualRefusal accepts one.
    /// </summary>
    private readonly Action<TransferOperationContext, ManualTransferPollRefusal>? _refusalObserved;
    /// <summary>
    /// Tracks refusal episodes per context: Healthy is recorded after a successful poll, and
    /// CaptureOnce gates the refusal notice.
    /// </summary>
    private readonly ManualTransferPollEpisodes _manualPollEpisodes = new();
    /// <summary>
    /// Number of timer ticks skipped after a refusal that needs local key recovery; at 30 seconds
    /// per tick, five skips mean the next poll runs on the sixth tick, about three minutes later.
    /// </summary>
    private const int LocalRecoveryPollBackoff = 5;
    /// <summary>
    /// Keys of the form "batchId:code" for v2 failures already sent to telemetry; a later success
    /// or transient result for the batch removes its keys.
    /// </summary>
    private readonly HashSet<string> _v2FailureEpisodes = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts down once per skipped tick in PollObservedAsync; skipping happens only while
    /// _localRecoveryContext matches the current poll context.
    /// </summary>
    private int _localRecoveryPollsRemaining;
    private TransferOperationContext? _localRecoveryContext;

    private ManualTransferBatchPollingService(
        ISettingsService settings,
        AuthTokenService auth,
        AccountGenerationGate accountGeneration,
        Func<CancellationToken> captureAccountLifecycleToken,
        Func<BatchTransferAttentionUpdate, Task> publishAttention,
        Func<ManualTransferE2eClient, string, TimeSpan, HttpClient> manualClientFactory,
        Func<string, CancellationToken, Task<ManualTransferE2eClient>> prepareE2e,
        Action<TransferOperationContext, ManualTransferPollRefusal>? refusalObserved = null)
    {
        _settings = settings;
        _auth = auth;
        _accountGeneration = accountGeneration;
        _captureAccountLifecycleToken = captureAccountLifecycleToken;
        _publishAttention = publishAttention;
        _manualClientFactory = manualClientFactory;
        _prepareE2e = prepareE2e;
        _refusalObserved = refusalObserved;
        // Starting the loop last means every field is already assigned when RunAsync first runs.
        _loop = Task.Run(RunAsync);
    }

    /// <summary>
    /// The caller owns the returned instance and must Dispose it to stop the background loop.
    /// </summary>
    internal static ManualTransferBatchPollingService Start(
        ISettingsService settings,
        AuthTokenService auth,
        AccountGenerationGate accountGeneration,
        Func<CancellationToken> captureAccountLifecycleToken,
        Func<BatchTransferAttentionUpdate, Task> publishAttention,
        Func<ManualTransferE2eClient, string, TimeSpan, HttpClient> manualClientFactory,
        Func<string, CancellationToken, Task<ManualTransferE2eClient>> prepareE2e,
        Action<TransferOperationContext, ManualTransferPollRefusal>? refusalObserved = null)
        => new(settings, auth, accountGeneration, captureAccountLifecycleToken, publishAttention, manualClientFactory, prepareE2e, refusalObserved);

    /// <summary>
    /// Returns without waiting for the loop; the token source is disposed only after the loop task
    /// ends, because RunAsync keeps using its token until then.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        _ = _loop.ContinueWith(
            _ => _stop.Dispose(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private async Task RunAsync()
    {
        var ct = _stop.Token;

        // A short start-up delay, then one poll per timer tick.
        try
        {
            // A Dispose during this delay throws OperationCanceledException, which the outer
            // filtered catch absorbs.
            await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);

            // PeriodicTimer does not queue missed ticks, so a poll that runs longer than 30
            // seconds is followed by at most one immediate tick rather than a burst.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
            while (true)
            {
                try
                {
                    await PollObservedAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                {
                    break;
                }
                catch (OperationCanceledException)
                {
                    DiagLog.Step(
                        "BATCH-RECV",
                        "poll cancelled; retrying in the current account context");
                }
                catch (Exception ex)
                {
                    // One failed poll must not stop the loop; the next tick retries.
                    DiagLog.Fail("BATCH-RECV", "poll", "non-fatal; retrying", ex);
                }

                // WaitForNextTickAsync throws when the stop token is cancelled, which the outer
                // catch handles; it returns false only once the timer is disposed.
                if (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                {
                    continue;
                }

                break;
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            // Dispose path: exit silently.
        }
    }

    /// <summary>
    /// Returns true only when a full poll ran with no manual refusal. It returns false when a
    /// precondition is missing, the account context changed, or a relay call failed. Refusals and
    /// malformed listings leave as exceptions for PollObservedAsync.
    /// </summary>
    private async Task<bool> PollOnceAsync(CancellationToken cancellationToken)
    {
        var settings = _settings.Raw;
        // Nothing is polled after a deliberate sign-out or while the device id or user id is
        // blank.
        if (settings is null
            || settings.SignedOutDeliberately
            || string.IsNullOrWhiteSpace(settings.DeviceId)
            || string.IsNullOrWhiteSpace(settings.UserId))
        {
            return false;
        }

        var serverUrl = _auth.ServerUrl.TrimEnd('/');
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            return false;
        }

        var owner = settings.UserId.Trim();
        var deviceId = settings.DeviceId.Trim();
        // Generation snapshot for this owner; every later GenerationCurrent and commit helper
        // compares against this captured value.
        var accountGeneration = _accountGeneration.Capture(owner);
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _captureAccountLifecycleToken());
        var operationToken = operation.Token;
        // The server URL is compared case-insensitively, but the user and device ids are compared
        // exactly. The device id is trimmed before it is compared, like the value captured above.
        bool StillCurrent() =>
            _settings.Raw is { } current
            && !current.SignedOutDeliberately
            && string.Equals(current.UserId?.Trim(), owner, StringComparison.Ordinal)
            && string.Equals(current.DeviceId?.Trim(), deviceId, StringComparison.Ordinal)
            && string.Equals(_auth.ServerUrl.TrimEnd('/'), serverUrl, StringComparison.OrdinalIgnoreCase);
        // Besides StillCurrent, the stored account session must still belong to the captured
        // owner, so a session swapped to another user stops the poll.
        bool OwnerStillCurrent()
        {
            if (!StillCurrent())
            {
                return false;
            }

            var current = _auth.ReadAccountSession();
            return string.Equals(current?.OwnerUserId?.Trim(), owner, StringComparison.Ordinal);
        }
        // Combines the operation token with the owner checks, so cancellation by either stop or
        // lifecycle counts as no longer current.
        bool ContextCurrent() => !operationToken.IsCancellationRequested && OwnerStillCurrent();

        bool GenerationCurrent() =>
            ContextCurrent()
            && _accountGeneration.IsCurrent(accountGeneration, owner);
        // Passes the captured generation and the combined check to TryExecuteIfCurrent, so the
        // action runs only when the context is still current and its result decides the return
        // value.
        bool CommitGenerationCurrent(Func<bool> action) =>
            _accountGeneration.TryExecuteIfCurrent(
                accountGeneration.Value,
                () => ContextCurrent() && action());
        // Unlike CommitGenerationCurrent, this does not consult the operation token, only the stop
        // token, so a token-refresh commit can still land after a lifecycle cancellation while the
        // owner is unchanged.
        bool CommitOwnerCurrent(Func<bool> action) =>
            _accountGeneration.TryExecuteIfCurrent(
                accountGeneration.Value,
                () => !_stop.IsCancellationRequested && OwnerStillCurrent() && action());

        var session = _auth.ReadAccountSession();
        if (session is null)
        {
            return false;
        }

        // A session without the expected owner is either an ownerless legacy session that may be
        // repaired here, or the poll is skipped.
        if (!string.Equals(session.OwnerUserId?.Trim(), owner, StringComparison.Ordinal))
        {
            // Kept so later commits can prove the session file still holds this exact ownerless
            // session.
            var legacySource = session;
            if (!CanRepairLegacyAccountSession(
                    legacySource,
                    deviceId,
                    owner,
                    _auth.ReadAccountOwnerAnchor(),
                    DateTimeOffset.UtcNow))
            {
                return false;
            }

            // Requires the stored session to be still ownerless, on the same device and with the
            // same refresh token, so the repair cannot overwrite a session that was replaced
            // meanwhile.
            bool SameLegacySource()
            {
                var current = _auth.ReadAccountSession();
                return current is not null
                    && string.IsNullOrWhiteSpace(current.OwnerUserId)
                    && string.Equals(
                        current.DeviceId?.Trim(),
                        legacySource.DeviceId?.Trim(),
                        StringComparison.Ordinal)
                    && string.Equals(current.RefreshToken, legacySource.RefreshToken, StringComparison.Ordinal);
            }
            bool LegacyRepairCurrent() =>
                !_stop.IsCancellationRequested
                && StillCurrent()
                && SameLegacySource();
            bool CommitLegacyRepairCurrent(Func<bool> action) =>
                _accountGeneration.TryExecuteIfCurrent(
                    accountGeneration.Value,
                    () => LegacyRepairCurrent() && action());

            // The refresh result is ignored; success is judged only by re-reading the session and
            // finding the expected owner.
            await _auth.TryRefreshAccountSessionAsync(
                    serverUrl,
                    operationToken,
                    CommitLegacyRepairCurrent)
                .ConfigureAwait(false);
            session = _auth.ReadAccountSession();
            if (!string.Equals(session?.OwnerUserId?.Trim(), owner, StringComparison.Ordinal))
            {
                return false;
            }
        }

        // Folder paths plus the default folder, with blanks dropped and duplicates removed by
        // ordinal comparison; when Folders is null, only the default folder is used.
        var directoryRoots = settings.Folders?
            .Select(folder => folder.LocalPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Append(LauncherHelpers.GetDefaultFolder())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (directoryRoots is null)
        {
            directoryRoots = [LauncherHelpers.GetDefaultFolder()];
        }

        // Token refreshes here commit through CommitOwnerCurrent, so they still land if only the
        // lifecycle token was cancelled.
        var accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(
                serverUrl,
                directoryRoots,
                operationToken,
                CommitOwnerCurrent)
            .ConfigureAwait(false);
        // A blank token or a changed generation ends the poll quietly as not completed.
        if (string.IsNullOrWhiteSpace(accessToken) || !GenerationCurrent())
        {
            return false;
        }

        var manualBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        var preparedE2e = await _prepareE2e(manualBaseUrl, operationToken).ConfigureAwait(false);
        if (!GenerationCurrent())
        {
            return false;
        }
        preparedE2e.CheckCurrent(operationToken);
        // A prepared client for another device throws instead of returning false, so the mismatch
        // reaches PollObservedAsync as an exception.
        if (!string.Equals(preparedE2e.DeviceId, deviceId, StringComparison.Ordinal))
        {
            throw new ManualTransferE2eException("manual_e2e_session_changed");
        }

        // The relay token is read again after the E2E preparation await rather than reusing the
        // one resolved before it.
        accessToken = _auth.GetAccountAccessTokenForRelay(serverUrl);
        if (string.IsNullOrWhiteSpace(accessToken) || !GenerationCurrent())
        {
            return false;
        }
        // Throws on cancellation, on a changed generation, or when the prepared client's own check
        // fails; every token and request helper below runs it.
        void CheckPreparedE2e(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (!GenerationCurrent())
            {
                throw new ManualTransferE2eException("manual_e2e_session_changed");
            }
            preparedE2e.CheckCurrent(ct);
        }
        Task CheckCurrentAsync(CancellationToken ct)
        {
            CheckPreparedE2e(ct);
            return Task.CompletedTask;
        }
        // The session owner and device id are compared without trimming, and the session must
        // allow relay use for this server. The check runs both before and after the session is
        // read, so a token is returned only for a context that held throughout.
        Task<string> AccessTokenAsync()
        {
            CheckPreparedE2e(operationToken);
            var current = _auth.ReadAccountSession();
            if (current is null
                || current.OwnerUserId != owner
                || current.DeviceId != deviceId
                || !_auth.SessionAllowsRelay(current, serverUrl))
            {
                throw new ManualTransferE2eException("manual_e2e_session_changed");
            }
            CheckPreparedE2e(operationToken);
            return Task.FromResult(current.AccessToken);
        }
        // Forces a session refresh for this owner and device, then returns the token through
        // AccessTokenAsync so the same checks apply. It returns null when the refresh produced no
        // session.
        async Task<string?> RefreshAccessTokenAsync(CancellationToken ct)
        {
            CheckPreparedE2e(ct);
            var refreshed = await _auth.PrepareManualTransferAccountSessionAsync(
                    serverUrl,
                    [],
                    owner,
                    deviceId,
                    forceRefresh: true,
                    ct,
                    CommitOwnerCurrent)
                .ConfigureAwait(false);
            CheckPreparedE2e(ct);
            return refreshed is null ? null : await AccessTokenAsync().ConfigureAwait(false);
        }
        // The five-minute timeout is for transfer content; CreateManualRelayHttp uses 30 seconds
        // for control calls.
        HttpClient CreateManualHttp(string token) => _manualClientFactory(preparedE2e, token, TimeSpan.FromMinutes(5));
        // Reports a stale context as false instead of throwing; the receivers decide what to do
        // with it.
        Task<bool> StillCurrentAsync(CancellationToken ct) => Task.FromResult(!ct.IsCancellationRequested && GenerationCurrent());

        Task RecordNativeCommitAsync(string transferId, string committedPath, CancellationToken ct) =>
            preparedE2e.RecordNativeCommitAsync(transferId, committedPath, ct);

        HttpClient CreateManualRelayHttp(string token) =>
            _manualClientFactory(preparedE2e, token, TimeSpan.FromSeconds(30));
        using var http = _auth.BuildBearerClient(accessToken, TimeSpan.FromSeconds(30));
        // The probe uses a plain bearer client; a null result means the relay version is unknown
        // and the poll stops.
        var relayVersion = await RelayVersion.ProbeAsync(http, serverUrl, operationToken).ConfigureAwait(false);
        if (!GenerationCurrent() || relayVersion is null)
        {
            return false;
        }

        // A relay that advertises v2 is handled entirely by PollV2Async, and the v1 steps below
        // are skipped.
        if (relayVersion.Advertises("manual-transfer-batch-v2"))
        {
            // The fallback resolver gets Directory.Exists, so a configured received folder that
            // does not exist can be replaced by the default one.
            var v2Selection = ReceivedFolderFallback.Resolve(
                settings.ReceivedFolder,
                LauncherHelpers.GetDefaultReceivedFolder(),
                Directory.Exists,
                LauncherRuntimeOptions.HasIsolatedQaStorage);
            var v2Context = new TransferOperationContext(
                serverUrl,
                owner,
                deviceId,
                accountGeneration.Value);
            return await PollV2Async(
                    serverUrl,
                    v2Context,
                    v2Selection.Path,
                    AccessTokenAsync,
                    CreateManualHttp,
                    StillCurrentAsync,
                    CommitGenerationCurrent,
                    operationToken,
                    RecordNativeCommitAsync,
                    RefreshAccessTokenAsync)
                .ConfigureAwait(false);
        }

        // Advertise batch capability before listing incoming transfers.
        using var advertised = await ManualTransferAccountSessionRecovery.SendHttpAsync(
                AccessTokenAsync,
                RefreshAccessTokenAsync,
                CreateManualRelayHttp,
                (client, ct) => client.PutAsync(
                    $"{serverUrl}/manual-transfer-batches/capability",
                    content: null,
                    ct),
                CheckCurrentAsync,
                operationToken)
            .ConfigureAwait(false);
        if (!GenerationCurrent())
        {
            return false;
        }
        // A 401 or 409 becomes a refusal exception before the success check, so those statuses are
        // never treated as an ordinary failed poll.
        await ThrowIfManualPollRefusedAsync(advertised, operationToken).ConfigureAwait(false);
        if (!advertised.IsSuccessStatusCode)
        {
            return false;
        }

        // Captured before the listing request, so the snapshot time reported in attention updates
        // is never later than the relay's listing.
        var snapshotStartedUtc = DateTimeOffset.UtcNow;
        var url = $"{serverUrl}/manual-transfer-batches/incoming";
        using var resp = await ManualTransferAccountSessionRecovery.SendHttpAsync(
                AccessTokenAsync,
                RefreshAccessTokenAsync,
                CreateManualRelayHttp,
                (client, ct) => client.GetAsync(url, ct),
                CheckCurrentAsync,
                operationToken)
            .ConfigureAwait(false);

        if (!GenerationCurrent())
        {
            return false;
        }
        await ThrowIfManualPollRefusedAsync(resp, operationToken).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            return false;
        }

        // A null body passes through WithoutIncompleteBatches unchanged and then fails
        // IsValidIncomingManifest, so it throws InvalidDataException.
        var transfers = await resp.Content.ReadFromJsonAsync<List<ManualTransferDto>>(JsonOptions, operationToken)
            .ConfigureAwait(false);
        // Batches proven incomplete on the relay are dropped from this poll; everything left must
        // pass full validation, or the whole listing is rejected.
        transfers = WithoutIncompleteBatches(transfers, out var incompleteBatchIds);
        ReportIncompleteBatches(incompleteBatchIds);
        if (!IsValidIncomingManifest(transfers))
        {
            throw new InvalidDataException("Incoming batch manifest is incomplete or malformed.");
        }

        if (!GenerationCurrent())
        {
            return false;
        }

        var context = new TransferOperationContext(
            serverUrl,
            owner,
            deviceId,
            accountGeneration.Value);
        // The null-forgiving operator holds because IsValidIncomingManifest has already rejected a
        // null listing.
        await PublishAttentionSafelyAsync(new BatchTransferAttentionUpdate(
            context,
            BatchTransferAttentionStage.IncomingSnapshot,
            snapshotStartedUtc,
            transfers!.ToArray(),
            null,
            false)).ConfigureAwait(false);
        if (!GenerationCurrent())
        {
            return false;
        }

        var receivedSelection = ReceivedFolderFallback.Resolve(
            settings.ReceivedFolder,
            LauncherHelpers.GetDefaultReceivedFolder(),
            Directory.Exists,
            LauncherRuntimeOptions.HasIsolatedQaStorage);
        var store = new ReceivedTransferStore();
        // Incomplete batch ids are kept in this set so their staging survives the sweep even
        // though they are not received this poll.
        var validStagingBatchIds = transfers
            .Where(item => !string.IsNullOrWhiteSpace(item.BatchId))
            .Select(item => item.BatchId!)
            .Concat(incompleteBatchIds)
            .ToArray();
        bool ReceiveGenerationCurrent(Func<bool> action) =>
            CommitGenerationCurrent(action);

        // Re-check the account generation before staging is touched.
        if (!ReceiveGenerationCurrent(() => true))
        {
            return false;
        }

        // Sweep staging left by batches that are no longer listed for this account.
        _localCopyChangeEpisodes.Retain(context, validStagingBatchIds);
        ManualTransferBatchReceiver.SweepAbandonedStaging(
            receivedSelection.Path,
            validStagingBatchIds,
            store,
            context);
        if (!GenerationCurrent())
        {
            return false;
        }

        // Returns true or false when a fresh v1 listing does or does not contain the batch. It
        // returns null when the answer is unknown: a non-success status, a null body, a transport
        // or JSON error, or a timeout that did not come from the caller's token.
        async Task<bool?> BatchStillListedAsync(string batchId, CancellationToken ct)
        {
            try
            {
                using var listed = await ManualTransferAccountSessionRecovery.SendHttpAsync(
                        AccessTokenAsync,
                        RefreshAccessTokenAsync,
                        CreateManualRelayHttp,
                        (client, token) => client.GetAsync(url, token),
                        CheckCurrentAsync,
                        ct)
                    .ConfigureAwait(false);
                if (!listed.IsSuccessStatusCode)
                {
                    return null;
                }

                var listedTransfers = await listed.Content.ReadFromJsonAsync<List<ManualTransferDto>>(JsonOptions, ct)
                    .ConfigureAwait(false);
                return listedTransfers?.Any(item => string.Equals(item.BatchId, batchId, StringComparison.Ordinal));
            }
            catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException
                || (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                return null;
            }
        }

        // Receive each batch as one group.
        var batches = transfers.Where(t => !string.IsNullOrWhiteSpace(t.BatchId))
                               .GroupBy(t => t.BatchId!, StringComparer.Ordinal);
        // A refused batch does not stop the others, but it makes the poll return false, so the
        // backoff and healthy state are not reset.
        var manualRefused = false;
        foreach (var batch in batches)
        {
            ManualTransferBatchReceiveResult result;
            string? code;
            try
            {
                // The materialized callback publishes only the batch items whose store record has
                // materialized proof at the time it runs.
                result = await ManualTransferBatchReceiver.ReceiveAsync(
                        serverUrl,
                        batch.ToArray(),
                        receivedSelection.Path,
                        context,
                        store,
                        AccessTokenAsync,
                        CreateManualHttp,
                        operationToken,
                        StillCurrentAsync,
                        ReceiveGenerationCurrent,
                        () => PublishAttentionSafelyAsync(new BatchTransferAttentionUpdate(
                            context,
                            BatchTransferAttentionStage.Materialized,
                            snapshotStartedUtc,
                            batch.Where(item => store.Find(item.Id, context)?.HasMaterializedProof ?? false).ToArray(),
                            null,
                            false)),
                        RecordNativeCommitAsync,
                        RefreshAccessTokenAsync,
                        BatchStillListedAsync)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ManualTransferPollRefusal.FromException(ex) is not null)
            {
                if (!GenerationCurrent())
                {
                    return false;
                }
                manualRefused = true;
                ReportBatchManualRefusal(context, ManualTransferPollRefusal.FromException(ex)!);
                continue;
            }

            if (!GenerationCurrent())
            {
                return false;
            }

            // A refusal can also come back as an error code in the result rather than as an
            // exception; both cases are reported the same way.
            code = ManualTransferE2eRefusal.TryExtractCode(result.Error);
            if (code is not null)
            {
                manualRefused = true;
                ReportBatchManualRefusal(
                    new TransferOperationContext(
                        serverUrl,
                        owner,
                        deviceId,
                        accountGeneration.Value),
                    new ManualTransferPollRefusal(
                        code,
                        ManualTransferE2eRefusal.TryExtractAccountScope(result.Error)));
                continue;
            }

            // The notice is raised once per episode, and continue skips the Clear below, so the
            // episode stays open while the local copy remains changed.
            if (result.Error == "received_batch_item_changed_locally")
            {
                if (_localCopyChangeEpisodes.ShouldReport(
                        context,
                        batch.Key))
                {
                    DiagLog.Notice(
                        "BATCH-RECV",
                        "A previously received local file changed or was removed; automatic replacement was stopped.",
                        "batch-receive-local-copy-changed");
                    await PublishAttentionSafelyAsync(new BatchTransferAttentionUpdate(
                        context,
                        BatchTransferAttentionStage.LocalCopyChanged,
                        snapshotStartedUtc,
                        batch.ToArray(),
                        null,
                        false)).ConfigureAwait(false);
                }
                continue;
            }
            // Any other outcome closes the episode, so a later local change to this batch is
            // reported again.
            _localCopyChangeEpisodes.Clear(
                context,
                batch.Key);

            // A recalled batch is only logged; a completed batch that was already materialized
            // before this poll is not logged again.
            if (result.Error == "batch_withdrawn_before_publish")
            {
                DiagLog.Step(
                    "BATCH-RECV",
                    $"batch={result.BatchId} was recalled before it was saved; nothing published");
            }
            else if (result.Completed && result.NewlyMaterialized)
            {
                // Only a completed, newly materialized batch is logged as received.
                DiagLog.Ok("BATCH-RECV", $"received batch={result.BatchId} files={result.ReceivedCount}");
            }
            else if (!result.Completed)
            {
                DiagLog.Fail("BATCH-RECV", "receive", $"batch={result.BatchId} reason={result.Error}");
            }
        }
        return !manualRefused;
    }

    /// <summary>
    /// Failures are logged by exception type name only and never stop receiving.
    /// </summary>
    private async Task PublishAttentionSafelyAsync(BatchTransferAttentionUpdate update)
    {
        try
        {
            await _publishAttention(update).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagLog.Fail("BATCH-RECV", "publish attention", ex.GetType().Name);
        }
    }

    /// <summary>
    /// The lock covers only the set update, and logging happens outside it; a duplicate id skips
    /// its log entry.
    /// </summary>
    private void ReportIncompleteBatches(IReadOnlyList<string> batchIds)
    {
        foreach (var batchId in batchIds)
        {
            lock (_reportedIncompleteBatches)
            {
                if (!_reportedIncompleteBatches.Add(batchId))
                {
                    continue;
                }
            }

            DiagLog.Notice(
                "BATCH-RECV",
                $"batch={batchId} is missing items on the relay and cannot complete; other batches continue",
                "batch-incoming-incomplete");
        }
    }

    /// <summary>
    /// Removes declared multi-file batches that are proven incomplete on the
    /// relay: fewer items than declared, with consistent counts and distinct,
    /// in-range indexes. Listings with any item lacking a batch id are returned unchanged.
    /// </summary>
    internal static List<ManualTransferDto>? WithoutIncompleteBatches(
        List<ManualTransferDto>? items,
        out IReadOnlyList<string> incompleteBatchIds)
    {
        incompleteBatchIds = [];
        // A null listing, or any item that is null or lacks a batch id, is returned unchanged;
        // IsValidIncomingManifest then rejects it.
        if (items is null || items.Any(item => item is null || string.IsNullOrWhiteSpace(item.BatchId)))
        {
            return items;
        }

        var incomplete = items
            .GroupBy(item => item.BatchId!, StringComparer.Ordinal)
            .Where(group =>
            {
                // Example: a batch declares three items but the relay lists indexes 0 and 2, all
                // with count 3. Two is less than three, and the indexes are in range and distinct,
                // so the batch is removed. With indexes 0 and 0 the batch is kept, and validation
                // later rejects the listing.
                var count = group.First().BatchItemCount;
                var indexes = group.Select(item => item.BatchIndex).ToArray();
                return count is >= 2
                    && group.All(item => item.BatchItemCount == count)
                    && group.Count() < count.Value
                    && indexes.All(index => index is { } value && value >= 0 && value < count.Value)
                    && indexes.Distinct().Count() == indexes.Length;
            })
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);
        if (incomplete.Count == 0)
        {
            return items;
        }

        incompleteBatchIds = incomplete.ToArray();
        return items.Where(item => !incomplete.Contains(item.BatchId!)).ToList();
    }

    /// <summary>
    /// Accepts only listings whose transfers are unique and whose batches are
    /// complete, consistently counted and indexed from zero.
    /// </summary>
    internal static bool IsValidIncomingManifest(
        IReadOnlyList<ManualTransferDto>? items)
    {
        // Transfer ids must be unique by ordinal comparison, and every transfer must belong to a
        // batch.
        if (!TransferSourcePayloadValidator.IsValidManualHistory(items)
            || items is null
            || items.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() != items.Count
            || items.Any(item => string.IsNullOrWhiteSpace(item.BatchId)))
        {
            return false;
        }

        return items.GroupBy(item => item.BatchId!, StringComparer.Ordinal).All(group =>
        {
            var expected = group.First().BatchItemCount;
            // A declared count below two, a count that differs between items, or a size that
            // differs from the declared count fails the whole listing; single-item batches are
            // never accepted.
            if (expected is not >= 2
                || group.Count() != expected
                || !group.All(item => item.BatchItemCount == expected))
            {
                return false;
            }

            // Example: a batch of three with indexes 2, 0 and 1 sorts to 0, 1, 2, which equals
            // Range(0, 3), so it passes. A null index sorts first and never matches.
            var indexes = group.Select(item => item.BatchIndex).OrderBy(index => index).ToArray();
            return indexes.SequenceEqual(Enumerable.Range(0, expected.Value).Cast<int?>());
        });
    }

    /// <summary>
    /// A legacy session without an owner may be repaired only for this device,
    /// with a live refresh token, and when any recorded owner anchor matches.
    /// </summary>
    internal static bool CanRepairLegacyAccountSession(
        AgentAuthSessionFile? session,
        string expectedDeviceId,
        string expectedOwnerUserId,
        string? ownerAnchor,
        DateTimeOffset now)
        => session is not null
            && string.IsNullOrWhiteSpace(session.OwnerUserId)
            && !string.IsNullOrWhiteSpace(session.RefreshToken)
            && session.RefreshTokenExpiresAtUtc > now
            && string.Equals(session.DeviceId?.Trim(), expectedDeviceId.Trim(), StringComparison.Ordinal)
            && (string.IsNullOrWhiteSpace(ownerAnchor)
                || string.Equals(ownerAnchor.Trim(), expectedOwnerUserId.Trim(), StringComparison.Ordinal));

    /// <summary>
    /// Clears both the skip counter and its context, so the next tick polls normally.
    /// </summary>
    internal void ResetLocalRecoveryBackoff()
    {
        _localRecoveryPollsRemaining = 0;
        _localRecoveryContext = null;
    }

    /// <summary>
    /// Uses the resolved API base URL and an owner-less generation capture; contexts reported as
    /// refusals are normalized the same way so that they can match this.
    /// </summary>
    private TransferOperationContext CaptureManualPollContext() =>
        new(
            RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/')),
            _settings.Raw?.UserId?.Trim(),
            _settings.Raw?.DeviceId?.Trim() ?? string.Empty,
            _accountGeneration.Capture());

    /// <summary>
    /// A refusal or success counts only if the service is not stopping, the user has not signed
    /// out, and the context captured now still matches.
    /// </summary>
    private bool ManualPollContextCurrent(TransferOperationContext context)
    {
        var settings = _settings.Raw;
        return !_stop.IsCancellationRequested
            && settings is not null
            && !settings.SignedOutDeliberately
            && context.Matches(CaptureManualPollContext());
    }

    /// <summary>
    /// Example: a key-recovery refusal sets the counter to five; each of the next five ticks
    /// decrements it and returns without polling, and the sixth polls. If the context changes
    /// during the backoff, the backoff is cleared and the poll runs at once.
    /// </summary>
    private async Task PollObservedAsync(CancellationToken ct)
    {
        var pollContext = CaptureManualPollContext();
        if (_localRecoveryPollsRemaining > 0 &&
            _localRecoveryContext is { } recoveryContext &&
            recoveryContext.Matches(pollContext))
        {
            _localRecoveryPollsRemaining--;
            return;
        }
        else if (_localRecoveryPollsRemaining > 0)
        {
            ResetLocalRecoveryBackoff();
        }

        try
        {
            // The poll counts as healthy only if the context still matches the one captured before
            // it started.
            if (await PollOnceAsync(ct).ConfigureAwait(false) &&
                ManualPollContextCurrent(pollContext))
            {
                ResetLocalRecoveryBackoff();
                _manualPollEpisodes.Healthy(pollContext, ManualTransferPollSource.Batch);
                // A null refusal tells the observer that this context is healthy again.
                _refusalObserved?.Invoke(pollContext, null);
            }
        }
        catch (Exception ex) when (ManualTransferPollRefusal.FromException(ex) is { } observedRefusal)
        {
            // Refusals that arrive while the service is stopping are not reported; the
            // cancellation exception ends the loop instead.
            ct.ThrowIfCancellationRequested();
            ReportBatchManualRefusal(pollContext, observedRefusal);
        }
    }

    private void ReportBatchManualRefusal(
        TransferOperationContext context,
        ManualTransferPollRefusal refusal)
    {
        // The relay URL is normalized so that contexts built from the raw server URL in
        // PollOnceAsync can match CaptureManualPollContext.
        context = context with
        {
            RelayBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(context.RelayBaseUrl)
        };
        // Everything runs inside the generation gate for the refusal's generation; the returned
        // bool is not used.
        _accountGeneration.TryExecuteIfCurrent(
            context.AccountGeneration,
            () =>
            {
                if (!ManualPollContextCurrent(context))
                {
                    return false;
                }

                // Only refusal codes that need local key recovery start the poll backoff.
                if (ManualTransferE2eRefusal.NeedsLocalKeyRecovery(refusal.Code))
                {
                    _localRecoveryContext = context;
                    _localRecoveryPollsRemaining = LocalRecoveryPollBackoff;
                }
                _refusalObserved?.Invoke(context, refusal);
                // CaptureOnce decides whether this notice is emitted for the current episode, so a
                // repeated refusal does not log on every poll.
                _manualPollEpisodes.CaptureOnce(
                    context,
                    ManualTransferPollSource.Batch,
                    refusal,
                    () => DiagLog.Notice(
                        "BATCH-RECV",
                        $"Encrypted receive polling needs attention: {refusal.Fingerprint} ({refusal.Scope}).",
                        "manual-transfer-poll",
                        "batch",
                        refusal.Fingerprint,
                        refusal.Scope));
                return true;
            });
    }

    /// <summary>
    /// Turns 401 and 409 responses into E2E refusals before any body is deserialized.
    /// </summary>
    private static async Task ThrowIfManualPollRefusedAsync(
        HttpResponseMessage response,
        CancellationToken ct)
    {
        // A 401 maps straight to sign-in required without reading the body.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            throw new ManualTransferE2eException("manual_e2e_sign_in_required");
        }

        // Statuses other than 401 and 409 return normally; callers check IsSuccessStatusCode
        // themselves.
        if (response.StatusCode != System.Net.HttpStatusCode.Conflict)
        {
            return;
        }

        // A 409 body that cannot be read as a refusal becomes the control-unavailable code with no
        // account scope.
        var refusal = await ManualTransferPollRefusal.ReadAsync(response, ct).ConfigureAwait(false);
        throw new ManualTransferE2eException(
            refusal?.Code ?? "manual_e2e_control_unavailable",
            accountScope: refusal?.AccountScope);
    }

    /// <summary>
    /// Traverses all v2 incoming pages and receives each batch, then marks
    /// unfinished local journals whose batch the relay no longer lists as
    /// having no server history. Local files are never deleted here.
    /// </summary>
    private async Task<bool> PollV2Async(string serverUrl,
        TransferOperationContext context, string receivedRoot,
        Func<Task<string>> tokenProvider, Func<string, HttpClient> clientFactory,
        Func<CancellationToken, Task<bool>> current,
        Func<Func<bool>, bool> mutate, CancellationToken ct,
        Func<string, string, CancellationToken, Task> recordNativeCommitAsync,
        Func<CancellationToken, Task<string>> refreshTokenProvider)
    {
        // Unlike the current delegate, this throws, because SendHttpAsync expects its check to
        // throw when the context has gone stale.
        async Task StillCurrentAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!await current(token).ConfigureAwait(false))
            {
                throw new ManualTransferE2eException("manual_e2e_session_changed");
            }
        }
        Task<HttpResponseMessage> CapabilityCheckedClient(HttpClient http, CancellationToken token)
        {
            return http.PutAsync($"{serverUrl}/manual-transfer-batches/v2/capability", null, token);
        }

        // Both stores are created anew for each poll; the item store holds receipts and the batch
        // store holds v2 journals.
        var items = new ReceivedTransferStore();
        var batches = new ReceivedBatchV2Store();
        // Batch ids seen in this traversal; a repeat throws and aborts the whole poll, and the set
        // later excludes listed batches from retirement.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Each cursor must be new, so a relay that returns a cycle such as A, then B, then A again
        // throws instead of paging forever.
        var cursors = new HashSet<string>(StringComparer.Ordinal);
        var manualRefused = false;
        string? after = null;
        do
        {
            if (!await current(ct).ConfigureAwait(false))
            {
                return false;
            }

            // Every page re-advertises the capability; each request re-checks the account context.
            using var capability = await ManualTransferAccountSessionRecovery.SendHttpAsync(
                    tokenProvider, refreshTokenProvider, clientFactory, CapabilityCheckedClient,
                    StillCurrentAsync, ct)
                .ConfigureAwait(false);

            if (!await current(ct).ConfigureAwait(false))
            {
                return false;
            }
            await ThrowIfManualPollRefusedAsync(capability, ct).ConfigureAwait(false);
            if (!capability.IsSuccessStatusCode)
            {
                return false;
            }

            // The limit of 20 matches the page-size check below; a page with more than 20 batches
            // is rejected as malformed.
            var url = serverUrl + "/manual-transfer-batches/v2/incoming?limit=20" +
                      (after is null ? "" : "&afterBatchId=" + Uri.EscapeDataString(after));
            using var response = await ManualTransferAccountSessionRecovery.SendHttpAsync(
                    tokenProvider, refreshTokenProvider, clientFactory,
                    async (http, token) => await http.GetAsync(url, token).ConfigureAwait(false),
                    StillCurrentAsync, ct)
                .ConfigureAwait(false);

            if (!await current(ct).ConfigureAwait(false))
            {
                return false;
            }
            await ThrowIfManualPollRefusedAsync(response, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var page = await response.Content.ReadFromJsonAsync<ManualTransferBatchPageV2>(JsonOptions, ct)
                .ConfigureAwait(false);
            if (!await current(ct).ConfigureAwait(false))
            {
                return false;
            }
            // A missing batch list, an oversized page, or a cursor that is unsafe or already used
            // rejects the whole traversal.
            if (page?.Batches is null
                || page.Batches.Count > 20
                || (page.NextAfterBatchId is not null
                    && (!ManualTransferBatchV2Validator.SafeId(page.NextAfterBatchId)
                        || !cursors.Add(page.NextAfterBatchId))))
            {
                throw new InvalidDataException("Batch v2 page/cursor is malformed.");
            }

            foreach (var manifest in page.Batches)
            {
                if (!await current(ct).ConfigureAwait(false))
                {
                    return false;
                }

                if (manifest is null || !seen.Add(manifest.BatchId))
                {
                    throw new InvalidDataException("Duplicate batch in a v2 traversal.");
                }
                try
                {
                    var result = await ManualTransferBatchV2Receiver.ReceiveAsync(
                            serverUrl, manifest, receivedRoot, context, items, batches,
                            tokenProvider, clientFactory, ct, current, mutate,
                            (receipt, announce) => _publishAttention(new BatchTransferAttentionUpdate(
                                context,
                                BatchTransferAttentionStage.V2Outcome,
                                DateTimeOffset.UtcNow,
                                [],
                                receipt,
                                announce)),
                            recordNativeCommitAsync,
                            refreshTokenProvider)
                        .ConfigureAwait(false);
                    if (!await current(ct).ConfigureAwait(false))
                    {
                        return false;
                    }
                    // A refusal code in the result marks the poll refused but lets the remaining
                    // batches continue.
                    var refusal = ManualTransferE2eRefusal.TryExtractCode(result.Error);
                    if (refusal is not null)
                    {
                        manualRefused = true;
                        ReportBatchManualRefusal(
                            context,
                            new ManualTransferPollRefusal(
                                refusal,
                                ManualTransferE2eRefusal.TryExtractAccountScope(result.Error)));
                    }
                    else if (result.Error is not null and not "batch_receiver_busy" and not "account_context_changed")
                    {
                        ReportV2Failure(manifest.BatchId, result.Error);
                    }
                    else
                    {
                        _v2FailureEpisodes.RemoveWhere(
                            key => key.StartsWith(
                                manifest.BatchId + ":",
                                StringComparison.Ordinal));
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // If the context changed, the failure is dropped without a report and the poll
                    // ends.
                    if (!await current(ct).ConfigureAwait(false))
                    {
                        return false;
                    }
                    var refusal = ManualTransferPollRefusal.FromException(ex);
                    if (refusal is not null)
                    {
                        manualRefused = true;
                        ReportBatchManualRefusal(context, refusal);
                    }
                    else
                    {
                        ReportV2Failure(manifest.BatchId, "batch_v2_receive_failed");
                    }
                }
            }
            // A null cursor ends the do-while loop after this page.
            after = page.NextAfterBatchId;
        } while (after is not null);

        // Probe each unfinished local journal the relay did not list; once its
        // own partition comes back empty, record that its server history is gone.
        foreach (var journal in batches.ForOwner(context)
                                       .Where(j => !seen.Contains(j.Manifest.BatchId)
                                                   && !j.ServerHistoryUnavailable
                                                   && (j.HasPendingFiles
                                                       || j.ConfirmationPendingCount > 0)))
        {
            try
            {
                if (!await current(ct).ConfigureAwait(false))
                {
                    return false;
                }

                var partitionUrl = serverUrl + "/manual-transfer-batches/v2/incoming?batchId=" +
                    Uri.EscapeDataString(journal.Manifest.BatchId);
                using var response = await ManualTransferAccountSessionRecovery.SendHttpAsync(
                        tokenProvider, refreshTokenProvider, clientFactory,
                        (http, token) => http.GetAsync(partitionUrl, token),
                        StillCurrentAsync, ct)
                    .ConfigureAwait(false);
                if (!await current(ct).ConfigureAwait(false))
                {
                    return false;
                }

                await ThrowIfManualPollRefusedAsync(response, ct).ConfigureAwait(false);
                // A non-success partition response marks the poll refused, so it does not count as
                // healthy, and the journal is kept for the next poll.
                if (!response.IsSuccessStatusCode)
                {
                    manualRefused = true;
                    continue;
                }

                var page = await response.Content.ReadFromJsonAsync<ManualTransferBatchPageV2>(JsonOptions, ct)
                    .ConfigureAwait(false);
                if (!await current(ct).ConfigureAwait(false))
                {
                    return false;
                }

                var manifests = page?.Batches;
                // Only an empty page with no cursor proves the batch is gone; anything else keeps
                // the journal unchanged.
                if (manifests is null || manifests.Count != 0 || page!.NextAfterBatchId is not null)
                {
                    // Still listed, or the answer is unclear: keep the journal as it is.
                    continue;
                }

                // If another receive holds this batch's lease, retirement waits for a later poll.
                using var retirementLease = items.TryAcquireBatchLease(journal.Manifest.BatchId);
                if (retirementLease is null)
                {
                    continue;
                }
                // The journal is reloaded under the lease rather than reusing the enumerated copy.
                var retired = batches.Load(context, journal.Manifest.BatchId);
                if (retired is null)
                {
                    continue;
                }

                // Pending acknowledgements can no longer be confirmed; record
                // that for each receipt before the journal is saved.
                retired = retired with { ServerHistoryUnavailable = true };
                // The generation gate runs this block. It marks each pending receipt as
                // unconfirmable and throws if any mark fails, which the catch turns into a retry
                // report. It then re-reads each slot's receipt from the store, or uses null for an
                // out-of-range index or a missing transfer id, and saves the journal.
                if (!mutate(() => {
                    foreach (var slot in retired.LocalSlots)
                    {
                        var receipt = slot.MaterializedReceipt;
                        if (receipt is not null
                            && receipt.Ack == ReceivedTransferAckState.Pending
                            && !items.MarkAckUnconfirmable(receipt.Id, context))
                        {
                            throw new System.IO.IOException("Receipt retirement was not durably recorded.");
                        }
                    }
                    retired = retired with
                    {
                        LocalSlots = retired.LocalSlots
                            .Select(slot => slot with
                            {
                                MaterializedReceipt = slot.Index < retired.Manifest.Slots.Count
                                    && retired.Manifest.Slots[slot.Index].TransferId is { } id
                                        ? items.Find(id, context)
                                        : null
                            })
                            .ToArray()
                    };
                    batches.Save(context, retired);
                    return true;
                }))
                {
                    return false;
                }
                // The retired journal is published so the user sees the batch outcome as final.
                await _publishAttention(new BatchTransferAttentionUpdate(
                        context,
                        BatchTransferAttentionStage.V2Outcome,
                        DateTimeOffset.UtcNow,
                        [],
                        retired,
                        false))
                    .ConfigureAwait(false);
                if (!await current(ct).ConfigureAwait(false))
                {
                    return false;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (!await current(ct).ConfigureAwait(false))
                {
                    return false;
                }
                var refusal = ManualTransferPollRefusal.FromException(ex);
                if (refusal is not null)
                {
                    manualRefused = true;
                    ReportBatchManualRefusal(context, refusal);
                }
                else
                {
                    // The retirement failure is reported once per batch, and the journal is probed
                    // again on a later poll.
                    ReportV2Failure(journal.Manifest.BatchId, "batch_v2_retirement_retry_pending");
                }
            }
        }
        // A run with any refusal or failed partition probe is not reported as healthy.
        return !manualRefused;
    }

    /// <summary>
    /// Reports each batch/code pair once, so an unchanged failure does not
    /// produce one event per poll.
    /// </summary>
    private void ReportV2Failure(string batchId, string code)
    {
        // Example: the key "b1:batch_v2_receive_failed" is sent once; telemetry gets only the
        // message and code, never the batch id, until a success or transient result clears the
        // key.
        if (_v2FailureEpisodes.Add(batchId + ":" + code))
        {
            Core.Diagnostics.Telemetry.CaptureNotice(
                "A batch v2 operation needs attention or retry; other batches continue.",
                "launcher-transfers",
                code);
        }
    }
}

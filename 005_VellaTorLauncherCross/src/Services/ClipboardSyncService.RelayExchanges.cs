using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Input;
using Avalonia.Input.Platform;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The relay exchanges of the automatic tick and the history/targeted paths (session, policy,
/// publish, latest event, acknowledgements), the remote apply steps that run through the apply
/// proof, and the local reads the pieces share.
/// </summary>
public sealed partial class ClipboardSyncService
{
    [DllImport("user32.dll", EntryPoint = "GetClipboardSequenceNumber")]
    private static extern uint GetClipboardSequenceNumberNative();

    private static readonly JsonSerializerOptions RelayJson = new(JsonSerializerDefaults.Web);

    private readonly ClipboardApplyProofStore _applyProofStore = new();

    /// <summary>Snapshot keys whose publication the relay committed, newest last.</summary>
    private readonly LinkedList<string> _publishedSnapshotKeys = new();

    /// <summary>The remote event the current tick is applying (the last payload it read).</summary>
    private long _applyingEventId;

    /// <summary>Why the last remote apply was skipped; null when it was not.</summary>
    private string? _lastApplySkipReason;

    // Backing fields of ClipboardTargetRoster's init-only sets.
    private sealed partial record ClipboardTargetRoster
    {
        private IReadOnlyDictionary<string, string> _eligiblePlatforms = new Dictionary<string, string>(StringComparer.Ordinal);
        private IReadOnlySet<string> _incompatibleDeviceIds = new HashSet<string>(StringComparer.Ordinal);
        private IReadOnlySet<string> _pendingDeviceIds = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>The answer of a policy change at POST /me/clipboard-e2e.</summary>
    private sealed record ClipboardPolicyPost(ClipboardE2ePolicyDto? Policy, ClipboardPolicyMutationState State)
    {
        public bool Succeeded => State == ClipboardPolicyMutationState.ServerAccepted;
    }

    private static uint GetClipboardSequenceNumber()
        => OperatingSystem.IsWindows() ? GetClipboardSequenceNumberNative() : 0u;

    // ----- Session -----

    private Task<AgentAuthSessionFile?> LoadClipboardSessionAsync()
        => CurrentClipboardOperation.RunStorageReadAsync(ReadClipboardAccountSession);

    /// <summary>
    /// No usable session: adopt one resolved from storage (refresh or an agent's folder session),
    /// else register a clipboard session with the relay.
    /// </summary>
    private async Task<bool> TryLogInForClipboardAsync()
    {
        var serverUrl = ServerUrl;
        var resolved = await ResolveClipboardAccountSessionAsync(serverUrl);
        await RequireCurrentClipboardOperationAsync();
        if (!string.IsNullOrWhiteSpace(resolved?.AccessToken))
        {
            return true;
        }
        return await RegisterClipboardSessionAsync(serverUrl);
    }

    private Task<bool> RefreshClipboardSessionAsync() => TryRefreshClipboardAccountTokenAsync(ServerUrl);

    private Task<string> ResolveClipboardDeviceIdAsync()
        => Task.FromResult(ResolveEffectiveDeviceId());

    /// <summary>This device's id for clipboard requests, from the stored session first.</summary>
    private string ResolveEffectiveDeviceId() => ResolveSessionDeviceId(ReadClipboardAccountSession());

    private AuthTokenService.AccountSessionPersistRefusal StoreClipboardAccountSession(AgentAuthSessionFile session)
        => PersistCurrentClipboardAccountSession(session);

    /// <summary>
    /// Lets queued settings writes land (key maintenance may change the configured user), so the
    /// next read of <see cref="ConfiguredUserId"/> sees the settled value.
    /// </summary>
    private async Task ResolveConfiguredPairingUserIdAsync()
    {
        if (_settings is ISettingsWriteBarrier barrier)
            await barrier.DrainWritesAsync();
        await RequireCurrentClipboardOperationAsync();
    }

    /// <summary>
    /// Refreshes the relay's view of the account user id (the tick's principal decision reads it)
    /// and the cached relay policy, which says whether a key is needed to publish.
    /// </summary>
    private async Task RefreshPublishKeyHintAsync()
    {
        if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out _))
        {
            return;
        }
        await EnsureAccountUserIdAsync(_httpClient, ServerUrl);
        await FetchPolicyThrottledAsync(_httpClient, ServerUrl);
    }

    /// <summary>A checkpoint of a history operation: it ends here once superseded.</summary>
    private Task SafeSetStatusAsync() => RequireCurrentClipboardOperationAsync();

    // ----- Policy -----

    private Task<ClipboardE2ePolicyDto?> FetchClipboardE2ePolicyAsync(HttpClient client, string serverUrl)
        => FetchPolicyThrottledAsync(client, serverUrl, forceRefresh: true);

    private async Task<ClipboardE2ePolicyDto?> ReadPolicyAsync(HttpClient client, string serverUrl)
    {
        using var cts = CreateMaintenanceRequestTimeout();
        return await FetchPolicyCoreAsync(client, serverUrl, forceRefresh: true, cts);
    }

    /// <summary>Turns account clipboard E2E on or off at the relay; the accepted policy or null.</summary>
    private async Task<ClipboardE2ePolicyDto?> PublishPolicyMutationAsync(
        HttpClient client, string serverUrl, bool enabled, int keyVersion)
    {
        var post = await PostClipboardE2ePolicyAsync(client, serverUrl, enabled, keyVersion, null);
        return post.Succeeded ? post.Policy : null;
    }

    /// <summary>
    /// Posts the policy change; for a rotation the new key's custody is taken first by
    /// <paramref name="redistribute"/>, and a refused custody never reaches the relay.
    /// </summary>
    private async Task<ClipboardPolicyPost> PostClipboardE2ePolicyAsync(
        HttpClient client,
        string serverUrl,
        bool enabled,
        int keyVersion,
        Func<Task<bool>>? redistribute)
    {
        if (redistribute is not null && !await redistribute())
        {
            return new ClipboardPolicyPost(null, ClipboardPolicyMutationState.NotAttempted);
        }
        using var cts = CreateMaintenanceRequestTimeout();
        try
        {
            using var response = await GuardClipboardOperationAsync(() => client.PostAsJsonAsync(
                serverUrl + "/me/clipboard-e2e", new { enabled, keyVersion }, cts.Token));
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                return new ClipboardPolicyPost(null, ClipboardPolicyMutationState.Refused);
            }
            if (!response.IsSuccessStatusCode)
            {
                DiagLog.Warn("CLIPBOARD", $"clipboard E2E policy change refused (HTTP {(int)response.StatusCode})");
                return new ClipboardPolicyPost(null, ClipboardPolicyMutationState.ServerRejected);
            }
            var policy = await GuardClipboardOperationAsync(() =>
                response.Content.ReadFromJsonAsync<ClipboardE2ePolicyDto>(cts.Token));
            return policy is null
                ? new ClipboardPolicyPost(null, ClipboardPolicyMutationState.ServerFailed)
                : new ClipboardPolicyPost(policy, ClipboardPolicyMutationState.ServerAccepted);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
            || (ex is OperationCanceledException && cts.IsCancellationRequested))
        {
            await RequireCurrentClipboardOperationAsync();
            DiagLog.Warn("CLIPBOARD", "clipboard E2E policy change failed: " + FormatExceptionForLog(ex));
            return new ClipboardPolicyPost(null, ClipboardPolicyMutationState.ServerFailed);
        }
    }

    /// <summary>Takes custody of the key minted for a rotation before the relay moves to its version.</summary>
    private Task<bool> DriveAtomicRotationRedistributeAsync(
        HttpClient client, string serverUrl, int keyVersion, AccountKey? minted)
    {
        var accountId = AccountId;
        if (minted is null || string.IsNullOrWhiteSpace(accountId))
        {
            return Task.FromResult(false);
        }
        try
        {
            _keyStore.StoreAccountKey(accountId!, keyVersion, minted);
        }
        catch (SecureStoreException exception) when (exception.IsSlotConflict)
        {
            // Another writer stored this version; the read-back below decides.
        }
        catch (SecureStoreException)
        {
            ReportClipboardKeyStoreUnavailable("rekey-custody");
            return Task.FromResult(false);
        }
        return Task.FromResult(TryConfirmAccountKeyCustody(accountId!, keyVersion));
    }

    // ----- Publish -----

    private bool IsLocalSnapshotPublished(string snapshotKey)
    {
        lock (_publishedSnapshotKeys)
        {
            return _publishedSnapshotKeys.Contains(snapshotKey);
        }
    }

    private void NoteLocalSnapshotPublished(string snapshotKey)
    {
        lock (_publishedSnapshotKeys)
        {
            _publishedSnapshotKeys.Remove(snapshotKey);
            _publishedSnapshotKeys.AddLast(snapshotKey);
            while (_publishedSnapshotKeys.Count > 32)
            {
                _publishedSnapshotKeys.RemoveFirst();
            }
        }
    }

    /// <summary>
    /// The body to send for this snapshot: the held one when it was sealed for the same snapshot,
    /// otherwise a fresh body under a new client event id.
    /// </summary>
    private ClipboardPublishAttempt BeginClipboardPublish(LocalClipboardSnapshot local, ClipboardPublishAttempt? existing)
    {
        var snapshotKey = GetLocalPublishSnapshotKey(local);
        return ResolvePendingLocalPublish(
            existing,
            snapshotKey,
            clientEventId => BuildClipboardPublishBody(local, clientEventId));
    }

    private async Task<HttpResponseMessage> PostClipboardPublishAsync(
        HttpClient client, string serverUrl, ClipboardPublishBody body, CancellationToken cancellationToken)
    {
        await RequireCurrentClipboardOperationAsync();
        return await client.PostAsJsonAsync(serverUrl + "/clipboard", body, RelayJson, cancellationToken);
    }

    /// <summary>A plaintext retry of an E2E body: the pending attempt carries the body actually sent.</summary>
    private void NotePlainFallbackPublish(ClipboardPublishAttempt attempt, ClipboardPublishBody body)
    {
        lock (_automaticConsentGate)
        {
            if (ReferenceEquals(_pendingLocalPublish, attempt))
            {
                _pendingLocalPublish = attempt with { Body = body };
            }
        }
        DiagLog.Warn("CLIPBOARD", "clipboard publish sent as plain text: the relay does not require E2E for this account");
    }

    /// <summary>The event id the relay committed for a successful publish.</summary>
    private async Task<TargetedClipboardPublishResult> ReadCommittedLocalPublicationAsync(HttpResponseMessage response)
    {
        var committed = await ReadCommittedPublishAsync(response, CancellationToken.None);
        if (committed is null || committed.EventId <= 0)
        {
            return TargetedClipboardPublishResult.Failure("clipboard_publish_response_invalid");
        }
        if (_pendingLocalPublish is { } pending)
        {
            NoteLocalSnapshotPublished(pending.SnapshotKey);
        }
        return TargetedClipboardPublishResult.Success(committed.EventId);
    }

    /// <summary>The committed event of a publish answer: its "eventId", or the relay's "id".</summary>
    private static async Task<TargetedClipboardPublishDto?> ReadCommittedPublishAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        using var document = await JsonDocument.ParseAsync(
            await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        foreach (var name in new[] { "eventId", "id" })
        {
            if (document.RootElement.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt64(out var eventId))
            {
                return new TargetedClipboardPublishDto(eventId);
            }
        }
        return null;
    }

    /// <summary>The body of a refused response (for reason codes), empty when unreadable.</summary>
    private static async Task<string> ExchangeResponseTextAsync(HttpResponseMessage response)
    {
        try
        {
            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or ObjectDisposedException)
        {
            return string.Empty;
        }
    }

    /// <summary>Publishes a targeted body at POST /clipboard and reads the committed event id.</summary>
    private async Task<TargetedClipboardPublishResult> PostClipboardAsync(
        HttpClient client,
        string serverUrl,
        TargetedClipboardPublishBody payload,
        ClipboardBundle? bundle,
        bool requireSameOwner,
        CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            return TargetedClipboardPublishResult.Failure("server_url_invalid");
        }
        if (requireSameOwner
            && !string.Equals(_serverAccountUserId, ReadClipboardAccountSession()?.OwnerUserId, StringComparison.Ordinal))
        {
            return TargetedClipboardPublishResult.Failure("account_identity_unavailable");
        }
        using var response = await client.PostAsJsonAsync(serverUrl + "/clipboard", payload, RelayJson, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var reason = await ReadConflictReasonAsync(response, cancellationToken);
            return TargetedClipboardPublishResult.Failure(reason ?? $"http_{(int)response.StatusCode}");
        }
        var committed = await ReadCommittedPublishAsync(response, cancellationToken);
        return committed is { EventId: > 0 }
            ? TargetedClipboardPublishResult.Success(committed.EventId, wasFormatUnconfirmed: bundle?.IsRich == true)
            : TargetedClipboardPublishResult.Failure("clipboard_publish_response_invalid");
    }

    // ----- Receive -----

    private Task<HttpResponseMessage> GetLatestClipboardEventAsync(
        HttpClient client, string serverUrl, CancellationToken cancellationToken)
        => client.GetAsync($"{serverUrl}/clipboard/latest?afterId={_lastClipboardEventId}", cancellationToken);

    private async Task<ClipboardEventPayload?> ReadClipboardEventPayloadAsync(HttpResponseMessage response)
    {
        var payload = await response.Content.ReadFromJsonAsync<ClipboardEventPayload>(RelayJson);
        if (payload is not null)
        {
            _applyingEventId = payload.Id;
        }
        return payload;
    }

    private (EncryptedOpenResult Result, ClipboardEventPayload Payload) OpenEncryptedClipboardEvent(ClipboardEventPayload payload)
    {
        var result = TryOpenEncryptedEvent(payload, out var opened);
        return (result, opened);
    }

    private (EncryptedOpenResult Result, ClipboardEventPayload Payload) TryOpenEncryptedPayload(ClipboardEventPayload payload)
        => OpenEncryptedClipboardEvent(payload);

    /// <summary>Reports an event this device will not apply, so the relay moves past it.</summary>
    private Task<bool> AcknowledgeClipboardEventAsync(HttpClient client, string serverUrl, long eventId)
        => TryNotifySkippedAsync(client, serverUrl, eventId, "not_applied", Interlocked.Read(ref _automaticRunGeneration));

    /// <summary>A malformed event (its type and body disagree) is acknowledged and skipped.</summary>
    private async Task RejectWorkingMismatchAsync(ClipboardEventPayload payload)
    {
        var generation = Interlocked.Read(ref _automaticRunGeneration);
        _log("Clipboard: remote event is malformed; skipping it.");
        if (await TryNotifySkippedAsync(_httpClient, ServerUrl, payload.Id, "malformed_event", generation))
        {
            await CompleteAutomaticEventAsync(generation, payload.Id);
        }
    }

    /// <summary>Whether the proof store is readable, and the proof already held for this plain text.</summary>
    private (bool Available, ClipboardApplyProof? Proof) TryCreateClipboardApplyProof(string scope, string plainHash)
        => _applyProofStore.TryFindByContent(scope, plainHash, out var proof) ? (true, proof) : (false, null);

    /// <summary>Tells the relay this device applied the event (also for the plain-text fallback).</summary>
    private Task<bool> AcknowledgePlaintextPlainTextFallbackAsync(string token)
        => RecordRemoteApplyReceiptAndMaybeAcknowledgeAsync(token, ContentTypeText, null);

    /// <summary>
    /// Records the receipt of the current event at the relay: skipped (with the reason of the
    /// last apply) or applied (the plain-text fallback, which names no hash, as "plain", the
    /// format the relay reads); the caller completes the event only when this answers true.
    /// </summary>
    private async Task<bool> RecordRemoteApplyReceiptAndMaybeAcknowledgeAsync(
        string token, string contentType, string? contentHash)
    {
        var client = _httpClient;
        if (!string.IsNullOrWhiteSpace(token))
        {
            ApplyClipboardHeaders(client, token);
        }
        if (_lastApplySkipReason is { } skipReason)
        {
            return await TryNotifySkippedAsync(
                client, ServerUrl, _applyingEventId, skipReason, Interlocked.Read(ref _automaticRunGeneration));
        }
        return await TryNotifyAppliedAsync(
            client,
            ServerUrl,
            _applyingEventId,
            contentType,
            Volatile.Read(ref _clipboardAppliedGeneration),
            contentHash is null ? "plain" : null);
    }

    private Task<ClipboardAutomaticApplyOutcome> ApplyClipboardTextAsync(
        string text,
        string contentHash,
        string scope,
        ClipboardObservation? observation,
        bool hasNewerLocalPublication)
        => ApplyRemoteContentAsync(
            ContentTypeText,
            contentHash,
            text,
            observation,
            hasNewerLocalPublication,
            clipboard => WriteLocalTextAsync(clipboard, text, requireCurrent: RequireCurrentClipboardOperation),
            async clipboard => string.Equals(await ReadAppliedTextAsync(clipboard), text, StringComparison.Ordinal));

    private Task<ClipboardAutomaticApplyOutcome> ApplyClipboardImageAsync(
        ClipboardImagePublication image,
        string contentHash,
        ClipboardObservation? observation,
        bool hasNewerLocalPublication)
        => ApplyRemoteContentAsync(
            ContentTypeImagePng,
            contentHash,
            null,
            observation,
            hasNewerLocalPublication,
            clipboard => image.PublishAsync(clipboard, RequireCurrentClipboardOperation),
            async clipboard => (await TryReadLocalClipboardAsync(clipboard))?.ImageHash is { } applied
                && string.Equals(applied, contentHash, StringComparison.Ordinal));

    private Task<ClipboardAutomaticApplyOutcome> ApplyClipboardRichBundleAsync(
        ClipboardBundle bundle,
        string richHash,
        ClipboardObservation? observation,
        bool hasNewerLocalPublication)
        => ApplyRemoteContentAsync(
            ContentTypeText,
            richHash,
            bundle.PlainText,
            observation,
            hasNewerLocalPublication,
            clipboard => WriteLocalBundleAsync(clipboard, bundle, requireCurrent: RequireCurrentClipboardOperation),
            clipboard => VerifyAppliedRichClipboardAsync(clipboard, bundle));

    /// <summary>One remote apply of the current event through the apply proof.</summary>
    private async Task<ClipboardAutomaticApplyOutcome> ApplyRemoteContentAsync(
        string contentType,
        string contentHash,
        string? expectedText,
        ClipboardObservation? observation,
        bool hasNewerLocalPublication,
        Func<IClipboard, Task> write,
        Func<IClipboard, Task<bool>> verify)
    {
        _lastApplySkipReason = null;
        if (hasNewerLocalPublication)
        {
            _lastApplySkipReason = "local_newer_content";
            return ClipboardAutomaticApplyOutcome.Skipped("local_newer_content");
        }
        var clipboard = _clipboardResolver();
        if (clipboard is null)
        {
            return ClipboardAutomaticApplyOutcome.Waiting;
        }
        var baselineHash = observation?.Hash;
        var outcome = await ApplyRemoteClipboardWithProofAsync(
            clipboard,
            _applyingEventId,
            contentType,
            contentHash,
            baselineHash,
            local => local is not null && IsNewerLocalForApply(local, baselineHash, contentHash, expectedText),
            () => write(clipboard),
            () => verify(clipboard),
            () => verify(clipboard),
            Interlocked.Read(ref _automaticRunGeneration));
        if (outcome.Kind == ClipboardAutomaticApplyOutcomeKind.Applied)
        {
            Interlocked.Increment(ref _clipboardAppliedGeneration);
        }
        _lastApplySkipReason = outcome.Kind == ClipboardAutomaticApplyOutcomeKind.Skipped ? outcome.SkipReason : null;
        return outcome;
    }

    /// <summary>
    /// After a targeted send, follows the event's delivery to the target device until it applied,
    /// skipped or expired it. A relay that reports no delivery state leaves the send committed
    /// with its format unconfirmed.
    /// </summary>
    private async Task<TargetedClipboardPublishResult> WaitForTargetedClipboardApplyAsync(
        HttpClient client,
        string serverUrl,
        long eventId,
        string targetDeviceId,
        bool includeMedia,
        CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow.AddMinutes(5);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var response = await client.GetAsync(
                $"{serverUrl}/clipboard/{eventId}/delivery/{Uri.EscapeDataString(targetDeviceId)}",
                cancellationToken);
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
            {
                return TargetedClipboardPublishResult.Success(eventId, wasFormatUnconfirmed: includeMedia);
            }
            if (!response.IsSuccessStatusCode)
            {
                return TargetedClipboardPublishResult.Failure($"delivery_status_http_{(int)response.StatusCode}");
            }
            var status = await response.Content.ReadFromJsonAsync<TargetedClipboardDeliveryStatusDto>(RelayJson, cancellationToken);
            if (status is null)
            {
                return TargetedClipboardPublishResult.Failure("delivery_status_invalid");
            }
            if (status.Applied)
            {
                var plainFallback = includeMedia && string.Equals(status.AppliedFormat, "text", StringComparison.OrdinalIgnoreCase);
                return TargetedClipboardPublishResult.Success(
                    eventId,
                    wasPlainTextFallback: plainFallback,
                    wasFormatUnconfirmed: includeMedia && string.IsNullOrWhiteSpace(status.AppliedFormat));
            }
            if (status.Skipped)
            {
                return TargetedClipboardPublishResult.Failure("target_skipped", expected: true);
            }
            if (status.DeliverableUntilUtc is { } until)
            {
                deadline = until;
            }
            if (status.Expired || DateTimeOffset.UtcNow >= deadline)
            {
                return TargetedClipboardPublishResult.Failure("target_delivery_expired", expected: true);
            }
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }
    }

    // ----- History -----

    private Task<ClipboardHistoryActionResult> ReadOrCopyHistoryEventAsync(
        long eventId,
        Action<ClipboardEventPayload>? previewReader,
        CancellationToken cancellationToken,
        CancellationToken? completionCancellationToken = null)
        => ApplyClipboardHistoryCoreAsync(
            eventId,
            cancellationToken,
            previewReader is null
                ? null
                : payload =>
                {
                    previewReader(payload);
                    return Task.CompletedTask;
                },
            completionCancellationToken);

    /// <summary>Writes a history entry's rich bundle; false when it does not carry this plain text.</summary>
    private async Task<bool> ApplyRichContentExtensionAsync(IClipboard clipboard, string plainText, ClipboardBundle bundle)
    {
        if (!string.Equals(bundle.PlainText, plainText, StringComparison.Ordinal))
        {
            return false;
        }
        await WriteLocalBundleAsync(clipboard, bundle, requireCurrent: RequireCurrentClipboardOperation);
        return true;
    }

    private Task<bool> VerifyAppliedRichClipboardAsync(IClipboard clipboard, ClipboardBundle bundle)
        => VerifyAppliedClipboardBundleAsync(clipboard, bundle, CancellationToken.None);

    private async Task<bool> ApplyImageClipboardAsync(IClipboard clipboard, ClipboardImagePublication image)
    {
        await image.PublishAsync(clipboard, RequireCurrentClipboardOperation);
        return true;
    }

    // ----- Local reads -----

    private Task<LocalClipboardSnapshot?> TryReadLocalClipboardAsync()
        => _clipboardResolver() is { } clipboard
            ? TryReadLocalClipboardAsync(clipboard)
            : Task.FromResult<LocalClipboardSnapshot?>(null);

    /// <summary>A snapshot read only once the clipboard stayed unchanged across the read.</summary>
    private async Task<LocalClipboardSnapshot?> ReadStableLocalClipboardSnapshotAsync()
    {
        var before = await ReadClipboardRevisionAsync();
        var snapshot = await TryReadLocalClipboardAsync();
        var after = await ReadClipboardRevisionAsync();
        return before == after ? snapshot : null;
    }

    /// <summary>The rich read, and the plain read when the rich one failed or found nothing.</summary>
    private static async Task<(LocalClipboardSnapshot? Snapshot, bool RichDiscarded, Exception? Error)> ReadLocalClipboardWithPlainFallbackAsync(
        Func<Task<LocalClipboardSnapshot?>> readRich,
        Func<Task<LocalClipboardSnapshot?>> readPlain)
    {
        Exception? richError = null;
        try
        {
            var rich = await readRich();
            if (rich is not null)
            {
                return (rich, false, null);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            richError = ex;
        }
        if (richError is ClipboardBundleTooLargeException)
        {
            return (null, false, richError);
        }
        try
        {
            var plain = await readPlain();
            return (plain, plain is not null && richError is not null, plain is null ? richError : null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (null, false, richError ?? ex);
        }
    }

    /// <summary>
    /// The snapshot of the open clipboard, taken by the committed capture (origin, text or rich
    /// bundle, image, and the witness a later publish checks); null when it could not be proven
    /// consistent.
    /// </summary>
    private Task<LocalClipboardSnapshot?> TryReadLocalSnapshotCoreAsync(
        IClipboard clipboard, IAsyncDataTransfer data, bool plainOnly)
        => TryCaptureCommittedSnapshotAsync(clipboard, plainOnly);

    /// <summary>HTML derived from the native RTF flavour, when one is advertised and readable.</summary>
    private static Task<string?> ReadRtfDerivedHtmlAsync(IAsyncDataTransfer data, ClipboardNativePlatform platform)
        => TryReadNativeRichTextAsync(platform, data);

    /// <summary>What a contact apply reads back: the snapshot, its HTML, ownership and revisions.</summary>
    private static async Task<ContactFallbackSnapshot?> ReadContactFallbackAsync(IClipboard clipboard)
    {
        await using var read = await ClipboardReadScope.OpenAsync(clipboard);
        var data = read.Data;
        if (data is null)
        {
            return null;
        }
        var platform = CurrentClipboardPlatform();
        var formats = data.Formats.Select(format => format.Identifier).ToArray();
        string? html = null;
        var htmlReadable = true;
        if (HasNativeHtmlFormat(formats, platform))
        {
            try
            {
                html = await ReadNativeHtmlAsync(data, platform);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                htmlReadable = false;
            }
        }
        var origin = await ReadCapturedOriginAsync(data);
        var isRemote = origin == ClipboardOrigin.AppWritten;
        var text = await data.TryGetTextAsync();
        var imagePng = await TryReadSnapshotImagePngAsync(clipboard);
        var imageBase64 = imagePng is { Length: > 0 } ? Convert.ToBase64String(imagePng) : null;
        using var bundle = text is null ? null : ClipboardBundle.Create(text, html);
        var value = CreateLocalSnapshot(bundle, imageBase64, isRemote);
        if (value is null)
        {
            return null;
        }
        var owned = DesktopClipboardAdapter.Current.TryGetPublicationRevision(data, out _);
        long? macRevision = OperatingSystem.IsMacOS() ? await MacPasteboardTextBridge.TryReadRevisionAsync() : null;
        return new ContactFallbackSnapshot(
            value,
            html,
            htmlReadable,
            owned,
            string.Join(",", formats),
            GetClipboardSequenceNumber(),
            macRevision,
            isRemote);
    }
}

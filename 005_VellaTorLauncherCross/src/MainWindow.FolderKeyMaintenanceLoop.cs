using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Core.Sync;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.DesktopUpdate;
namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    async Task FolderKeyMaintenanceLoopAsync(string? serverUrl, string? accessToken, CancellationTokenSource? pollingLease, TaskCompletionSource? criticalDone = null)
    {
        using var cancellation = pollingLease is null
            ? null
            : CancellationTokenSource.CreateLinkedTokenSource(_folderKeyMaintenanceCts.Token, pollingLease.Token);
        var cancellationToken = cancellation?.Token ?? _folderKeyMaintenanceCts.Token;
        var publicationBinding = CaptureDeviceE2ePublicationBinding();

        bool IsMaintenanceCurrent() =>
            !cancellationToken.IsCancellationRequested && IsPublicationBindingCurrent(publicationBinding);

        Task<bool> WaitForPublicationAsync() =>
            _deviceE2ePublication.WaitPublishedAsync(publicationBinding, cancellationToken);

        if (!IsMaintenanceCurrent())
        {
            // A synchronous disconnect retracted the session before this maintenance task
            // could start. Do not hold the one-worker guard until its long poll interval.
            return;
        }
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _)
            || string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(_deviceId))
        {
            return;
        }

        // Only one holder-side fulfillment worker may exist at a time.
        long maintenanceOwner;
        while (true)
        {
            lock (_folderKeyMaintenanceGate)
            {
                if (!_folderKeyMaintInProgress)
                {
                    _folderKeyMaintInProgress = true;
                    maintenanceOwner = ++_folderKeyMaintenanceOwnerSequence;
                    _folderKeyMaintenanceOwner = maintenanceOwner;
                    break;
                }
            }

            if (criticalDone is null)
            {
                return;
            }

            try { await Task.Delay(100, cancellationToken); }
            catch (OperationCanceledException)
            {
                criticalDone.TrySetResult();
                return;
            }

            if (!IsMaintenanceCurrent())
            {
                criticalDone.TrySetResult();
                return;
            }
        }

        // Recheck after taking the worker slot: the session may have been retracted meanwhile.
        try
        {
            if (!IsMaintenanceCurrent())
            {
                return;
            }

            if (_folderKeyStore is null)
            {
                _folderKeyStore = FolderKeyStore.Create();
            }
            if (!IsMaintenanceCurrent())
            {
                return;
            }
            // Route folder titles before any folder-key grant can import and wake navigation.
            ReportPendingFolderKeyImportsOnce();
            // One pair per maintenance session: generating a key per cycle would churn
            // the published key, and a cycle racing the login publish could store a
            // random key that never matches what the server holds.
            var pair = RunOwnKeyOperation("device-e2e-keypair", () => _folderKeyStore.GetOrCreateDeviceKeyPair());
            try {
            if (!IsMaintenanceCurrent())
            {
                return;
            }
            // Generous timeout: a member's bundle can be several hundred KB on a slow
            // link, which would abort under the client's short default mid-cycle and
            // leave folders stuck on that member's blob until the next cycle window.
            using var http = CreateRelayClient(accessToken, RelayRequestTimeout);

            // Steady state follows presence, not a timer. An unchanged snapshot that is
            // already published is not sent again.
            if (!_deviceE2ePublication.IsPublishedFor(publicationBinding)
                && !await _deviceE2ePublication.EnsurePublishedAsync(
                        publicationBinding,
                        async ct =>
                        {
                            // Resource revisions are durable key-management authority. Missing
                            // protected-store state is not authority to publish a synthetic
                            // absence over the grant inbox: without a verified lane the device key is
                            // registered alone (no folder scopes), so key holders can wrap to it.
                            if (!_folderKeyStore.HasVerifiedRecipientLane)
                            {
                                return await EnsureRegisteredAccountDeviceAsync(http, pair, ct);
                            }
                            var folderIds = _folderKeyStore.ReadAuthoritativeFolderIds();
                            if (!IsPublicationBindingCurrent(publicationBinding))
                            {
                                return true;
                            }
                            return await http.PostAsJsonAsync(
                                $"{serverUrl}/me/device-e2e-key",
                                new DevicePublicKeyAuthority(
                                    pair.ExportPublicKeyBase64(),
                                    folderIds
                                        .Select(CaptureDeviceE2ePublicationBinding().Scope)
                                        .ToArray()),
                                ct)
                                .ConfigureAwait(false) is { IsSuccessStatusCode: true };
                        },
                        CaptureDeviceE2ePublicationBinding,
                        IsMaintenanceCurrent,
                        cancellationToken)
                && !IsMaintenanceCurrent())
            {
                return;
            }

            // The published key and the discovery list are a two-step read. Senders waiting
            // for the first repair are released only once publication is confirmed.
            if (criticalDone is not null)
            {
                if (!await WaitForPublicationAsync())
                {
                    return;
                }
                criticalDone.TrySetResult();
            }
            // With the device key published, a folder whose first content-encryption enable was
            // put off or failed catches up.
            if (!await EnableSatelliteFolderContentE2eForActiveDevicesAsync()) return;
            foreach (var folder in _folders.ToList())
            {
                var folderId = (folder.FolderId ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(folderId))
                {
                    continue;
                }

                var stored = _folderKeyStore.ReadFolderKey(folderId);
                var pendingRecipient = stored.IsFailure && _folderKeyStore.IsFolderRecipientPending(
                    _verifiedUserId ?? "",
                    serverUrl,
                    _deviceId,
                    folderId);
                if (stored.IsFailure && !pendingRecipient)
                {
                    DiagLog.Warn(
                        "E2E",
                        $"folder-key maintenance paused for {folderId}: protected store {stored.State}");
                    continue;
                }
                if (stored.State == SecureStoreState.Found)
                {
                    // The key is already installed. A stale unavailable/missing marker must not
                    // keep retrying grant recovery or present a still-readonly folder as bad.
                    _pendingFolderKeys.Clear(folderId);
                    EndFolderKeyWait(folderId);
                    await TryAckHeldFolderKeyAsync(
                        http,
                        serverUrl,
                        folderId,
                        1,
                        publicationBinding,
                        cancellationToken,
                        IsMaintenanceCurrent);
                    if (!IsMaintenanceCurrent()) return;
                    continue;
                }
                var keyVersion = 1;
                var recoveryScope = publicationBinding.Scope(folderId);
                try
                {
                    if (!_folderKeyRecovery.ShouldAttemptPoll(
                            recoveryScope,
                            keyVersion,
                            DateTimeOffset.UtcNow))
                    {
                        continue;
                    }
                    var fetchStarted = Stopwatch.StartNew();

                    // Authenticated membership precedes the ciphertext hint. A removed
                    // device must not see or hold an envelope, while an unavailable
                    // identity service must not permit one.
                    if (_folderKeyStore.HasVerifiedRecipientLane)
                    {
                        using var membership = await http.GetAsync(
                            $"{serverUrl}/folders/{Uri.EscapeDataString(folderId)}/members",
                            cancellationToken);
                        if (!IsMaintenanceCurrent() || !membership.IsSuccessStatusCode)
                        {
                            continue;
                        }
                        var current = await membership.Content.ReadFromJsonAsync<FolderMembersResponse>(cancellationToken);
                        if (!IsMaintenanceCurrent()
                            || current is null
                            || !current.Members.Any(m =>
                                string.Equals(m.DeviceId, _deviceId, StringComparison.Ordinal)
                                && m.IsCurrentAccountAuthorityMember))
                        {
                            continue;
                        }
                    }
                    var resp = await http.GetAsync(
                        $"{serverUrl}/me/folder-key-envelope?folderId=" + Uri.EscapeDataString(folderId),
                        cancellationToken);
                    if (!IsMaintenanceCurrent())
                    {
                        return;
                    }
                    // No cached key and no envelope ⇒ readonly banner stays.
                    // One 204 is normal while a valid held grant waits; continue watching
                    // without completing the metadata wait or repeating the old notice.
                    if (resp.StatusCode == System.Net.HttpStatusCode.NoContent)
                    {
                        var lastStatus = _lastStatusByFolder.TryGetValue(folderId, out var recordedStatus)
                            ? recordedStatus
                            : null;
                        switch (_folderKeyOfferWatch.ObserveNoEnvelope(folderId, DateTimeOffset.UtcNow, lastStatus))
                        {
                            case FolderKeyOfferWatch.Observation.FirstNoEnvelope:
                                DiagLog.Warn("E2E", $"no folder key envelope offered yet for {folderId}; waiting for a key holder");
                                break;
                            case FolderKeyOfferWatch.Observation.NeverOfferedReported:
                                DiagLog.Warn("E2E", $"folder key never offered for {folderId} after {FolderKeyOfferWatch.DefaultThreshold.TotalMinutes:0} min; reported");
                                break;
                        }
                        continue;
                    }
                    if (!resp.IsSuccessStatusCode) continue;
                    EndFolderKeyWait(folderId);

                    var body = await resp.Content.ReadAsStringAsync(cancellationToken);
                    using var doc = JsonDocument.Parse(body);
                    if (!IsMaintenanceCurrent()) return;
                    var root = doc.RootElement;
                    var ephemeral = root.TryGetProperty("ephemeralPublicKey", out var ephEl) ? ephEl.GetString() : null;
                    var ciphertext = root.TryGetProperty("ciphertext", out var ctEl) ? ctEl.GetString() : null;
                    var nonce = root.TryGetProperty("nonce", out var nonceEl) ? nonceEl.GetString() : null;
                    var envelopeFingerprint = root.TryGetProperty("envelopeFingerprint", out var envelopeEl)
                        ? envelopeEl.GetString()
                        : null;
                    keyVersion = root.TryGetProperty("keyVersion", out var vEl) && vEl.ValueKind == JsonValueKind.Number
                        ? vEl.GetInt32()
                        : 1;
                    if (string.IsNullOrWhiteSpace(ephemeral)
                        || string.IsNullOrWhiteSpace(ciphertext)
                        || string.IsNullOrWhiteSpace(nonce)) continue;

                    var folderKey = FolderKeyEnvelope.Unwrap(
                        new FolderKeyEnvelope.Sealed(ephemeral!, ciphertext!, nonce!),
                        pair,
                        folderId,
                        keyVersion,
                        _deviceId);
                    if (!IsMaintenanceCurrent()) return;

                    // Async fulfill/grant requires the same fail-closed rule as the
                    // synchronous publish handoff: without proof of a populated
                    // protected store, serializing the sealed key would silently
                    // downgrade into cleartext plugin storage.
                    try
                    {
                        if (_folderKeyStore.HasVerifiedRecipientLane)
                        {
                            if (envelopeFingerprint is null ||
                                !_folderKeyStore.ImportFolderRecipient(
                                    _verifiedUserId ?? "",
                                    serverUrl,
                                    _deviceId,
                                    folderId,
                                    keyVersion,
                                    ephemeral,
                                    ciphertext,
                                    nonce,
                                    envelopeFingerprint))
                            {
                                throw new SecureStoreException(SecureStoreState.Unavailable);
                            }
                        }
                        else
                        {
                            _folderKeyStore.StoreFolderKey(folderId, folderKey);
                        }
                    }
                    catch (Exception storeEx)
                    {
                        if (!IsMaintenanceCurrent()) return;
                        // No ACK and no cached state, so the grant stays unconsumed and
                        // the next maintenance cycle retries once the store recovers.
                        DiagLog.Warn("E2E", $"could not store folder key for {folderId}: {storeEx.Message}");
                        Telemetry.CaptureNotice(
                            $"The protected store refused the folder key for folder {folderId} " +
                            $"(keyVersion={keyVersion}, {storeEx.GetType().Name}). The envelope was valid; " +
                            "nothing in this folder can be decrypted here until key access is restored. " +
                            "No re-grant was requested and no recovery attempt was spent.",
                            "folder-key-grant",
                            "folder-key-store-unavailable",
                            storeEx.GetType().Name);
                        // Surfaced to the account's own UI rather than stranding the folder
                        // name. The key itself was not consumed.
                        _pendingFolderKeys.Record(
                            folderId,
                            FolderKeyImportOutcome.StoreUnavailable,
                            DateTimeOffset.UtcNow);
                        continue;
                    }
                    if (!IsMaintenanceCurrent()) return;

                    // Hand the now-verified key back to the account that owns the generation.
                    // Never call StoreSecret from this download worker: a newer account may
                    // already own the plugin-storage writer, and Avalonia completion would then
                    // relabel this stale callback.
                    WriteGlobalFolderKeyHandoff(folderId, folderKey);
                    if (!IsMaintenanceCurrent()) return;

                    // Acknowledge only after the store confirms durable retention.
                    var readBack = _folderKeyStore.ReadFolderKey(folderId);
                    if (readBack.State != SecureStoreState.Found)
                    {
                        DiagLog.Warn("E2E", $"folder key for {folderId} did not survive a read-back ({readBack.State}); not acknowledging");
                        Telemetry.CaptureNotice(
                            $"Folder key for {folderId} could not be stored durably; acknowledgement withheld.",
                            "folder-key-grant",
                            "folder-key-store-readback-failed");
                        continue;
                    }

                    if (!IsMaintenanceCurrent()) return;
                    _folderKeyRecovery.Clear(recoveryScope, keyVersion);
                    _pendingFolderKeys.Clear(folderId);
                    if (!IsMaintenanceCurrent()) return;
                    // This identity-bound ACK lets the holder advance its grant-offer
                    // watermark and stop re-publishing only this generation.
                    var ackVersion = keyVersion;
                    await TryAckFolderKeyEnvelopeAsync(
                        http,
                        serverUrl,
                        folderId,
                        ackVersion,
                        envelopeFingerprint,
                        publicationBinding,
                        cancellationToken,
                        IsMaintenanceCurrent);
                    if (!IsMaintenanceCurrent()) return;
                    DiagLog.Ok(
                        "E2E",
                        $"imported folder key for {folderId} via account key channel (keyVersion={keyVersion}, " +
                        $"{fetchStarted.ElapsedMilliseconds}ms fetched->imported)");
                }
                catch (Exception ex) when (IsTransientNetworkError(ex))
                {
                    // Ordinary loss of reachability. The next cycle retries; no recovery
                    // state, grant request, or bounded recovery attempt is involved.
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    // This failure can also be caused by a corrupted local key or unrelated
                    // relay behavior, so recovery intentionally stays bounded and reported.
                    if (!IsMaintenanceCurrent()) return;
                    _deviceE2ePublication.Invalidate();
                    if (!IsMaintenanceCurrent()) return;
                    var ownFingerprint =
                        FolderKeyGrantIdentity.FingerprintPublicKey(pair.ExportPublicKeyBase64());
                    if (!IsMaintenanceCurrent()) return;
                    if (_folderKeyRecovery.ShouldReport(recoveryScope, keyVersion, ownFingerprint))
                    {
                        if (!IsMaintenanceCurrent()) return;
                        DiagLog.Warn(
                            "E2E",
                            $"folder key for {folderId} failed to authenticate (keyVersion={keyVersion}); " +
                            "republishing this device's public key to request a re-grant");
                        Telemetry.CaptureNotice(
                            $"Folder-key envelope failed authentication for folder {folderId} " +
                            $"(keyVersion={keyVersion}, recipientKeyFingerprint={ownFingerprint[..Math.Min(16, ownFingerprint.Length)]}). " +
                            "Republishing device public key to request a re-grant.",
                            "folder-key-grant",
                            "folder-key-envelope-auth-failed",
                            ex.GetType().Name);
                    }

                    if (!IsMaintenanceCurrent()) return;
                    // Self-heal: ask existing peers to re-grant. A holder republishes on its
                    // next member snapshot, and the fetch above retries the next cycle, so
                    // the re-grant lands within one maintenance interval. This is the
                    // single path covering both a local failure and a stale peer inbox
                    // envelope. The corrupted cipher is never decrypted or re-served.
                    if (_folderKeyRecovery.ShouldAttemptRecovery(
                            recoveryScope,
                            keyVersion,
                            ownFingerprint,
                            DateTimeOffset.UtcNow))
                    {
                        await RearmFolderKeyEnvelopeAsync(
                            http,
                            serverUrl,
                            folderId,
                            keyVersion,
                            cancellationToken,
                            IsMaintenanceCurrent);
                        if (!IsMaintenanceCurrent()) return;
                        if (_folderKeyRecovery.IsRecoveryTerminal(recoveryScope, keyVersion))
                        {
                            DiagLog.Warn(
                                "E2E",
                                $"folder key for {folderId} could not be recovered after {3} re-grants " +
                                $"under the same device key (keyVersion={keyVersion}); giving up until this device's key pair changes");
                            Telemetry.CaptureNotice(
                                $"Folder-key recovery exhausted for folder {folderId} " +
                                $"(keyVersion={keyVersion}, recipientKeyFingerprint={ownFingerprint[..Math.Min(16, ownFingerprint.Length)]}) after " +
                                $"{3} re-grants. This device's private key does not match its published public key; " +
                                "a re-grant cannot resolve it.",
                                "folder-key-grant",
                                "folder-key-recovery-exhausted");
                        }
                    }
                }
                catch (Exception ex)
                {
                    DiagLog.Warn("E2E", $"folder-key fetch for {folderId} failed: {ex.Message}");
                }
            }

            // 2) Fulfill MY pending grants: for each folder I can hold the key for, find
            //    members whose key I don't have yet (offers replace by recipient), wrap
            //    the key for each, and PUT the envelopes. This is what delivers keys
            //    to devices that could not send encryption handoffs themselves —
            //    including chrome-extension devices registered through account auth.
            try
            {
                var inbox = await http.GetAsync(
                    $"{serverUrl}/me/folder-key/pending-grants",
                    cancellationToken);
                if (!IsMaintenanceCurrent()) return;
                if (inbox.IsSuccessStatusCode)
                {
                    var body = await inbox.Content.ReadAsStringAsync(cancellationToken);
                    using var doc = JsonDocument.Parse(body);
                    if (!IsMaintenanceCurrent()) return;
                    var rootEl = doc.RootElement;
                    var version =
                        rootEl.TryGetProperty("keyVersion", out var vEl) &&
                        vEl.ValueKind == JsonValueKind.Number
                            ? vEl.GetInt32()
                            : 1;
                    if (version <= 0)
                    {
                        version = 1;
                    }

                    // Decrypt my own folder keys lazily per folder as recipients appear.
                    if (rootEl.TryGetProperty("grants", out var grantsEl) && grantsEl.ValueKind == JsonValueKind.Array)
                    {
                        var byFolder = new Dictionary<string, List<(string Deviceid, string E2e)>>(StringComparer.Ordinal);
                        foreach (var g in grantsEl.EnumerateArray())
                        {
                            var f = g.TryGetProperty("folderId", out var a) ? a.GetString() : null;
                            var did = g.TryGetProperty("deviceId", out var b) ? b.GetString() : null;
                            var e2e = g.TryGetProperty("e2ePublicKey", out var c) ? c.GetString() : null;
                            if (string.IsNullOrWhiteSpace(f) || string.IsNullOrWhiteSpace(did) || string.IsNullOrWhiteSpace(e2e))
                                continue;
                            if (!byFolder.TryGetValue(f!, out var list))
                                byFolder[f!] = list = new();
                            list.Add((did!, e2e!));
                        }

                        foreach (var (grantFolderId, recipients) in byFolder)
                        {
                            var folderId = grantFolderId;
                            var scopedFolderId = publicationBinding.Scope(folderId);
                            // Undecryptable lane is a protected-store state, not proof that
                            // this device lost membership. Pause grant fulfillment only.
                            var readBack = _folderKeyStore.ReadFolderKey(folderId);
                            if (readBack.IsFailure)
                            {
                                if (readBack.State == default
                                    && _folderKeyStore.IsFolderRecipientPending(
                                        _verifiedUserId ?? "",
                                        serverUrl,
                                        _deviceId,
                                        folderId))
                                {
                                    continue;
                                }
                                DiagLog.Warn(
                                    "E2E",
                                    $"folder-key grant for {folderId} paused: protected store {readBack.State}");
                                continue;
                            }
                            if (readBack.State == SecureStoreState.NotFound) continue;
                            var folderKey = readBack.Value!;

                            var payload = new List<object>();
                            var deliveries = new List<(string Deviceid, string E2ePublicKey)>();
                            var now = DateTimeOffset.UtcNow;
                            foreach (var (deviceId, e2e) in recipients)
                            {
                                if (!IsMaintenanceCurrent()) return;
                                // Suppress the act of reseal/offer itself. Membership,
                                // rotation, envelope, or key-generation changes reopen.
                                if (!_folderKeyGrantBackoff.ShouldDeliver(
                                        scopedFolderId,
                                        deviceId,
                                        version,
                                        e2e,
                                        now))
                                {
                                    continue;
                                }
                                try
                                {
                                    var sealedEnvelope = FolderKeyEnvelope.Wrap(folderKey, e2e, folderId, version, deviceId);
                                    payload.Add(new
                                    {
                                        targetDeviceId = deviceId,
                                        ephemeralPublicKey = sealedEnvelope.EphemeralPublicKeyBase64,
                                        ciphertext = sealedEnvelope.CiphertextBase64,
                                        nonce = sealedEnvelope.NonceBase64,
                                        recipientPublicKeyFingerprint =
                                            FolderKeyGrantIdentity.FingerprintPublicKey(e2e)
                                    });
                                    deliveries.Add((deviceId, e2e));
                                }
                                catch (Exception wrapEx)
                                {
                                    DiagLog.Warn("E2E", $"wrap folder key for {deviceId} failed: {wrapEx.Message}");
                                }
                            }

                            if (payload.Count == 0) continue;

                            var put = await http.PutAsJsonAsync(
                                $"{serverUrl}/me/folder-key-envelopes",
                                new { folderId, keyVersion = version, envelopes = payload },
                                cancellationToken);
                            if (!IsMaintenanceCurrent()) return;

                            if (put.IsSuccessStatusCode)
                            {
                                var threshold = 0;
                                string? repeatedDevice = null;
                                foreach (var delivery in deliveries)
                                {
                                    if (!IsMaintenanceCurrent()) return;
                                    var deliveryCount = _folderKeyGrantBackoff.MarkDelivered(
                                        scopedFolderId,
                                        delivery.Deviceid,
                                        version,
                                        delivery.E2ePublicKey,
                                        now);
                                    if (!IsMaintenanceCurrent()) return;
                                    if (deliveryCount > threshold)
                                    {
                                        threshold = deliveryCount;
                                        repeatedDevice = delivery.Deviceid;
                                    }
                                }
                                DiagLog.Ok("E2E", $"published folder key envelope for {folderId} to {payload.Count} device(s); awaiting recipient import");
                                if (repeatedDevice is not null
                                    && threshold >= 4
                                    && IsMaintenanceCurrent())
                                {
                                    var reportKey = publicationBinding.Scope(
                                        $"stall:{folderId}\u001F{repeatedDevice}\u001F{version}");
                                    if (!IsMaintenanceCurrent()) return;
                                    var firstReport = _reportedStalledFolderKeyGrants.Add(reportKey);
                                    if (!IsMaintenanceCurrent()) return;
                                    if (!firstReport)
                                    {
                                        continue;
                                    }
                                    DiagLog.Warn(
                                        "E2E",
                                        $"folder key for {folderId} re-published {threshold}× to device {repeatedDevice} with no recipient import ACK; that peer cannot decrypt this folder");
                                    Telemetry.CaptureNotice(
                                        $"Folder-key grant stalled: folder {folderId} re-published {threshold} times to device {repeatedDevice} " +
                                        $"(keyVersion={version}) with no recipient import acknowledgement. The peer holds ciphertext it cannot decrypt, " +
                                        "so the folder never converges for that device.",
                                        "folder-key-grant",
                                        "folder-key-grant-stalled");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) when (IsTransientNetworkError(ex))
            {
                // Ordinary loss of reachability; the next cycle retries.
            }
            catch (Exception ex)
            {
                DiagLog.Warn("E2E", $"folder-key grant fulfillment failed: {ex.Message}");
            }

            if (!await WaitForPublicationAsync())
            {
                return;
            }
            }
            finally {
            pair?.Dispose();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Sign-out or replacement maintenance. No alarming log.
        }
        catch (Exception ex)
        {
            DiagLog.Warn("E2E", $"folder-key maintenance error: {ex.Message}");
        }
        finally
        {
            // Senders wait for the first repair to finish, but they are not a substitute
            // for this gate. A slower transport failure, shutting-down window, or lost
            // foreground phase must not leave every future send waiting for its timeout.
            criticalDone?.TrySetResult();
            // A same-instance disconnect/sign-out clears its own bindings and may have
            // already allowed a newly authenticated account to install the next worker.
            // Only the generation that took ownership may release the guard here; a
            // stale finally block must not downgrade that newer, live maintainer.
            lock (_folderKeyMaintenanceGate)
            {
                if (_folderKeyMaintenanceOwner == maintenanceOwner)
                {
                    _folderKeyMaintInProgress = false;
                }
            }
        }
    }
}

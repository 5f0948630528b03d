/*
 * Handles the account-wide clipboard key against the relay: it confirms the canonical account id,
 * fetches and imports the key envelope wrapped for this device, acknowledges it, wraps the account
 * key for other devices waiting on a grant, and switches the account to E2E mode.
 * EnableAccountClipboardE2eAsync runs these in order: publish the device key, read the policy,
 * secure local custody of a key, publish the policy (rolling back if custody is then lost), fulfil
 * grants, then fetch and acknowledge its own envelope. Envelope handling unwraps and durably
 * imports before it acknowledges. An acknowledgement cache keyed by server, account, device, key
 * version, published device key and local key fingerprint lets repeat polls skip network work.
 * Relay calls are bounded by the maintenance timeout and wrapped in GuardClipboardOperationAsync.
 * Shared state includes _serverAccountUserId, _policy, _policyFetchedAtUtc,
 * _publishedDeviceE2ePublicKey and the long-poll flags.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Launcher-side service for Clipboard Sync (outbound) and Clipboard Push (inbound).
///
/// Clipboard W2.1 adds an opt-in account-wide E2E mode. Legacy server-decrypted
/// mode remains the default until the account is explicitly upgraded.
/// </summary>
public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Resolves the relay-confirmed account user id once and caches it in _serverAccountUserId;
    /// later calls return at once. Any failure leaves the field empty, so the next call tries
    /// again.
    /// </summary>
    private async Task EnsureAccountUserIdAsync(HttpClient client, string serverUrl)
    {
        if (!string.IsNullOrWhiteSpace(_serverAccountUserId))
            return;
        try
        {
            // The same timeout token also bounds reading the response body below, so the whole
            // exchange shares one deadline.
            using var cts = CreateMaintenanceRequestTimeout();
            using var resp = await this.GuardClipboardOperationAsync(() =>
                client.GetAsync(serverUrl + "/me/quota", cts.Token));
            if (!resp.IsSuccessStatusCode)
            {
                // The account key cannot be minted/imported without a confirmed canonical id,
                // so clipboard sync pauses. Surface it for paging, state-change only so a down
                // relay does not spam.
                LogSyncErrorThrottled($"Clipboard: relay could not confirm this account id (HTTP {(int)resp.StatusCode}); clipboard is paused.");
                // The numeric status code, as text, is the key given to the notice throttle. The
                // Reset on the success path below clears it again.
                if (_principalUnresolvedNotice.ShouldReport(((int)resp.StatusCode).ToString()))
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                        $"clipboard paused: /me/quota did not confirm the account id (HTTP {(int)resp.StatusCode})",
                        "launcher",
                        new[] { "clipboard-principal-unresolved", ((int)resp.StatusCode).ToString() });
                return;
            }
            var dto = await this.GuardClipboardOperationAsync(() => resp.Content.ReadFromJsonAsync<MeQuotaDto>(cts.Token));
            // A null body or a null UserId becomes an empty string. A successful response without
            // an id therefore neither caches anything nor resets the notice.
            var userId = (dto?.UserId ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(userId))
            {
                _serverAccountUserId = userId;
                _principalUnresolvedNotice.Reset();
            }
        }
        catch (Exception ex)
        {
            // The current-operation check runs before the exception is classified and logged.
            await RequireCurrentClipboardOperationAsync();
            // Transient relay unavailability (restart window, offline path) is an expected
            // condition, not paging material. Only a confirmed identity rejection (the HTTP
            // branch above) earns the notice.
            if (IsTransientConnectivityException(ex))
                VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("CLIPBOARD", "canonical account id unresolved (transient): " + FormatExceptionForLog(ex));
            else
                LogSyncErrorThrottled("Clipboard: could not resolve canonical account id: " + FormatExceptionForLog(ex));
        }
    }

    /// <summary>
    /// The self-fetch passes false for allowAccountMutation, which is forwarded to conflict
    /// handling. Errors are only logged by type name, but a requested maintenance cancellation is
    /// rethrown.
    /// </summary>
    private async Task AcknowledgeOwnMintedEnvelopeAsync(HttpClient client, string serverUrl, int keyVersion)
    {
        // A failure of this immediate self-fetch is deferred to upkeep, which retries it.
        try { await GuardClipboardOperationAsync(() => TryFetchAccountKeyEnvelopeAsync(client, serverUrl, keyVersion, false)); }
        catch (Exception ex) { await RequireCurrentClipboardOperationAsync(); _maintenanceCancellation.Value.ThrowIfCancellationRequested(); VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("CLIPBOARD", $"own envelope v{keyVersion} ACK deferred to upkeep: {ex.GetType().Name}"); }
    }

    /// <summary>
    /// Flow: take the cache fast path if possible, GET the envelope, validate it, then unwrap and
    /// import it (or reuse a recorded import), and finally POST the acknowledgement. Most failure
    /// paths return silently and leave the work for a later call.
    /// </summary>
    private async Task TryFetchAccountKeyEnvelopeAsync(HttpClient client, string serverUrl, int keyVersion, bool allowAccountMutation)
    {
        // Bounded by the maintenance timeout so a stalled relay cannot hold the send/poll loops.
        // The wrapped envelope is an opaque {ephemeralPublicKey, ciphertext, nonce} object;
        // unwrap via VellaTor.Core.Crypto.AccountKeyEnvelope.
        var accountId = AccountId;
        if (string.IsNullOrWhiteSpace(accountId)) return;
        // The scope is server, account and device joined by newlines. The server URL's trailing
        // slash is trimmed first, so "S" and "S/" give the same scope.
        var receiptScope = serverUrl.TrimEnd('/') + "\n" + accountId + "\n" + DeviceId;
        var localKey = _keyStore.ReadAccountKey(accountId, keyVersion);
        // The fingerprint is the uppercase hex SHA-256 of the raw stored key bytes. It is an empty
        // string when no key is stored for this version.
        var localFingerprint = localKey.State == SecureStoreState.Found
            ? Convert.ToHexString(SHA256.HashData(localKey.Value.AsSpan()))
            : string.Empty;
        // A missing key or an unavailable store clears the whole cache. A stale acknowledgement
        // then cannot short-circuit a needed re-import.
        if (!_keyStore.IsSecureStoreAvailable || localKey.State != SecureStoreState.Found)
            _envelopeAcknowledgementCache.Clear();
        // Fast path with no network request. It needs an available store, no recipient import
        // pending for this version, and a cache entry still fresh for this scope, version,
        // published device key and local key fingerprint.
        if (_keyStore.IsSecureStoreAvailable
            && !_keyStore.IsAccountRecipientPending(accountId, serverUrl, DeviceId, keyVersion)
            && _envelopeAcknowledgementCache.IsFresh(receiptScope, keyVersion, _publishedDeviceE2ePublicKey, localFingerprint, DateTimeOffset.UtcNow))
            return;
        AccountKeyEnvelopeDto dto;
        string envelopeIdentity;
        using (var cts = CreateMaintenanceRequestTimeout())
        {
            using var resp = await this.GuardClipboardOperationAsync(() =>
                client.GetAsync($"{serverUrl}/me/account-key-envelope?keyVersion={keyVersion}", cts.Token));
            if (resp.StatusCode == System.Net.HttpStatusCode.NoContent) return;   // no envelope for us (not our key, or rotated-out version)
            // Any other non-success status is dropped without logging.
            if (!resp.IsSuccessStatusCode) return;

            dto = await this.GuardClipboardOperationAsync(() =>
                resp.Content.ReadFromJsonAsync<AccountKeyEnvelopeDto>(cts.Token));
            // All envelope fields must be present, the version must match the one requested, and
            // the recipient key revision must be positive; otherwise nothing is imported or
            // acknowledged.
            if (dto is null || dto.KeyVersion != keyVersion || string.IsNullOrWhiteSpace(dto.Ciphertext)
                || string.IsNullOrWhiteSpace(dto.EphemeralPublicKey)
                || string.IsNullOrWhiteSpace(dto.Nonce)
                || string.IsNullOrWhiteSpace(dto.EnvelopeFingerprint)
                || string.IsNullOrWhiteSpace(dto.RecipientPublicKeyFingerprint)
                || dto.RecipientPublicKeyRevision <= 0)
                return;                                     // empty / mismatched → unreadable
            // The identity is the SHA-256 of the DTO's JSON form. A change in any serialized field
            // of the envelope therefore gives a different identity and defeats the cache checks
            // below.
            envelopeIdentity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(dto))));
            // The import counts as durable only when no recipient import is pending and the cache
            // recorded an import of this exact envelope for the current local key fingerprint.
            var acknowledgementIsDurablyImported = !_keyStore.IsAccountRecipientPending(accountId, serverUrl, DeviceId, keyVersion)
                && _envelopeAcknowledgementCache.IsImported(receiptScope, keyVersion, _publishedDeviceE2ePublicKey, localFingerprint, envelopeIdentity);
            // Already imported and already acknowledged: the cache timestamp is refreshed and the
            // method returns without a second POST.
            if (acknowledgementIsDurablyImported && _envelopeAcknowledgementCache.IsAcknowledged(
                receiptScope,
                keyVersion,
                _publishedDeviceE2ePublicKey,
                localFingerprint,
                envelopeIdentity))
            {
                // A second process generation still re-polls, but an already acknowledged exact
                // packet does not repeat the network pair merely to rediscover the same fact.
                _envelopeAcknowledgementCache.Acknowledged(receiptScope, keyVersion, _publishedDeviceE2ePublicKey, localFingerprint, envelopeIdentity, DateTimeOffset.UtcNow);
                return;
            }
            // Unwrap with our device key FIRST; only acknowledge an envelope we can decrypt.
            bool keyConflict = false, keyStoreRefused = false;
            // Trace after an earlier failed ack: the import was recorded but the ack was not, so
            // this call skips unwrapping and rebuilds the acknowledgement from the DTO fields,
            // then posts it again.
            var acknowledgement = acknowledgementIsDurablyImported
                ? new AccountKeyEnvelopeAcknowledgement(
                    dto.KeyVersion,
                    dto.EnvelopeFingerprint,
                    dto.RecipientPublicKeyFingerprint,
                    dto.RecipientPublicKeyRevision)
                : ImportAccountKeyEnvelopeForAcknowledgement(
                    _keyStore,
                    accountId,
                    DeviceId,
                    new AccountKeyEnvelopeImport(
                        dto.KeyVersion,
                        dto.EphemeralPublicKey,
                        dto.Ciphertext,
                        dto.Nonce,
                        dto.EnvelopeFingerprint,
                        dto.RecipientPublicKeyFingerprint,
                        dto.RecipientPublicKeyRevision),
                    out keyConflict,
                    out keyStoreRefused,
                    serverUrl);
            // A refused store marks device custody unavailable and returns before any conflict
            // handling.
            if (keyStoreRefused)
            {
                _deviceCustodyUnavailable = true;
                ReportClipboardKeyStoreUnavailable("envelope-import");
                return;
            }
            // A conflict means the stored slot holds a different key than the envelope carries.
            // Resolution is delegated, and the mutation permission is passed along.
            if (keyConflict)
            {
                await HandleAccountKeyConflictAsync(client, serverUrl, dto.KeyVersion, allowAccountMutation);
                return;
            }
            // Reached only when neither flag is set. A null acknowledgement here comes from a
            // recipient-fingerprint mismatch, a failed unwrap or a failed read-back.
            ClearAccountKeyConflictState();
            if (acknowledgement is null)
            {
                LogSyncErrorThrottled($"Clipboard: account key envelope v{dto.KeyVersion} did not pass current-identity durable import; acknowledgement withheld.");
                return;
            }
            await RequireCurrentClipboardOperationAsync();
            // The recorded fingerprint comes from the bytes actually in the store, not from the
            // envelope.
            var imported = _keyStore.ReadAccountKey(accountId, keyVersion);
            if (imported.State != SecureStoreState.Found)
                return;
            var importedFingerprint = Convert.ToHexString(SHA256.HashData(imported.Value.AsSpan()));
            // The import is recorded before the POST. A failed ack then leaves the next call on
            // the durable path, where it retries only the ack.
            _envelopeAcknowledgementCache.Imported(receiptScope, keyVersion, _publishedDeviceE2ePublicKey, importedFingerprint, envelopeIdentity);
            try
            {
                using var ackCts = CreateMaintenanceRequestTimeout();
                using var ack = await this.GuardClipboardOperationAsync(() => client.PostAsJsonAsync(
                    serverUrl + "/me/account-key-envelope/ack",
                    acknowledgement,
                    ackCts.Token));
                if (!ack.IsSuccessStatusCode)
                {
                    // Failure reports are deduplicated by a reason key such as "HTTP-503".
                    if (_envelopeAcknowledgementCache.ShouldReportFailure("HTTP-" + (int)ack.StatusCode))
                        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("CLIPBOARD", $"account key v{dto.KeyVersion} imported; exact envelope ACK pending HTTP {(int)ack.StatusCode}");
                    return;
                }
                await RequireCurrentClipboardOperationAsync();
                var afterAcknowledgement = _keyStore.ReadAccountKey(accountId, keyVersion);
                // The ack is cached only if the stored key still matches the imported fingerprint
                // after the POST. If the slot changed in between, nothing is cached and the next
                // poll checks again.
                if (afterAcknowledgement.State == SecureStoreState.Found
                    && Convert.ToHexString(SHA256.HashData(afterAcknowledgement.Value.AsSpan())) == importedFingerprint)
                    _envelopeAcknowledgementCache.Acknowledged(receiptScope, keyVersion, _publishedDeviceE2ePublicKey, Convert.ToHexString(SHA256.HashData(afterAcknowledgement.Value.AsSpan())), envelopeIdentity, DateTimeOffset.UtcNow);
                // The success line is logged only when the key was absent or different at the
                // start of this call. Repeat acks of an unchanged key stay quiet.
                if (localKey.State != SecureStoreState.Found || localFingerprint != importedFingerprint)
                    VellaTor.Launcher.Cross.Diagnostics.DiagLog.Ok("CLIPBOARD", $"durably imported and acknowledged account key v{dto.KeyVersion}");
            }
            catch (Exception exception) when (IsTransientConnectivityException(exception))
            {
                await RequireCurrentClipboardOperationAsync();
                if (_envelopeAcknowledgementCache.ShouldReportFailure("transient"))
                    VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("CLIPBOARD", $"account key v{dto.KeyVersion} imported; exact envelope ACK will retry");
            }
            return;
        }
    }

    /// <summary>
    /// Convenience overload that drops the conflict flag. With no serverUrl, a store that has a
    /// verified recipient lane always yields null.
    /// </summary>
    internal static AccountKeyEnvelopeAcknowledgement? ImportAccountKeyEnvelopeForAcknowledgement(
        FolderKeyStore keyStore,
        string accountId,
        string deviceId,
        AccountKeyEnvelopeImport envelope)
        => ImportAccountKeyEnvelopeForAcknowledgement(keyStore, accountId, deviceId, envelope, out _);

    internal static AccountKeyEnvelopeAcknowledgement? ImportAccountKeyEnvelopeForAcknowledgement(
        FolderKeyStore keyStore,
        string accountId,
        string deviceId,
        AccountKeyEnvelopeImport envelope,
        out bool keyConflict,
        string? serverUrl = null)
        => ImportAccountKeyEnvelopeForAcknowledgement(
            keyStore,
            accountId,
            deviceId,
            envelope,
            out keyConflict,
            out _,
            serverUrl);

    /// <summary>
    /// Outputs are exclusive: an acknowledgement on success, or null with at most one flag set.
    /// Null with neither flag set means the envelope is not for this device's key or cannot be
    /// decrypted or confirmed.
    /// </summary>
    internal static AccountKeyEnvelopeAcknowledgement? ImportAccountKeyEnvelopeForAcknowledgement(
        FolderKeyStore keyStore,
        string accountId,
        string deviceId,
        AccountKeyEnvelopeImport envelope,
        out bool keyConflict,
        out bool storeRefused,
        string? serverUrl)
    {
        keyConflict = false;
        storeRefused = false;
        try
        {
            using var keyPair = keyStore.GetOrCreateDeviceKeyPair();
            // The envelope must be addressed to this device's current public key. A mismatch
            // returns null without setting either flag.
            var localFingerprint = FolderKeyGrantIdentity.FingerprintPublicKey(keyPair.ExportPublicKeyBase64());
            if (!FolderKeyGrantIdentity.FingerprintsMatch(localFingerprint, envelope.RecipientPublicKeyFingerprint))
                return null;

            // Unwrapping binds the account id, key version and device id. A CryptographicException
            // from a wrong binding or tampered data is caught below and returns null.
            var key = AccountKeyEnvelope.Unwrap(
                new AccountKeyEnvelope.Sealed(envelope.EphemeralPublicKey, envelope.Ciphertext, envelope.Nonce),
                keyPair, accountId, envelope.KeyVersion, deviceId);

            // An existing slot is kept on an exact content match; a divergent key is a conflict.
            var existing = keyStore.ReadAccountKey(accountId, envelope.KeyVersion);
            // A fixed-time comparison avoids leaking through timing how much of the key matches. A
            // matching existing key falls through without writing.
            if (existing.State == SecureStoreState.Found &&
                !CryptographicOperations.FixedTimeEquals(existing.Value.AsSpan(), key.AsSpan()))
            {
                keyConflict = true;
                return null;
            }
            // With a verified recipient lane, the store imports the whole envelope for this
            // server. Otherwise the key is written directly, and only into an empty slot.
            if (keyStore.HasVerifiedRecipientLane)
            {
                if (serverUrl is null
                    || !keyStore.ImportAccountRecipient(accountId, serverUrl, deviceId, envelope))
                    return null;
            }
            else
            {
                // A failed read of the existing slot is treated as a refusing store rather than an
                // empty one.
                if (existing.IsFailure)
                {
                    storeRefused = true;
                    return null;
                }
                if (existing.State == SecureStoreState.NotFound)
                    keyStore.StoreAccountKey(accountId, envelope.KeyVersion, key);
            }

            // Reading back proves the store now holds exactly the unwrapped key before anything is
            // acknowledged.
            var storedKey = keyStore.TryGetAccountKey(accountId, envelope.KeyVersion);
            if (storedKey is null || !CryptographicOperations.FixedTimeEquals(key.AsSpan(), storedKey.AsSpan()))
                return null;

            return new AccountKeyEnvelopeAcknowledgement(
                envelope.KeyVersion,
                envelope.EnvelopeFingerprint,
                envelope.RecipientPublicKeyFingerprint,
                envelope.RecipientPublicKeyRevision);
        }
        catch (SecureStoreException exception) when (exception.IsSlotConflict)
        {
            keyConflict = true;
            return null;
        }
        catch (SecureStoreException)
        {
            storeRefused = true;
            return null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Fetches devices waiting for the account key, wraps the current key version to each one, and
    /// uploads all envelopes in a single PUT.
    /// </summary>
    private async Task FulfillPendingGrantsAsync(HttpClient client, string serverUrl)
    {
        var accountId = AccountId;
        if (string.IsNullOrWhiteSpace(accountId)) return;
        using var getCts = CreateMaintenanceRequestTimeout();
        using var resp = await this.GuardClipboardOperationAsync(() =>
            client.GetAsync(serverUrl + "/me/account-key-grants/pending", getCts.Token));
        if (!resp.IsSuccessStatusCode) return;
        var grants = await this.GuardClipboardOperationAsync(() => resp.Content.ReadFromJsonAsync<PendingGrantsDto>(getCts.Token));
        // A null body, a null device list or an empty list ends the call with no PUT.
        if (grants is null || grants.Devices is null or { Count: 0 }) return;

        var keyRead = _keyStore.ReadAccountKey(accountId, grants.KeyVersion);
        // Without the granted version stored locally there is nothing to wrap. Read failures are
        // reported, and a corrupt slot gets its own reason text.
        if (keyRead.State != SecureStoreState.Found)
        {
            if (keyRead.IsFailure)
                ReportClipboardKeyStoreUnavailable(keyRead.State == SecureStoreState.Corrupt ? "grant-corrupt" : "grant");
            return;
        }
        var key = keyRead.Value;
        var envelopes = new List<object>();
        foreach (var device in grants.Devices)
        {
            // Devices missing an id or a public key are skipped without logging.
            if (!string.IsNullOrWhiteSpace(device.DeviceId) && !string.IsNullOrWhiteSpace(device.E2ePublicKey))
            {
                try
                {
                    var fingerprint = FolderKeyGrantIdentity.FingerprintPublicKey(device.E2ePublicKey);
                    // The advertised public key must hash to the advertised fingerprint and carry
                    // a positive revision. Otherwise the device is skipped, so nothing is wrapped
                    // to an unconfirmed key.
                    if (!FolderKeyGrantIdentity.FingerprintsMatch(fingerprint, device.RecipientPublicKeyFingerprint)
                        || device.RecipientPublicKeyRevision <= 0)
                    {
                        LogSyncErrorThrottled("Clipboard: pending grant identity changed for device " + device.DeviceId + "; refreshing before wrap.");
                        continue;
                    }
                    var sealed_ = AccountKeyEnvelope.Wrap(key, device.E2ePublicKey, accountId, grants.KeyVersion, device.DeviceId);
                    // The anonymous type's property names become the JSON field names sent to the
                    // relay.
                    envelopes.Add(new { targetDeviceId = device.DeviceId, ephemeralPublicKey = sealed_.EphemeralPublicKeyBase64, ciphertext = sealed_.CiphertextBase64, nonce = sealed_.NonceBase64, recipientPublicKeyFingerprint = fingerprint, recipientPublicKeyRevision = device.RecipientPublicKeyRevision });
                }
                catch (Exception ex) { await RequireCurrentClipboardOperationAsync(); LogSyncErrorThrottled("Clipboard: failed to wrap account key for device " + device.DeviceId + ": " + FormatExceptionForLog(ex)); }
            }
        }
        if (envelopes.Count == 0) return;
        using var putCts = CreateMaintenanceRequestTimeout();
        using var put = await this.GuardClipboardOperationAsync(() => client.PutAsJsonAsync(serverUrl + "/me/account-key-envelopes", new { keyVersion = grants.KeyVersion, envelopes }, putCts.Token));
        // A non-success PUT is ignored; the grants remain pending on the relay for a later pass.
        if (put.IsSuccessStatusCode) VellaTor.Launcher.Cross.Diagnostics.DiagLog.Ok("CLIPBOARD", $"wrapped account key v{grants.KeyVersion} to {envelopes.Count} device(s)");
    }

    /// <summary>
    /// Outcomes in order: pre-check fails gives NotAttempted; server refuses gives ServerRejected;
    /// post-check passes gives Committed; otherwise a rollback gives RolledBack or RollbackFailed.
    /// Only Committed reports success.
    /// </summary>
    internal static async Task<ClipboardPolicyMutationOutcome> ExecutePolicyMutationWithCustodyAsync(
        Func<bool> confirmLocalCustody,
        Func<Task<bool>> mutateServer,
        Func<bool> confirmPostMutationCustody,
        Func<Task<bool>> rollbackServer)
    {
        ArgumentNullException.ThrowIfNull(confirmLocalCustody);
        ArgumentNullException.ThrowIfNull(mutateServer);
        ArgumentNullException.ThrowIfNull(confirmPostMutationCustody);
        ArgumentNullException.ThrowIfNull(rollbackServer);

        if (!confirmLocalCustody())
            return new ClipboardPolicyMutationOutcome(ClipboardPolicyMutationState.NotAttempted, false);
        if (!await mutateServer().ConfigureAwait(false))
            return new ClipboardPolicyMutationOutcome(ClipboardPolicyMutationState.ServerRejected, false);
        if (confirmPostMutationCustody())
            return new ClipboardPolicyMutationOutcome(ClipboardPolicyMutationState.Committed, true);
        return await rollbackServer().ConfigureAwait(false)
            ? new ClipboardPolicyMutationOutcome(ClipboardPolicyMutationState.RolledBack, false)
            : new ClipboardPolicyMutationOutcome(ClipboardPolicyMutationState.RollbackFailed, false);
    }

    /// <summary>
    /// Returns true only when the key for this account and version is found. A null store, a blank
    /// id or a non-positive version is rejected, and store failures are reported.
    /// </summary>
    private bool TryConfirmAccountKeyCustody(string accountId, int keyVersion)
    {
        RequireCurrentClipboardOperation();
        if (_keyStore is null || string.IsNullOrWhiteSpace(accountId) || keyVersion <= 0)
            return false;
        try
        {
            var state = _keyStore.ReadAccountKey(accountId, keyVersion);
            if (state.State == SecureStoreState.Found)
                return true;
            if (state.IsFailure)
                ReportClipboardKeyStoreUnavailable("policy-mutation");
            return false;
        }
        catch (SecureStoreException)
        {
            ReportClipboardKeyStoreUnavailable("policy-mutation");
            return false;
        }
    }

    /// <summary>
    /// The new version must be positive and above the previous one; for example, previous 3 allows
    /// 4 but rejects 3. A key already in the slot counts as success.
    /// </summary>
    private bool TryPrepareFreshAccountKeyCustody(
        string accountId,
        int keyVersion,
        int previousVersion,
        Action<AccountKey>? onMinted = null)
    {
        RequireCurrentClipboardOperation();
        if (_keyStore is null || string.IsNullOrWhiteSpace(accountId) || keyVersion <= 0 || keyVersion <= previousVersion)
            return false;
        try
        {
            var existing = _keyStore.ReadAccountKey(accountId, keyVersion);
            if (existing.State == SecureStoreState.Found)
                return true;
            // Any state other than NotFound, such as a failure or corruption, is reported and
            // never minted over.
            if (existing.State != SecureStoreState.NotFound)
            {
                ReportClipboardKeyStoreUnavailable("fresh-policy-mutation");
                return false;
            }
            // Without a callback the store mints the key itself. With one, the key is generated
            // here, stored, and only then handed to the callback.
            if (onMinted is null)
                _keyStore.GetOrCreateAccountKey(accountId, keyVersion);
            else
            {
                var account = AccountKey.Generate();
                try
                {
                    _keyStore.StoreAccountKey(accountId, keyVersion, account);
                    onMinted(account);
                }
                catch (SecureStoreException exception) when (exception.IsSlotConflict)
                {
                    // Another writer won; the confirmation below decides whether its
                    // now-readable cell is acceptable. A decode/read failure still fails closed.
                }
            }
            // The final answer always comes from re-reading the store, whichever path wrote the
            // key.
            return TryConfirmAccountKeyCustody(accountId, keyVersion);
        }
        catch (SecureStoreException)
        {
            ReportClipboardKeyStoreUnavailable("fresh-policy-mutation");
            return false;
        }
    }

    /// <summary>
    /// Posts enabled=false. It succeeds only when the response parses and reports E2E disabled, and
    /// then that policy is cached.
    /// </summary>
    private async Task<bool> RollBackClipboardEnableAsync(HttpClient client, string serverUrl, CancellationToken cancellationToken)
    {
        try
        {
            using var rollback = await this.GuardClipboardOperationAsync(() =>
                    client.PostAsJsonAsync(serverUrl + "/me/clipboard-e2e", new { enabled = false }, cancellationToken))
                .ConfigureAwait(false);
            if (!rollback.IsSuccessStatusCode)
                return false;
            var policy = await this.GuardClipboardOperationAsync(() =>
                rollback.Content.ReadFromJsonAsync<ClipboardE2ePolicyDto>(cancellationToken)).ConfigureAwait(false);
            if (policy is null || policy.ClipboardE2eEnabled)
                return false;
            _policy = policy;
            _policyFetchedAtUtc = DateTime.UtcNow;
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            await RequireCurrentClipboardOperationAsync();
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("CLIPBOARD", "clipboard E2E rollback failed: " + FormatExceptionForLog(ex));
            return false;
        }
    }

    /// <summary>
    /// Clipboard W2.1: enable account-wide sync-clipboard E2E (user-initiated). One account key
    /// is wrapped to each of the user's registered devices.
    /// </summary>
    public async Task<bool> EnableAccountClipboardE2eAsync()
    {
        // The operation scope lasts for the whole method and is disposed when it returns.
        using var operationScope = BeginClipboardOperation(
            allowAccountE2eMutation: false,
            readingTimeoutOverride: null,
            waitOverride: null);
        await CurrentClipboardOperation.AdmitAsync();
        if (!E2eActive) return false;            // no live secure keyring to store the key safely
        var serverUrl = ServerUrl;
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _)) return false;

        var session = await this.GuardClipboardOperationAsync(() => ResolveClipboardAccountSessionAsync(serverUrl));
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken)) return false;

        // The effective device id is resolved before any key work, because envelopes are bound to
        // it.
        _effectiveDeviceId = await ClipboardStorageAsync(() => ResolveEffectiveDeviceId());
        using var client = _httpClientFactoryForQa?.Invoke() ?? CreateClipboardHttpClient();
        ApplyClipboardHeaders(client, session.AccessToken);

        // A genuine key outage is not swallowed: it must be visible to the user instead of
        // silently producing a device-only key.
        var deviceKeyFailed = false;
        // Only a SecureStoreException is turned into a reported failure; other exceptions
        // propagate.
        try
        {
            await CurrentClipboardOperation.RunBackgroundAsync(async () =>
            {
                _keyStore.GetOrCreateDeviceKeyPair();
                _publishedDeviceE2ePublicKey = _keyStore.GetOrCreateDeviceKeyPair().ExportPublicKeyBase64();
                await EnsureDeviceE2eKeyPublishedAsync(client, serverUrl);   // await-ordering: have to be registered
            });                                                 // before anything can wrap to us
        }
        catch (SecureStoreException)
        {
            deviceKeyFailed = true;
        }
        if (deviceKeyFailed)
        {
            await RequireCurrentClipboardOperationAsync();
            ReportClipboardKeyStoreUnavailable("enable-device-key");
            return false;
        }

        var currentPolicy = await this.GuardClipboardOperationAsync(() => ReadPolicyAsync(client, serverUrl));
        if (currentPolicy is null || string.IsNullOrWhiteSpace(AccountId)) return false;
        // Candidate version examples: disabled at v2 gives 3; disabled at v0 gives Math.Max(1, 1)
        // = 1.
        var candidateVersion = currentPolicy.ClipboardE2eEnabled
            ? currentPolicy.KeyVersion
            : Math.Max(1, currentPolicy.KeyVersion + 1);
        ClipboardE2ePolicyDto acceptedPolicy = null;
        // The closures share acceptedPolicy. The post-mutation check uses the version the server
        // returned, or the candidate version if the server returned none.
        var outcome = await CurrentClipboardOperation.RunBackgroundAsync(async () => await ExecutePolicyMutationWithCustodyAsync(
            () => TryPrepareFreshAccountKeyCustody(AccountId, candidateVersion, currentPolicy.KeyVersion),
            async () =>
            {
                acceptedPolicy = await PublishPolicyMutationAsync(client, serverUrl, true, currentPolicy.KeyVersion);
                return acceptedPolicy is not null;
            },
            () => TryConfirmAccountKeyCustody(AccountId, acceptedPolicy?.KeyVersion ?? candidateVersion),
            () => RollBackClipboardEnableAsync(client, serverUrl, CancellationToken.None))).ConfigureAwait(false);
        // Only a commit with a returned policy replaces the cached policy outright.
        if (outcome.State == ClipboardPolicyMutationState.Committed && acceptedPolicy is not null)
        {
            _policy = acceptedPolicy;
            _policyFetchedAtUtc = DateTime.UtcNow;
        }
        else if (outcome.State == ClipboardPolicyMutationState.RollbackFailed && acceptedPolicy is not null)
        {
            // Fail closed on an unconfirmed rollback: the server may retain enabled=true, so use
            // the custody candidate's single epoch.
            _policy = acceptedPolicy with
            {
                ClipboardE2eEnabled = true,
                KeyVersion = Math.Max(acceptedPolicy.KeyVersion, candidateVersion)
            };
            _policyFetchedAtUtc = DateTime.UtcNow;
            ReportClipboardKeyStoreUnavailable("enable-rollback");
        }
        else if (outcome.State == ClipboardPolicyMutationState.RollbackFailed)
        {
            // With no server response, an enabled policy at the candidate version is assumed
            // locally.
            _policy = new ClipboardE2ePolicyDto(true, false, candidateVersion);
            _policyFetchedAtUtc = DateTime.UtcNow;
            ReportClipboardKeyStoreUnavailable("enable-rollback-unknown-response");
        }
        // NotAttempted, ServerRejected, RolledBack and RollbackFailed all end here with false.
        if (!outcome.Succeeded || acceptedPolicy is null)
            return false;
        // Grants are wrapped only after the commit, then this device fetches and acknowledges its
        // own envelope.
        await CurrentClipboardOperation.RunBackgroundAsync(() => FulfillPendingGrantsAsync(client, serverUrl));  // wrap our key to any other registered devices
        await AcknowledgeOwnMintedEnvelopeAsync(client, serverUrl, acceptedPolicy.KeyVersion);
        _log($"Clipboard E2E enabled (key v{acceptedPolicy.KeyVersion}).");
        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Ok("CLIPBOARD", $"enabled clipboard E2E v{acceptedPolicy.KeyVersion}");
        return true;
    }
    /// <summary>
    /// Test hooks: one allows long polling, the other reads the waiting flag with a volatile read.
    /// </summary>
    internal void EnableLongPollForQa() => _longPollAllowed = true;
    internal bool IsLongPollWaitingForQa => Volatile.Read(ref _longPollWaiting) == 1;

    /// <summary>
    /// Returns true when a long poll on the same server is waiting and has not woken, is within
    /// LongPollWait plus 5 seconds, and the last latest-poll ran within the safety interval. A long
    /// poll for another server, or one that has run too long, has its wake cancelled and returns
    /// false.
    /// </summary>
    private bool ShouldLeaveLatestPollToLongPoll(string serverUrl)
    {
        if (Volatile.Read(ref _longPollWaiting) != 1 || Volatile.Read(ref _longPollWoke) != 0) return false;
        var now = ClipboardUtcNow;
        if (!string.Equals(_longPollServerUrl, serverUrl, StringComparison.Ordinal)
            || now - _longPollStartedUtc > LongPollWait + TimeSpan.FromSeconds(5))
        {
            CancelLongPollWake(false);
            return false;
        }
        return now - _lastLatestPollUtc < LongPollSafetyPollInterval;
    }
}

/*
 * Keeps this device's end-to-end clipboard encryption in step with the account. Each maintenance
 * pass publishes the device public key, reads the account policy through a throttled and
 * backed-off cache, and then either works toward auto-enabling encryption or reconciles the
 * locally stored account key for the policy's key version. When that key stays missing, or differs
 * from the relay's envelope, a device whose rank among its peers allows it drives an atomic rekey:
 * it mints the next version, posts it with its envelopes, and discards the minted key if the
 * server does not confirm it. The paths share fields: hold clocks for enable candidacy, keyless
 * recovery and key conflict, the last enable and rekey attempt times, and the cached policy with
 * its fetch time, which several paths reset to force or skip a re-read.
 */
using System.Net.Http.Json;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using Avalonia.Input.Platform;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Runs one maintenance pass. allowAccountMutation gates the steps that change account state
    /// (auto-enable and the keyless-recovery rekey), and fulfillPendingGrants lets a caller skip
    /// serving peers' grants. Errors do not escape the pass: a SecureStoreException marks device
    /// custody unavailable, transient connectivity errors end it quietly, and anything else is
    /// logged with throttling.
    /// </summary>
    private async Task MaintainClipboardE2eCoreAsync(
        HttpClient client,
        string serverUrl,
        bool allowAccountMutation,
        bool fulfillPendingGrants = true)
    {
        if (!E2eActive) return;

        try
        {
            // Reset at the start of each pass so that only a secure-store fault raised in this
            // pass can mark custody unavailable. The keyless branch below reads this flag to tell
            // a store outage apart from truly missing custody.
            _deviceCustodyUnavailable = false;
            await GuardClipboardOperationAsync(() => EnsureAccountUserIdAsync(client, serverUrl));
            // Key publication comes before the policy read. A SecureStoreException from here, or
            // from any later step, lands in the catch at the bottom and is reported under the
            // device-publication label.
            await CurrentClipboardOperation.RunBackgroundAsync(() => EnsureDeviceE2eKeyPublishedAsync(client, serverUrl));

            var policy = await GuardClipboardOperationAsync(() => FetchPolicyThrottledAsync(client, serverUrl));
            // A non-forced fetch can return a null cache when no policy was ever read; with no
            // policy there is nothing to decide this pass.
            if (policy == null) return;

            // Not enabled yet (or no key version): this device may be a candidate for auto-enable.
            if (!policy.ClipboardE2eEnabled || policy.KeyVersion <= 0)
            {
                // Without mutation permission the pass returns here and leaves any candidate hold
                // timer running.
                if (allowAccountMutation)
                    await GuardClipboardOperationAsync(() => TryAutoEnableAccountE2eAsync(client, serverUrl, policy));
                return;
            }

            // Enabled: any stale candidate tracking ends here so a later promotion starts
            // a fresh hold rather than reusing an old timestamp.
            ClearEnableCandidateState();

            // All envelopes mint under the account user id; without it nothing is sealable.
            var accountId = AccountId;
            if (string.IsNullOrWhiteSpace(accountId)) return;

            // IsFailure means the store could not be read. A readable store with no key comes back
            // as State NotFound instead, which is handled separately further down.
            var keyRead = _keyStore!.ReadAccountKey(accountId, policy.KeyVersion);
            // While this device's grant is still pending, fetch the envelope and read again;
            // a pending device never enters the keyless-recovery clock.
            if (keyRead.IsFailure &&
                _keyStore.IsAccountRecipientPending(
                    accountId, serverUrl, DeviceId, policy.KeyVersion))
            {
                await GuardClipboardOperationAsync(() => TryFetchAccountKeyEnvelopeAsync(
                    client, serverUrl, policy.KeyVersion, allowAccountMutation));
                keyRead = _keyStore.ReadAccountKey(accountId, policy.KeyVersion);
            }
            // The device is still pending after the envelope fetch, so it is not treated as
            // keyless and its recovery clock is stopped.
            if (keyRead.IsFailure &&
                _keyStore.IsAccountRecipientPending(
                    accountId, serverUrl, DeviceId, policy.KeyVersion))
            {
                ClearKeylessRecoveryState();
                return;
            }
            if (keyRead.IsFailure)
            {
                // Corrupt reads get their own operation label, so the episode tracker can report
                // them apart from a store that merely cannot be reached.
                ReportClipboardKeyStoreUnavailable(keyRead.State == SecureStoreState.Corrupt
                    ? "maintenance-corrupt"
                    : "maintenance");
                ClearKeylessRecoveryState();
                return;
            }
            if (keyRead.State == SecureStoreState.NotFound)
            {
                // A legacy key is adopted only once the account binding is established. If there
                // is no binding, or adoption fails, the relay envelope is fetched instead.
                if (!_accountBindingEstablished ||
                    !_keyStore.TryAdoptLegacyAccountKey(accountId, policy.KeyVersion))
                {
                    await GuardClipboardOperationAsync(() => TryFetchAccountKeyEnvelopeAsync(
                        client, serverUrl, policy.KeyVersion, allowAccountMutation));
                }
                // This fresh read decides one of three outcomes: the store is in trouble, the key
                // is still missing, or the key is now present.
                var keylessRead = _keyStore.ReadAccountKey(accountId, policy.KeyVersion);
                if (keylessRead.IsFailure ||
                    !_keyStore.IsSecureStoreAvailable || _deviceCustodyUnavailable)
                {
                    // Retry unavailable stores, but only actually missing custody may
                    // become the keyless-recovery condition.
                    if (!_deviceCustodyUnavailable)
                        ReportClipboardKeyStoreUnavailable(keylessRead.State == SecureStoreState.Corrupt
                            ? "maintenance-corrupt"
                            : "maintenance");
                    // Stopping the clock here means time spent on a store outage never counts
                    // toward keyless recovery.
                    ClearKeylessRecoveryState();
                }
                else if (keylessRead.State == SecureStoreState.NotFound)
                {
                    // Missing custody: the keyless-recovery clock may run.
                    _clipboardKeyStoreEpisode.Clear();
                    // With mutation disallowed, the envelope fetch above still ran, but the
                    // keyless clock is neither started nor advanced.
                    if (!allowAccountMutation)
                    {
                        // Launch and manual clipboard actions keep the keyless custody fetch
                        // but must not spend the recovery budget; the next maintenance tick
                        // re-runs this reconciliation.
                    }
                    else
                        await GuardClipboardOperationAsync(() => TryRecoverKeylessAccountAsync(
                            client, serverUrl, policy.KeyVersion));
                }
                else
                {
                    // The adoption or fetch produced the key, so both the report episode and the
                    // keyless clock end.
                    _clipboardKeyStoreEpisode.Clear();
                    ClearKeylessRecoveryState();
                }
                return;
            }
            // The key is present, so any keyless-recovery clock from earlier passes ends.
            ClearKeylessRecoveryState();

            // The local key is settled; the envelope fetch still runs on every keyed
            // maintenance window.
            try
            {
                // Only a transient connectivity failure of this fetch is tolerated, so that
                // pending grants are still served; any other exception goes to the outer handlers.
                await GuardClipboardOperationAsync(() => TryFetchAccountKeyEnvelopeAsync(
                    client, serverUrl, policy.KeyVersion, allowAccountMutation));
            }
            catch (Exception ex) when (IsTransientConnectivityException(ex))
            {
                await RequireCurrentClipboardOperationAsync();
                // If maintenance was cancelled, this throws before grant fulfilment is reached.
                _maintenanceCancellation.Value.ThrowIfCancellationRequested();
            }

            // Pending grants are checked on every keyed window. A conflicted local key must
            // not re-serve itself as the account wrap.
            if (fulfillPendingGrants && _accountKeyConflictVersion != policy.KeyVersion)
                await CurrentClipboardOperation.RunBackgroundAsync(() => FulfillPendingGrantsAsync(client, serverUrl));
        }
        catch (SecureStoreException)
        {
            await RequireCurrentClipboardOperationAsync();
            _deviceCustodyUnavailable = true;
            ReportClipboardKeyStoreUnavailable("device-publication");
        }
        catch (Exception ex)
        {
            await RequireCurrentClipboardOperationAsync();
            if (IsTransientConnectivityException(ex)) return;
            LogSyncErrorThrottled("Clipboard E2E maintenance skipped: " + FormatExceptionForLog(ex));
        }
    }

    /// <summary>
    /// Writes the user-facing pause message on every call. Telemetry goes out only when the episode
    /// tracker accepts this operation label; the maintenance pass clears that tracker once the
    /// store answers again.
    /// </summary>
    private void ReportClipboardKeyStoreUnavailable(string operation)
    {
        _log("Clipboard is paused: this device cannot reach its protected key store, so clips cannot be encrypted or decrypted. Nothing was skipped, replaced or re-keyed; it resumes on its own once the store answers again.");
        if (_clipboardKeyStoreEpisode.ShouldReport(operation))
            Telemetry.CaptureNotice(
                $"Clipboard {operation} is paused because this device's protected key store is unreachable. Clips can neither be sealed nor opened; no key was replaced and no event was retired.",
                "launcher-clipboard", "clipboard-key-store-unavailable", operation);
    }

    /// <summary>Bounded rekey while a key conflict stands; the local key is kept
    /// until a rotation replaces it.</summary>
    private async Task HandleAccountKeyConflictAsync(
        HttpClient client, string serverUrl, int keyVersion, bool allowAccountMutation)
    {
        // The first sighting of a conflict for a given version starts its clock and emits one
        // warning and notice; later calls for the same version only reach the rekey decision.
        // _lastRekeyAttemptUtc is shared with keyless recovery, so both paths observe one attempt
        // spacing, and the stagger slot derived from DeviceId spreads devices apart.
        var now = DateTime.UtcNow;
        if (_accountKeyConflictVersion != keyVersion)
        {
            // A version change restarts the stability clock.
            _accountKeyConflictVersion = keyVersion;
            _accountKeyConflictSinceUtc = now;
            DiagLog.Warn("CLIPBOARD", $"account key v{keyVersion} held here differs from the relay's envelope; local key kept, re-key pending");
            Telemetry.CaptureNotice(
                $"This device holds a different clipboard account key v{keyVersion} than the one another " +
                "device sealed for it, so their clips cannot be opened here. The local key was kept; the " +
                "account will rotate to a fresh key version.",
                "launcher-clipboard", "e2e-account-key-conflict");
        }

        if (!allowAccountMutation ||
            !ClipboardE2e.ShouldRekeyOnAccountKeyConflict(
                now - _accountKeyConflictSinceUtc,
                now - _lastRekeyAttemptUtc,
                ClipboardE2e.ConflictStaggerSlot(DeviceId),
                AccountKeyRecoveryTiming))
            return;

        // Never judge a conflict by a cached policy.
        var policy = await FetchPolicyThrottledAsync(client, serverUrl, forceRefresh: true);
        // Gives up if encryption was switched off or the version has already moved past the
        // conflicted one in the fresh policy.
        if (policy == null || !policy.ClipboardE2eEnabled || policy.KeyVersion != keyVersion)
            return;
        await DriveAccountRekeyAsync(client, serverUrl, keyVersion, keyConflict: true);
    }

    /// <summary>Discards the candidate only while it remains stored unchanged.</summary>
    private void DiscardUnconfirmedAccountKey(string accountId, int keyVersion, AccountKey minted)
    {
        try
        {
            // The constant-time comparison ensures that only the exact candidate minted by this
            // process is removed. A missing key, or a different key now stored under the version,
            // is left alone.
            var stored = _keyStore!.TryGetAccountKey(accountId, keyVersion);
            if (stored == null || !CryptographicOperations.FixedTimeEquals(stored.AsSpan(), minted.AsSpan()))
            {
                return;
            }

            // A false result leaves the key in place and only logs a warning; the rotation outcome
            // is not affected.
            if (!_keyStore.ClearAccountKey(accountId, keyVersion))
            {
                DiagLog.Warn("CLIPBOARD", $"unconfirmed account key v{keyVersion} could not be cleared");
            }
        }
        catch (SecureStoreException)
        {
            // Retries cannot repair a faulted secure-store backend; leave its reopen,
            // corruption, or permission recovery to the storage owner.
            DiagLog.Warn("CLIPBOARD", $"unconfirmed account key v{keyVersion} could not be cleared");
        }
    }

    /// <summary>
    /// Zero acts as the "no conflict" marker. Maintenance only reaches its grant check with a key
    /// version above zero, so a cleared state never suppresses grant fulfilment.
    /// </summary>
    private void ClearAccountKeyConflictState()
    {
        _accountKeyConflictVersion = 0;
        _accountKeyConflictSinceUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Zero and MinValue mean no clock is running; the next TryRecoverKeylessAccountAsync call sees
    /// a version mismatch and starts timing from that moment.
    /// </summary>
    private void ClearKeylessRecoveryState()
    {
        _keylessVersion = 0;
        _keylessSinceUtc = DateTime.MinValue;
    }

    // Clears the candidate hold timer.
    private void ClearEnableCandidateState()
    {
        // MinValue means "not a candidate". The next eligible sighting in
        // TryAutoEnableAccountE2eAsync restarts the hold from that moment.
        _enableCandidateSinceUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Auto-enables account clipboard encryption once every device supports it and this
    /// device's candidate hold and rank allow it.
    /// </summary>
    private async Task TryAutoEnableAccountE2eAsync(
        HttpClient client, string serverUrl, ClipboardSyncService.ClipboardE2ePolicyDto policy)
    {
        // Any device lacking support ends candidacy, so the hold must start over once the fleet
        // becomes capable again.
        if (!policy.AllDevicesSupport)
        {
            ClearEnableCandidateState();
            return;
        }

        // First eligibility sighting starts this direction's hold.
        if (_enableCandidateSinceUtc == DateTime.MinValue)
            _enableCandidateSinceUtc = DateTime.UtcNow;

        // Rank is -1 when the device list cannot be read or this device is not among the
        // clipboard-enabled ones.
        var rank = await GuardClipboardOperationAsync(() => ResolveEnableRankAsync(client, serverUrl));
        var now = DateTime.UtcNow;

        // The decision weighs the launcher option, this device's rank, how long it has been a
        // candidate, and how long ago the last enable attempt was made.
        if (ClipboardE2e.ShouldDriveAccountEnable(
                LauncherRuntimeOptions.ClipboardE2eEnabled,
                allDevicesSupport: true, accountAlreadyE2eMode: false, rank,
                now - _enableCandidateSinceUtc, now - _lastEnableAttemptUtc,
                AccountEnableTiming))
        {
            // The attempt time is stamped before the call, so a failed enable still counts toward
            // attempt spacing.
            _lastEnableAttemptUtc = now;
            DiagLog.Ok("CLIPBOARD", "fleet fully E2E-capable — auto-enabling account clipboard encryption");
            // The hold is cleared only on success; after a failure, the accumulated hold time
            // carries over to the next pass.
            if (await GuardClipboardOperationAsync(() => EnableAccountClipboardE2eAsync()))
                ClearEnableCandidateState();
        }
        else
        {
            ScheduleCandidatePolicyRefresh(rank, now - _enableCandidateSinceUtc);
        }
    }

    /// <summary>
    /// Only ranks of 1 or more act here, and only while the candidate is younger than the fast
    /// window. Zeroing _policyFetchedAtUtc fails the freshness check in FetchPolicyThrottledAsync,
    /// so the next pass re-reads the policy unless a read back-off is pending;
    /// _nextCandidatePolicyRefreshUtc limits this to once per interval.
    /// </summary>
    private void ScheduleCandidatePolicyRefresh(int rank, TimeSpan candidateFor)
    {
        // Inside the fast window a ranked candidate forces an early policy re-read,
        // at most once per refresh interval.
        if (rank <= 0 || candidateFor >= CandidateFastPolicyWindow)
            return;
        var now = ClipboardUtcNow;
        if (now < _nextCandidatePolicyRefreshUtc)
            return;
        _nextCandidatePolicyRefreshUtc = now.Add(CandidatePolicyRefreshInterval);
        _policyFetchedAtUtc = DateTime.MinValue;
    }

    /// <summary>
    /// This device's rank among the account's clipboard-enabled, non-revoked devices,
    /// ordered by device id; -1 when the list is unavailable or empty.
    /// </summary>
    private async Task<int> ResolveEnableRankAsync(
        HttpClient client, string serverUrl)
    {
        // One timeout token covers both the request and the body read.
        using var cts = CreateMaintenanceRequestTimeout();
        using var resp = await GuardClipboardOperationAsync(
            () => client.GetAsync($"{serverUrl}/me/devices", cts.Token));

        if (!resp.IsSuccessStatusCode) return -1;
        var body = await GuardClipboardOperationAsync(
            () => resp.Content.ReadFromJsonAsync<ClipboardSyncService.MeDevicesDto>(cts.Token));
        if (body?.Devices is not { Count: > 0 }) return -1;
        // Deduplicated ids sorted ordinally give the same order on every device that reads the
        // same list. Example: enabled ids b, a, c with this device b sort to a, b, c and give rank
        // 1; if this device is absent, FindIndex returns -1.
        var enabled = body.Devices
            .Where(d => d is not null && d.ClipboardEnabled && !d.IsRevoked &&
                        !string.IsNullOrWhiteSpace(d.DeviceId))
            .Select(d => d.DeviceId)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        return enabled.FindIndex(id => string.Equals(id, DeviceId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Sorts peers into ready-to-receive (mapped to their platform), incompatible, and pending
    /// sets, skipping this device itself. A non-success response yields three empty sets. Unlike
    /// the rank lookups, this uses the caller's token, and request or parse exceptions propagate to
    /// the caller.
    /// </summary>
    private async Task<ClipboardTargetRoster> ResolveClipboardTargetRosterAsync(
        HttpClient client,
        string serverUrl,
        CancellationToken cancellationToken)
    {
        using var response = await client.GetAsync($"{serverUrl}/me/devices", cancellationToken);
        var eligible = new Dictionary<string, string>(StringComparer.Ordinal);
        var incompatible = new HashSet<string>(StringComparer.Ordinal);
        var pending = new HashSet<string>(StringComparer.Ordinal);

        if (!response.IsSuccessStatusCode) return new(eligible, incompatible, pending);
        var body = await response.Content.ReadFromJsonAsync<MeDevicesDto>(cancellationToken);
        foreach (var device in body?.Devices ?? [])
        {
            if (device is null || !device.ClipboardEnabled || device.IsRevoked ||
                string.IsNullOrWhiteSpace(device.DeviceId) ||
                string.Equals(device.DeviceId, DeviceId, StringComparison.Ordinal)) continue;
            // The check is `is false`, so an unreported (null) support flag is not counted as
            // incompatible; such a device falls through to the ready or pending test.
            if (device.ClipboardE2eSupported is false) incompatible.Add(device.DeviceId);
            else if (device.ClipboardE2eReady) eligible[device.DeviceId] = device.Platform;
            else pending.Add(device.DeviceId);
        }
        return new(eligible, incompatible, pending);
    }

    /// <summary>
    /// Keyless recovery: once this device has lacked the policy's key version long enough
    /// and its rank allows it, it drives an atomic account rekey.
    /// </summary>
    private async Task TryRecoverKeylessAccountAsync(
        HttpClient client, string serverUrl, int keyVersion)
    {
        // The clock restarts only when the version changes; for the same version, the original
        // start is kept so the keyless time adds up across passes.
        if (_keylessVersion != keyVersion)
        {
            _keylessVersion = keyVersion;
            _keylessSinceUtc = DateTime.UtcNow;
        }

        var rank = await GuardClipboardOperationAsync(() => ResolveKeylessRankAsync(client, serverUrl, keyVersion));
        var now = DateTime.UtcNow;
        // Keyless time and the time since the last rekey attempt (shared with conflict handling)
        // feed the decision together with the rank among awaiting devices.
        if (!ClipboardE2e.ShouldDriveAccountRekey(
                accountIsE2eMode: true, holdsCurrentKey: false, rank,
                now - _keylessSinceUtc, now - _lastRekeyAttemptUtc,
                AccountKeyRecoveryTiming)) return;

        await GuardClipboardOperationAsync(() => DriveAccountRekeyAsync(client, serverUrl, keyVersion));
    }

    /// <summary>This device's rank among the devices still awaiting a grant for
    /// <paramref name="keyVersion"/>, ordered by device id; -1 when the relay reports
    /// none for that version.</summary>
    private async Task<int> ResolveKeylessRankAsync(HttpClient client, string serverUrl, int keyVersion)
    {
        using var cts = CreateMaintenanceRequestTimeout();
        using var resp = await GuardClipboardOperationAsync(
            () => client.GetAsync($"{serverUrl}/me/account-key/pending-grants", cts.Token));
        if (!resp.IsSuccessStatusCode) return -1;
        var body = await GuardClipboardOperationAsync(
            () => resp.Content.ReadFromJsonAsync<ClipboardSyncService.PendingGrantsDto>(cts.Token));
        // A list for a different key version is ignored, so a stale pending set cannot rank this
        // device.
        if (body?.KeyVersion != keyVersion || body.Devices is not { Count: > 0 }) return -1;
        var awaiting = body.Devices
            .Select(d => d.DeviceId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        return awaiting.FindIndex(id => string.Equals(id, DeviceId, StringComparison.Ordinal));
    }

    /// <summary>Atomic rekey: mint the next key version together with its envelopes,
    /// then fulfil peers' pending grants. An unconfirmed minted candidate is discarded.</summary>
    private async Task DriveAccountRekeyAsync(
        HttpClient client, string serverUrl, int staleVersion, bool keyConflict = false)
    {
        // The attempt is stamped before the account-id check, so even a pass that returns early
        // counts toward rekey spacing.
        _lastRekeyAttemptUtc = DateTime.UtcNow;
        if (keyConflict)
        {
            DiagLog.Warn("CLIPBOARD", $"account key v{staleVersion} diverged between devices — driving atomic re-key");
            _log("Clipboard: this account's devices disagree on the shared key — rotating to a fresh key for this account.");
        }
        else
        {
            DiagLog.Warn("CLIPBOARD", $"account key v{staleVersion} unreachable (last holder lost) — driving atomic re-key");
            _log("Clipboard: the device that held the shared key is gone — rotating to a fresh key for this account.");
        }

        using var cts = CreateMaintenanceRequestTimeout();

        // Account mints require a signed-in session.
        if (string.IsNullOrWhiteSpace(AccountId)) return;

        // The candidate is the next version, at least 1: stale version 0 gives 1, and stale
        // version 4 gives 5.
        var candidateVersion = Math.Max(1, staleVersion + 1);
        AccountKey? mintedCandidate = null;
        var rotateRefused = false;
        ClipboardE2ePolicyDto? policy = null;
        // The key is minted inside the background operation. The policy POST receives a callback
        // that redistributes envelopes for the candidate, and the lambda writes its outcome into
        // the captured locals read below.
        var mutation = await CurrentClipboardOperation.RunBackgroundAsync(async () =>
        {
            mintedCandidate = AccountKey.Generate();
            var result = await PostClipboardE2ePolicyAsync(
                client, serverUrl, enabled: true, candidateVersion,
                () => DriveAtomicRotationRedistributeAsync(client, serverUrl, candidateVersion, mintedCandidate));
            policy = result.Policy;
            rotateRefused = result.State == ClipboardPolicyMutationState.Refused;
            return result;
        }).ConfigureAwait(false);

        if (mintedCandidate != null)
        {
            // Whether to discard depends on refusal and on the version the server returned.
            // DiscardUnconfirmedAccountKey still removes the key only if it is stored unchanged.
            if (ClipboardE2e.ShouldDiscardRotationCandidate(
                    true, rotateRefused, policy?.KeyVersion, candidateVersion))
            {
                DiscardUnconfirmedAccountKey(AccountId!, candidateVersion, mintedCandidate);
            }
        }
        if (!mutation.Succeeded || policy == null)
        {
            // After a failed rollback that still returned a policy, the cache is forced to enabled
            // with at least the candidate version and stamped fresh, so throttled reads use it.
            // Custody is then reported as unavailable.
            if (mutation.State == ClipboardPolicyMutationState.RollbackFailed && policy != null)
            {
                _policy = policy with
                {
                    ClipboardE2eEnabled = true,
                    KeyVersion = Math.Max(policy.KeyVersion, candidateVersion)
                };
                _policyFetchedAtUtc = DateTime.UtcNow;
                ReportClipboardKeyStoreUnavailable("rekey-custody");
                return;
            }
            // Without any response policy, a policy built from the candidate version is cached
            // instead. Other failed states, such as a refusal, leave the cached policy untouched.
            if (mutation.State == ClipboardPolicyMutationState.RollbackFailed)
            {
                _policy = new ClipboardE2ePolicyDto(true, false, candidateVersion);
                _policyFetchedAtUtc = DateTime.UtcNow;
                ReportClipboardKeyStoreUnavailable("rekey-custody-unknown-response");
            }
        }
        else
        {
            // On success, the policy returned by the POST becomes the fresh cache, and the keyless
            // clock ends before grants are served.
            _policy = policy;
            _policyFetchedAtUtc = DateTime.UtcNow;
            ClearKeylessRecoveryState();
            await CurrentClipboardOperation.RunBackgroundAsync(() => FulfillPendingGrantsAsync(client, serverUrl));
            // Publish succeeded → custody acknowledgment. Version comes from the POST
            // response, not a second policy read.
            await AcknowledgeOwnMintedEnvelopeAsync(client, serverUrl, policy.KeyVersion);
            DiagLog.Ok("CLIPBOARD", $"re-keyed account clipboard to v{policy.KeyVersion} and redistributed");
            _log($"Clipboard: rotated to a fresh shared key (v{policy.KeyVersion}).");
        }
    }

    /// <summary>
    /// The key pair is disposed right after its public half is exported. Publication happens only
    /// when the key or the store backend generation differs from the last successful publish, and
    /// the published values are recorded only on success, so a failed POST retries on the next
    /// pass.
    /// </summary>
    private async Task EnsureDeviceE2eKeyPublishedAsync(HttpClient client, string serverUrl)
    {
        string publicKey;
        using (var pair = _keyStore!.GetOrCreateDeviceKeyPair())
            publicKey = pair.ExportPublicKeyBase64();
        var backendGeneration = _keyStore.SecureStoreBackendGeneration;
        if (!ShouldPublishDeviceE2eKey(
                _publishedDeviceE2ePublicKey, _publishedDeviceE2eBackendGeneration,
                publicKey, backendGeneration)) return;

        using var cts = CreateMaintenanceRequestTimeout();
        using var resp = await GuardClipboardOperationAsync(
            () => client.PostAsJsonAsync(
                $"{serverUrl}/me/device-e2e-key",
                new { e2ePublicKey = publicKey, clipboardE2eSupported = true, clipboardE2eReady = true }, cts.Token));
        if (resp.IsSuccessStatusCode)
        {
            _publishedDeviceE2ePublicKey = publicKey;
            _publishedDeviceE2eBackendGeneration = backendGeneration;
            DiagLog.Ok("CLIPBOARD", "published device e2e public key");
        }
    }

    // Republish when the public key or the secure-store backend generation changed.
    internal static bool ShouldPublishDeviceE2eKey(
        string? publishedPublicKey,
        long publishedBackendGeneration,
        string currentPublicKey,
        long currentBackendGeneration)
        => publishedBackendGeneration != currentBackendGeneration
           || !string.Equals(publishedPublicKey, currentPublicKey, StringComparison.Ordinal);

    /// <summary>
    /// True when there is no cache, encryption is off, or the cached version is older. Example:
    /// cached v3 asked about v4 gives true; asked about v3, it gives false.
    /// </summary>
    private bool CachedPolicyPredates(int keyVersion)
    {
        var cached = _policy;
        return cached is null || !cached.ClipboardE2eEnabled || cached.KeyVersion < keyVersion;
    }

    /// <summary>
    /// A forced refresh skips both gates. Otherwise, a cache younger than PolicyRefreshWindow is
    /// returned, and so is the cache, possibly null, while a retry back-off is still pending.
    /// </summary>
    private async Task<ClipboardE2ePolicyDto?> FetchPolicyThrottledAsync(
        HttpClient client, string serverUrl, bool forceRefresh = false)
    {
        if (!forceRefresh && _policy != null && DateTime.UtcNow - _policyFetchedAtUtc < PolicyRefreshWindow)
            return _policy;
        if (!forceRefresh && ClipboardUtcNow < _policyRetryNotBeforeUtc)
            return _policy;

        using var cts = CreateMaintenanceRequestTimeout();
        var policy = await FetchPolicyCoreAsync(client, serverUrl, forceRefresh, cts);
        var now = ClipboardUtcNow;
        // FetchPolicyCoreAsync sets _policyReadinessFailure on every path, so it tells whether
        // this read succeeded; success resets the back-off.
        if (_policyReadinessFailure == null)
        {
            _consecutivePolicyReadFailures = 0;
            _policyRetryNotBeforeUtc = DateTime.MinValue;
        }
        else
        {
            // Failed reads back off: short retries at first or while a held publish waits,
            // the normal window after repeated failures.
            _consecutivePolicyReadFailures++;
            // Example: the first three consecutive failures wait HeldPublishPolicyRefreshInterval;
            // from the fourth failure on, the wait is PolicyRefreshWindow unless a held publish is
            // inside its fast window.
            var fastRetry = InHeldPublishFastPolicyWindow(now) || _consecutivePolicyReadFailures <= 3;
            _policyRetryNotBeforeUtc = now.Add(fastRetry ? HeldPublishPolicyRefreshInterval : PolicyRefreshWindow);
        }
        return policy;
    }

    /// <summary>
    /// Records the outcome in _policyReadinessFailure, which is null on success. A forced read
    /// returns null on any failure; a non-forced read falls back to the previous cache.
    /// </summary>
    private async Task<ClipboardE2ePolicyDto?> FetchPolicyCoreAsync(
        HttpClient client, string serverUrl, bool forceRefresh, CancellationTokenSource cts)
    {
        try
        {
            using var resp = await GuardClipboardOperationAsync(
                () => client.GetAsync($"{serverUrl}/me/clipboard-e2e-policy", cts.Token));
            if (!resp.IsSuccessStatusCode)
            {
                // 401 and 403 are labelled as needing authentication; every other failing status
                // is labelled unavailable.
                var authRequired = resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
                _policyReadinessFailure = authRequired
                    ? "account_e2e_policy_auth_required"
                    : "account_e2e_policy_unavailable";
                DiagLog.Warn("CLIPBOARD", $"policy admission refused (HTTP {(int)resp.StatusCode})");
                return forceRefresh ? null : _policy;
            }
            var policy = await GuardClipboardOperationAsync(
                () => resp.Content.ReadFromJsonAsync<ClipboardE2ePolicyDto>(cts.Token));
            if (policy == null)
            {
                _policyReadinessFailure = "account_e2e_policy_invalid";
                return forceRefresh ? null : _policy;
            }
            // Only a parsed policy replaces the cache and refreshes its timestamp.
            _policy = policy;
            _policyFetchedAtUtc = DateTime.UtcNow;
            _policyReadinessFailure = null;
        }
        catch (JsonException)
        {
            await RequireCurrentClipboardOperationAsync();
            _policyReadinessFailure = "account_e2e_policy_invalid";
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            await RequireCurrentClipboardOperationAsync();
            _policyReadinessFailure = "account_e2e_policy_timeout";
        }
        catch (HttpRequestException)
        {
            await RequireCurrentClipboardOperationAsync();
            _policyReadinessFailure = "account_e2e_policy_unreachable";
        }

        // Exceptions caught above fall through to here, so a forced read still returns null for
        // them.
        if (forceRefresh && _policyReadinessFailure != null)
            return null;
        return _policy;
    }
}

/*
 * Reports whether this device is listed by the server as ready for end-to-end encrypted clipboard
 * exchange, after first making the stored account session usable. The method checks the session
 * generation, applies a throttle and claims the shared `_syncInProgress` flag. It then loads, logs
 * in or refreshes the session and puts its token on the shared HTTP client. After resolving the
 * account principal and running E2E maintenance, it queries the device list. Exceptions are caught
 * and turned into false, and the flag is released in the finally block.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Brings the signed-in account session up to date and asks the server whether this
    /// device is listed as ready for encrypted clipboard exchange. Throttled unless forced,
    /// and skipped while another sync pass is running.
    /// </summary>
    private async Task<bool> PrepareClipboardE2eReadinessAsync(
        long generation,
        Func<bool> accountCurrent,
        bool force)
    {
        // If the account check fails or the generation has moved on since the caller captured it,
        // the pass is abandoned before any work.
        if (!accountCurrent()
            || generation != Interlocked.Read(ref _clipboardSessionGeneration))
        {
            return false;
        }
        if (!E2eActive)
        {
            // With E2E inactive there is nothing to prepare, so readiness is reported as true.
            return true;
        }

        var now = DateTime.UtcNow;
        // Unless forced, calls made before the next allowed time return false without contacting
        // the server.
        if (!force && now < _nextDisabledE2ePreparationUtc)
        {
            return false;
        }
        // Atomically moves the flag from 0 to 1, so only one pass runs at a time. The try block is
        // entered only after this claim succeeds, so its finally never clears a flag held by
        // another pass.
        if (Interlocked.CompareExchange(ref _syncInProgress, 1, 0) != 0)
        {
            return false;
        }
        // The throttle window is pushed forward only after the flag is claimed, so a call rejected
        // as busy does not delay the next attempt.
        _nextDisabledE2ePreparationUtc = now + DisabledE2ePreparationInterval;

        try
        {
            using var operation = BeginClipboardOperation(false, generation, accountCurrent);
            await CurrentClipboardOperation.AdmitAsync();

            var serverUrl = ServerUrl;
            if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            {
                return false;
            }

            var session = await GuardClipboardOperationAsync(LoadClipboardSessionAsync);
            // Without a usable token the method logs in and then rereads the session from storage.
            if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
            {
                if (!await GuardClipboardOperationAsync(
                        TryLogInForClipboardAsync))
                {
                    return false;
                }

                session = await ClipboardStorageAsync<AgentAuthSessionFile>(ReadClipboardAccountSession);
            }
            else if (session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddMinutes(1))
            {
                // A token expiring within one minute is treated as expired, so it is refreshed and
                // the session reloaded before use.
                if (!await GuardClipboardOperationAsync(
                        RefreshClipboardSessionAsync))
                {
                    return false;
                }

                session = await GuardClipboardOperationAsync(LoadClipboardSessionAsync);
            }

            // Rechecked because login or refresh may still leave no token.
            if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
            {
                return false;
            }

            _effectiveDeviceId = await ClipboardStorageAsync(
                () => ResolveSessionDeviceId(session));
            // Headers must be on the shared client before the account user id lookup below uses
            // it.
            ApplyClipboardHeaders(_httpClient, session.AccessToken);
            await GuardClipboardOperationAsync(
                () => EnsureAccountUserIdAsync(_httpClient, serverUrl));

            var decision = ClipboardAccountPrincipalPolicy.Decide(
                _serverAccountUserId,
                session.OwnerUserId,
                ConfiguredUserId);
            if (decision is ClipboardAccountPrincipalDecision.RejectMismatch
                or ClipboardAccountPrincipalDecision.RejectUnknown)
            {
                return false;
            }

            // The binding is marked established only for a plain Allow. AllowAndPersistOwner
            // leaves it false.
            _accountBindingEstablished = decision == ClipboardAccountPrincipalDecision.Allow;
            if (decision == ClipboardAccountPrincipalDecision.AllowAndPersistOwner)
            {
                // Stamps the server's user id as the session owner. Whether storing it was refused
                // is passed on to NoteOwnerStampRefused.
                session = session with { OwnerUserId = _serverAccountUserId };
                var refusal = await ClipboardStorageAsync(
                    () => StoreClipboardAccountSession(session));
                NoteOwnerStampRefused(refusal);
            }

            await MaintainClipboardE2eAsync(_httpClient, serverUrl, false, true);

            // One timeout token covers both the GET and reading the response body.
            using var cts = new CancellationTokenSource(ShortRequestTimeout);
            using var response = await GuardClipboardOperationAsync(
                () => _httpClient.GetAsync(
                    new Uri(new Uri(serverUrl), "me/devices"),
                    cts.Token));
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var devices = await GuardClipboardOperationAsync(
                () => response.Content.ReadFromJsonAsync<MeDevicesDto>(cts.Token));
            // True only if a non-null, non-revoked entry whose id matches DeviceId exactly
            // (ordinal) is flagged ready. A missing body or list yields false.
            return devices?.Devices?.Any(device =>
                    device is not null
                    && device.ClipboardE2eReady
                    && !device.IsRevoked
                    && string.Equals(device.DeviceId, DeviceId, StringComparison.Ordinal))
                ?? false;
        }
        catch (Exception exception) when (IsTransientConnectivityException(exception))
        {
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception exception)
        {
            // Non-transient failures are logged through the throttled logger rather than thrown.
            LogSyncErrorThrottled(
                "Clipboard E2E readiness preparation skipped: "
                + FormatExceptionForLog(exception));
            return false;
        }
        finally
        {
            Interlocked.Exchange(ref _syncInProgress, 0);
        }
    }
}

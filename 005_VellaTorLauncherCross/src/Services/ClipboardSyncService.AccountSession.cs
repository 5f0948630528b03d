/*
 * Handles the account session behind clipboard sync and moves images through the clipboard. It
 * finds a usable session from the cached token, a refresh or a fresh resolution, and picks the
 * effective device id. It registers a relay-issued clipboard session, persists it, and reports
 * refused saves with backoff; it stops after three straight invalid-session refusals. It answers
 * 401 and 403 responses by adopting a rotated token, clearing a mismatched session or parking a
 * revoked device. It also reads clipboard images as PNG Base64, decodes and checks received
 * payloads, verifies applied images and posts applied acknowledgements that only pass while their
 * operation and generation are still current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Tries three tiers in order. First the on-disk access token, if it is valid for more than a
    /// minute and allowed for this relay. Then a refresh, if the refresh token has not expired.
    /// Last, a fresh token resolved from serverUrl and paths, accepted only if the re-read disk
    /// session holds exactly that token. For example, a token expiring in 30 seconds fails the
    /// first tier and falls through to refresh. Returns null when every tier fails; paths is only
    /// used by the last tier.
    /// </summary>
    private async Task<AgentAuthSessionFile?> ResolveClipboardAccountSessionCoreAsync(
        string serverUrl, string[] paths)
    {
        var session = ReadAccountSessionForClipboard();
        if (session != null && !string.IsNullOrWhiteSpace(session.AccessToken))
        {
            // The one-minute margin keeps a token that is about to expire from being handed to a
            // request that would then fail mid-flight.
            if (session.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1)
                && _auth.SessionAllowsRelay(session, serverUrl))
                return session;
        }

        if (session != null && !string.IsNullOrWhiteSpace(session.RefreshToken)
            && session.RefreshTokenExpiresAtUtc > DateTimeOffset.UtcNow)
        {
            // A refreshed session with an access token is returned as-is; the relay check in the
            // first tier is not repeated for it.
            var refreshed = await _auth.TryRefreshAccountSessionAsync(serverUrl);
            if (!string.IsNullOrWhiteSpace(refreshed?.AccessToken))
                return refreshed!;
        }

        // Refresh proved impossible (or the session shape did not qualify). The disk
        // session is only used when it carries the resolved token and is allowed for this relay.
        var accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(serverUrl, paths);
        // No resolvable token means no session, so the disk is not read a second time.
        if (string.IsNullOrWhiteSpace(accessToken)) return null;
        // The session is read again so the comparison below uses the disk as it stands after
        // resolution, not the copy read at the start.
        session = ReadAccountSessionForClipboard();
        // Ordinal equality plus the relay check make sure the returned session carries the
        // resolved token for this relay, not some other stored session.
        if (!string.IsNullOrWhiteSpace(session?.AccessToken)
            && string.Equals(session.AccessToken, accessToken, StringComparison.Ordinal)
            && _auth.SessionAllowsRelay(session, serverUrl))
            return session;
        return null;
    }

    /// <summary>
    /// Passes the session owner device, the agent folder file and the settings device to the shared
    /// precedence rule, in that order.
    /// </summary>
    private string ResolveSessionDeviceId(AgentAuthSessionFile? session)
    {
        // A null session adds no device id of its own, so the choice falls to the agent file and
        // then to settings.
        return ResolveEffectiveDeviceId(session?.DeviceId, ReadActiveAgentDeviceId(), SettingsDeviceId);
    }

    /// <summary>
    /// Reads the device id from .vellator/state/device-id under the clipboard folder. Returns null
    /// when there is no folder, when the path fails the safety check, or when the file cannot be
    /// read; otherwise the text is trimmed.
    /// </summary>
    private string? ReadActiveAgentDeviceId()
    {
        var folder = ResolveClipboardFolder()?.LocalPath;
        if (!FolderSessionPathSafety.IsSafeFolderSessionPath(folder))
            return null;
        return FolderSessionPathSafety.TryReadTextFile(
            Path.Combine(folder!, ".vellator", "state", "device-id"), out var agentDeviceId)
            ? agentDeviceId?.Trim()
            : null;
    }

    /// <summary>Precedence: account session owner → active agent folder file →
    /// configured placeholder-free device. An all-placeholder chain resolves "".</summary>
    internal static string ResolveEffectiveDeviceId(string? sessionDeviceId, string? agentFileDeviceId, string? settingsDeviceId)
    {
        // Each candidate is trimmed only after it passes the placeholder test. For example, a
        // session id of " abc " resolves to "abc" without the later candidates being looked at.
        if (!AuthTokenService.IsPlaceholderDeviceId(sessionDeviceId)) return sessionDeviceId!.Trim();
        if (!AuthTokenService.IsPlaceholderDeviceId(agentFileDeviceId)) return agentFileDeviceId!.Trim();
        // A null settings id becomes an empty string before the placeholder test, so this last
        // step never returns null.
        var settings = (settingsDeviceId ?? string.Empty).Trim();
        return AuthTokenService.IsPlaceholderDeviceId(settings) ? string.Empty : settings;
    }

    /// <summary>Adopt a relay-issued (account) device session and persist it as the
    /// shared account session. Throws
    /// <see cref="ClipboardSessionPersistRefusedException"/> when the session could not be
    /// persisted.</summary>
    private bool PersistClipboardAccountSession(
        string accessToken,
        DateTimeOffset accessTokenExpiresAtUtc,
        string refreshToken,
        DateTimeOffset refreshTokenExpiresAtUtc,
        string? serverUrl,
        string? deviceId = null,
        string? ownerUserId = null)
    {
        // Runs the current-operation check before any session object is built or written.
        RequireCurrentClipboardOperation();
        // A blank deviceId falls back to the trimmed settings device, or to null when that is
        // blank too; a given deviceId is trimmed.
        var device = string.IsNullOrWhiteSpace(deviceId) ? NullIfBlank(SettingsDeviceId) : deviceId.Trim();
        // The session stores the API base URL resolved from serverUrl, not serverUrl itself.
        var session = new AgentAuthSessionFile(
            accessToken,
            accessTokenExpiresAtUtc,
            refreshToken,
            refreshTokenExpiresAtUtc,
            device,
            // Register may omit the owner on a session-only path. Keep the account the
            // session was signed in as rather than wiping it.
            NullIfBlank(ownerUserId) ?? ReadAccountSessionForClipboard()?.OwnerUserId,
            RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));
        // Saves with fanOut true. A Superseded refusal raises its own exception inside the helper,
        // and any other refusal becomes ClipboardSessionPersistRefusedException here. So true is
        // the only value this method returns.
        var refusal = PersistCurrentClipboardAccountSession(session, fanOut: true);
        if (refusal != AuthTokenService.AccountSessionPersistRefusal.None)
            throw new ClipboardSessionPersistRefusedException(refusal);
        return true;
    }

    /// <summary>
    /// Turns TryPersistAccountSession into a refusal code: None on success, an exception for
    /// Superseded, otherwise the raw refusal. The write is gated by the current operation's
    /// TryMutateAccountSession.
    /// </summary>
    private AuthTokenService.AccountSessionPersistRefusal PersistCurrentClipboardAccountSession(
        AgentAuthSessionFile session,
        bool fanOut = false)
    {
        if (_auth.TryPersistAccountSession(
            session,
            CurrentClipboardOperation.TryMutateAccountSession,
            fanOut,
            out var refusal))
        {
            return AuthTokenService.AccountSessionPersistRefusal.None;
        }
        // Superseded is thrown rather than returned, so callers reporting refusal codes never see
        // it and it skips the backoff counters.
        if (refusal == AuthTokenService.AccountSessionPersistRefusal.Superseded)
            throw new ClipboardSessionPersistSupersededException();
        return refusal;
    }

    /// <summary>
    /// Throttled warning for a held session store. Once reported, it stays silent until
    /// SupersededStoreReportInterval has passed, and then logs, captures telemetry and calls the QA
    /// tap again.
    /// </summary>
    private void NoteRegistrationHeldBySupersededStore()
    {
        var now = ClipboardUtcNow;
        if (now < _supersededStoreReportUtc) return;
        _supersededStoreReportUtc = now.Add(SupersededStoreReportInterval);
        var tags = new[] { "clipboard-register-store-superseded" };
        const string detail = "clipboard registration held: the account session store is paused or held by another process";
        DiagLog.Warn("CLIPBOARD", detail);
        _log("Clipboard: waiting to register until this device's session store is writable again.");
        Telemetry.CaptureNotice(detail, "launcher-clipboard", tags);
        SessionPersistRefusalCapturedForQa?.Invoke(detail, tags);
    }

    /// <summary>
    /// Volatile access makes a stop set on one thread visible to readers on others.
    /// </summary>
    internal bool RegistrationStopped => Volatile.Read(ref _sessionPersistGaveUp);
    internal event EventHandler? RegistrationStoppedChanged;

    /// <summary>
    /// Raises RegistrationStoppedChanged only when the value actually flips. A throwing handler is
    /// logged without payload and does not reach the caller.
    /// </summary>
    private void SetRegistrationStopped(bool stopped)
    {
        if (Volatile.Read(ref _sessionPersistGaveUp) == stopped) return;
        Volatile.Write(ref _sessionPersistGaveUp, stopped);
        try { RegistrationStoppedChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception e) { LogClipboardExceptionWithoutPayload("registration-stopped-callback", e); }
    }

    /// <summary>QA-only tap fired after the "could not save" telemetry notice is captured: the
    /// notice text plus its tags. Production never sets it (<c>null</c> ⇒ no-op).</summary>
    internal Action<string, string[]>? SessionPersistRefusalCapturedForQa { get; set; }

    /// <summary>Capped backoff between session-save attempts: 30s doubling to a 10-minute
    /// cap. Repeated refusals say the volume is not writable, so hammering the relay with
    /// session registrations is pointless. Internal for a direct cap test.</summary>
    internal static TimeSpan GetSessionPersistRefusalBackoff(int refusals)
        => TimeSpan.FromSeconds(Math.Min(600, 30 << Math.Min(Math.Max(1, refusals) - 1, 5)));

    /// <summary>
    /// None is a successful save. It clears every owner-stamp and register backoff counter and
    /// un-stops registration, which is the only place in this code that clears the stop.
    /// </summary>
    private void NoteOwnerStampRefused(AuthTokenService.AccountSessionPersistRefusal refusal)
    {
        if (refusal == AuthTokenService.AccountSessionPersistRefusal.None)
        {
            _consecutiveOwnerStampRefusals = 0;
            _ownerStampReportUtc = DateTime.MinValue;
            _consecutiveSessionPersistRefusals = 0;
            _sessionPersistRetryUtc = DateTime.MinValue;
            _consecutivePermanentSessionPersistRefusals = 0;
            SetRegistrationStopped(false);
            return;
        }
        // A busy lock is logged only. It adds nothing to the owner-stamp backoff count.
        if (refusal == AuthTokenService.AccountSessionPersistRefusal.LockUnavailable)
        {
            DiagLog.Warn("CLIPBOARD",
                "account session owner stamp skipped: the shared session lock was unavailable");
            return;
        }
        // Every other refusal goes through the owner-stamp throttle, not the register one.
        ReportClipboardSessionPersistRefused(refusal, afterRegister: false);
    }

    private void ReportClipboardSessionPersistRefused(
        AuthTokenService.AccountSessionPersistRefusal refusal,
        bool afterRegister)
    {
        // Throttled: a refusal repeats on every poll/register attempt.
        var now = ClipboardUtcNow;
        // Two separate throttles share this reporter. The register path always counts and moves
        // _sessionPersistRetryUtc, which RegisterClipboardSessionAsync checks before minting
        // again. The owner-stamp path returns early while its own window is open.
        TimeSpan backoff;
        if (afterRegister)
        {
            _consecutiveSessionPersistRefusals++;
            // Backoff doubles from 30s: counts 1 to 5 give 30, 60, 120, 240 and 480 seconds. At 6
            // or more the value would be 960, so it is capped at 600; a count of 0 or less is
            // treated as 1.
            backoff = GetSessionPersistRefusalBackoff(_consecutiveSessionPersistRefusals);
            _sessionPersistRetryUtc = now.Add(backoff);
        }
        else
        {
            if (now < _ownerStampReportUtc) return;
            _consecutiveOwnerStampRefusals++;
            backoff = GetSessionPersistRefusalBackoff(_consecutiveOwnerStampRefusals);
            _ownerStampReportUtc = now.Add(backoff);
        }
        // Maps the refusal to a fixed telemetry cause and a user-facing phrase. Any value not
        // listed, including plain write failures, falls into write-failed.
        var (cause, friendly) = refusal switch
        {
            AuthTokenService.AccountSessionPersistRefusal.LockUnavailable =>
                ("lock-unavailable", "another VellaTor process is holding the session store"),
            AuthTokenService.AccountSessionPersistRefusal.LockFault =>
                ("lock-fault", "this device cannot open the session lock file in its VellaTor data folder"),
            AuthTokenService.AccountSessionPersistRefusal.InvalidSession =>
                ("invalid-session", "the relay returned a session the local store cannot keep"),
            _ => ("write-failed", "the local session store could not be written (disk full or file in use)"),
        };
        // Breadcrumbs only while the run still retries — the stopped event below is
        // sent once per gave-up cycle (fixed strings + an error code).
        var gaveUp = false;
        // Only InvalidSession after a register counts toward giving up. Any other refusal after a
        // register resets that streak, so three InvalidSession refusals in a row are needed.
        // Owner-stamp refusals leave the streak untouched.
        var deviceStopped = afterRegister
            && refusal == AuthTokenService.AccountSessionPersistRefusal.InvalidSession;
        // Resetting here means one different refusal in between restarts the count toward three.
        if (afterRegister && !deviceStopped) _consecutivePermanentSessionPersistRefusals = 0;
        // The third straight InvalidSession sets the stop flag, which makes later registration
        // attempts return early until a successful save clears it.
        if (afterRegister && deviceStopped)
        {
            _consecutivePermanentSessionPersistRefusals++;
            gaveUp = _consecutivePermanentSessionPersistRefusals >= 3;
            if (gaveUp) SetRegistrationStopped(true);
        }
        // The give-up path logs the attempt count, shows the localized stop hint and sends gave-up
        // telemetry. It returns before the retry notice, so the user never sees both.
        if (gaveUp)
        {
            DiagLog.Warn("CLIPBOARD", $"save clipboard session stopped ({cause}) after {_consecutivePermanentSessionPersistRefusals} attempts");
            // Localize only this user-facing surface; the telemetry message below stays English.
            var stopMessage = VellaTor.Core.Localization.Loc.T("ClipboardSync_RegistrationStopped");
            _log($"Clipboard: {friendly}. {stopMessage}");
            ShowHint(stopMessage);
            var stopError = "clipboard registration stopped: the session could not be saved on this device (" + cause + ")";
            var stopTags = new[] { "clipboard-session-persist-gave-up", cause };
            Telemetry.CaptureNotice(stopError, "launcher-clipboard", stopTags);
            SessionPersistRefusalCapturedForQa?.Invoke(stopError, stopTags);
            return;
        }
        // Still retrying: the log gives the backoff rounded to whole seconds. A hint is shown only
        // on the register path, because owner-stamp refusals do not pause the clipboard.
        DiagLog.Warn("CLIPBOARD", $"clipboard session not saved ({cause}); next attempt in {backoff.TotalSeconds:0}s");
        _log($"Clipboard: this device could not save its clipboard session ({friendly}). Retrying in {backoff.TotalSeconds:0}s.");
        if (afterRegister) ShowHint("Clipboard is paused: this device could not save its clipboard session. It will retry automatically.");
        // The message distinguishes "register could not keep the session" from "owner
        // stamp failed", and the refusal cause is the tag dimension — fixed enum-derived strings.
        var error = afterRegister
            ? "clipboard session minted by the relay could not be saved on this device (" + cause + ")"
            : "clipboard session owner could not be saved on this device (" + cause + ")";
        // The cause is the second tag, so refusals can be grouped by cause under one fixed tag.
        var tags = new[] { "clipboard-session-persist-refused", cause };
        Telemetry.CaptureNotice(error, "launcher-clipboard", tags);
        SessionPersistRefusalCapturedForQa?.Invoke(error, tags);
    }

    /// <summary>
    /// Trims non-blank values and maps blank ones to null, so they can be used with ??.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>403 device_session_mismatch ⇒ the local account session does not match this
    /// device: clear it so the device signs in again, never treat as transient.</summary>
    private async Task<bool> HandleDeviceSessionMismatchAsync(HttpStatusCode status, string body)
    {
        // Only a 403 whose body contains device_session_mismatch (case-insensitive) counts;
        // anything else returns false so other handlers can look at it.
        if (status != HttpStatusCode.Forbidden) return false;
        if (string.IsNullOrEmpty(body)
            || body.IndexOf("device_session_mismatch", StringComparison.OrdinalIgnoreCase) < 0)
            return false;
        // Within a minute of the last clear it reports the mismatch as handled without clearing
        // again, so a burst of 403s causes one re-sign-in.
        if (DateTime.UtcNow - _lastDeviceMismatchHealUtc < TimeSpan.FromMinutes(1)) return true;
        _lastDeviceMismatchHealUtc = DateTime.UtcNow;
        DiagLog.Warn("CLIPBOARD", $"device_session_mismatch (sent device={DeviceId}) — clearing local session to re-sign-in");
        _log("Clipboard: device/session mismatch — signing this device in again.");
        // If the clear is refused, the failure surfaces as a cancellation instead of being left as
        // a stale session.
        if (!await ClipboardStorageAsync(() =>
                _auth.TryClearAccountSession(CurrentClipboardOperation.TryMutateAccountSession)))
            throw new OperationCanceledException("Clipboard session retirement was refused.");
        // Empties the cached effective device id so it is resolved again after the new sign-in.
        _effectiveDeviceId = string.Empty;
        return true;
    }

    /// <summary>
    /// Matches only a 403 whose body contains device_revoked, ignoring case; it has no side
    /// effects.
    /// </summary>
    internal static bool IsDeviceRevokedResponse(HttpStatusCode status, string body)
        => status == HttpStatusCode.Forbidden
            && !string.IsNullOrEmpty(body)
            && body.IndexOf("device_revoked", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>403 device_revoked means the account owner reset or revoked THIS account from
    /// another of its devices — that cannot be cleared by signing in again. Park the
    /// clipboard breaker, remember the API token that was rejected, and trip the GUI
    /// dead-end exactly once. <c>true</c> when the body is a device_revoked response.</summary>
    private async Task<bool> HandleDeviceRevokedAsync(HttpStatusCode status, string body)
    {
        // Every revoked response pushes the clipboard backoff forward and records the current API
        // token as rejected. The dead-end signal and failure log fire only the first time, because
        // _deviceRevokedSignaled is never cleared here.
        if (!IsDeviceRevokedResponse(status, body)) return false;
        _clipboardBackoffUntil = ClipboardUtcNow.Add(DeviceRevokedBackoff);
        _rejectedApiToken = await ClipboardStorageAsync(() => ApiToken);
        if (_deviceRevokedSignaled) return true;
        _deviceRevokedSignaled = true;
        DiagLog.Fail("CLIPBOARD", "auth", "device_revoked (device=" + DeviceId + ") — account reset or device revoked from another device; parking until re-sign-in", null);
        _log("Clipboard: this device was reset or revoked from another device — sign in again to reconnect.");
        SignalAuthDeadEnd();
        return true;
    }

    /// <summary>
    /// Registers this device with the relay and persists the session it returns. Returns false when
    /// a gate blocks the attempt, the relay rejects it, the reply is unusable, or the save is
    /// refused. The refusal exceptions thrown by the persist helpers are caught below and passed to
    /// the throttled reporter.
    /// </summary>
    private async Task<bool> RegisterClipboardSessionAsync(string? serverUrl)
    {
        var apiToken = await ClipboardStorageAsync(() => ApiToken);
        // The gate is given the last rejected API token. When it declines, the idle notice is
        // logged only once per service, and its text depends on whether a live account session and
        // configured folders exist.
        if (!ShouldAttemptRegistration(apiToken, _rejectedApiToken))
        {
            if (!_signInNoticeLogged)
            {
                _signInNoticeLogged = true;
                _log(ClipboardIdleNotice(
                    await ClipboardStorageAsync(_auth.HasLiveAccountSession),
                    _settings.Raw?.Folders is { Count: > 0 }));
            }
            return false;
        }

        var userId = ConfiguredUserId;
        // No configured user id means nothing to register as.
        if (string.IsNullOrWhiteSpace(userId)) return false;
        // Persisted outcome from an earlier registration that this volume could not
        // keep: do not mint another identity and do not hammer the relay every poll
        // cycle - wait out the backoff window first, and stop once registration gave up.
        if (ClipboardUtcNow < _sessionPersistRetryUtc || _sessionPersistGaveUp) return false;

        // While session writes are superseded, registering would mint a session that could not be
        // saved, so the attempt stops with a throttled notice.
        if (await ClipboardStorageAsync(() => _auth.AccountSessionWritesSuperseded))
        {
            NoteRegistrationHeldBySupersededStore();
            return false;
        }
        try
        {
            // An eight-second timeout keeps one stalled register call from holding up the poll
            // cycle.
            using var client = EmailAuthClient.CreateStrictRelayClient(_registerTransportForQa);
            client.Timeout = TimeSpan.FromSeconds(8);
            // Identify this desktop to the relay with its account session (the relay binds the
            // registration to the bearer session's account).
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiToken);
            // The body asks the relay to reset and issue a clipboard-session role. The device name
            // falls back to the machine name when settings have none, and the public key is built
            // from the settings device id.
            using var response = await GuardClipboardOperationAsync(() => client.PostAsJsonAsync(
                serverUrl + "/devices/register",
                new
                {
                    device_id = SettingsDeviceId,
                    user_id = userId,
                    device_name = string.IsNullOrWhiteSpace(_settings.Raw?.DeviceName)
                        ? Environment.MachineName
                        : _settings.Raw!.DeviceName,
                    platform = LauncherHelpers.GetPlatformToken(),
                    public_key = MainWindow.BuildDevicePublicKey(SettingsDeviceId),
                    role = "clipboard-session",
                    reset = true
                }));
            if (!response.IsSuccessStatusCode)
            {
                await NotifyStatusHintAsync(response.StatusCode);
                var status = response.StatusCode;
                // 401 and 403 record this API token as rejected, so the gate can skip it later.
                // They may also trip the sign-in dead end, depending on live-session and folder
                // state.
                if (status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden)
                {
                    _rejectedApiToken = apiToken;
                    if (ShouldSignalAuthDeadEnd(await ClipboardStorageAsync(_auth.HasLiveAccountSession), hasConfiguredFolder: ResolveClipboardFolder() is not null, false))
                        SignalAuthDeadEnd();
                    return false;
                }
                _log($"Clipboard session registration failed: HTTP {(int)response.StatusCode}");
                DiagLog.Fail("CLIPBOARD", "register session", $"http={(int)response.StatusCode} {response.StatusCode}", null);
                return false;
            }
            var body = await GuardClipboardOperationAsync(() => response.Content.ReadFromJsonAsync<ClipboardRegistrationResponse>());
            // Both tokens are required; a reply missing either one is dropped without saving
            // anything.
            if (body == null || string.IsNullOrWhiteSpace(body.AccessToken) || string.IsNullOrWhiteSpace(body.RefreshToken))
            {
                DiagLog.Fail("CLIPBOARD", "register session", "server returned no access/refresh token", null);
                return false;
            }
            // Both expiry strings must parse, or the reply is dropped and nothing is saved.
            if (!DateTimeOffset.TryParse(body.AccessTokenExpiresAtUtc, out var accessExpiry)
                || !DateTimeOffset.TryParse(body.RefreshTokenExpiresAtUtc, out var refreshExpiry))
            {
                DiagLog.Fail("CLIPBOARD", "register session", "server returned unparseable token expiry", null);
                return false;
            }
            // The reply's device id wins over the settings device, and the reply's user id becomes
            // the owner. A refused or superseded save throws into the matching catch below.
            await ClipboardStorageAsync(() => PersistClipboardAccountSession(
                body.AccessToken!,
                accessExpiry,
                body.RefreshToken!,
                refreshExpiry,
                serverUrl,
                string.IsNullOrWhiteSpace(body.DeviceId) ? SettingsDeviceId : body.DeviceId,
                body.UserId));
            // A successful save clears the register-path backoff and give-up streak so the next
            // refusal starts from 30 seconds again.
            _consecutiveSessionPersistRefusals = 0;
            _sessionPersistRetryUtc = DateTime.MinValue;
            _consecutivePermanentSessionPersistRefusals = 0;
            // Never log the session credential or account id text.
            _log("Clipboard: registered independent session.");
            DiagLog.Ok("CLIPBOARD", "register session");
            NoteAuthSuccess();
            return true;
        }
        catch (ClipboardSessionPersistRefusedException refused)
        {
            // Each catch checks the operation is still current before it reports, so a superseded
            // attempt cannot touch the new operation's state.
            await RequireCurrentClipboardOperationAsync();
            ReportClipboardSessionPersistRefused(refused.Refusal, afterRegister: true);
            return false;
        }
        catch (ClipboardSessionPersistSupersededException)
        {
            await RequireCurrentClipboardOperationAsync();
            DiagLog.Warn("CLIPBOARD", "clipboard session not saved: the session store is paused or held by another VellaTor process");
            return false;
        }
        catch (Exception ex)
        {
            // Catch-all: non-transient errors also go to the user log, and every failure pauses
            // after a connectivity failure.
            await RequireCurrentClipboardOperationAsync();
            if (!TransientNetworkError.Is(ex)) _log("Clipboard session registration error: " + FormatExceptionForLog(ex));
            LogClipboardExceptionWithoutPayload("register session", ex);
            NotifyExceptionHint(ex, OperationRegisterClipboardSession);
            PauseAfterConnectivityFailure();
            return false;
        }
    }

    /// <summary>
    /// Tries a background refresh first and falls back to a new registration when it yields no
    /// access token. Any exception ends in a logged, paused false.
    /// </summary>
    private async Task<bool> TryRefreshTokenAsync(string? serverUrl)
    {
        try
        {
            var refreshed = await CurrentClipboardOperation.RunBackgroundAsync(() => _auth.TryRefreshAccountSessionAsync(serverUrl));
            if (!string.IsNullOrWhiteSpace(refreshed?.AccessToken))
            {
                _log("Clipboard: access token refreshed.");
                return true;
            }
            return await GuardClipboardOperationAsync(() => RegisterClipboardSessionAsync(serverUrl));
        }
        catch (Exception ex)
        {
            await RequireCurrentClipboardOperationAsync();
            if (!TransientNetworkError.Is(ex)) _log("Clipboard token refresh error: " + FormatExceptionForLog(ex));
            NotifyExceptionHint(ex, OperationRefreshClipboardSession);
            PauseAfterConnectivityFailure();
            return false;
        }
    }

    private Task<bool> TryRefreshClipboardAccountTokenAsync(string? serverUrl)
        => GuardClipboardOperationAsync(() => TryRefreshTokenAsync(serverUrl));

    /// <summary>
    /// Counts 401s since the last auth success. Recovery is still attempted each time, but true is
    /// returned only for the first 401. For example, a second 401 before NoteAuthSuccess gives 2
    /// and so false, even if a token was adopted.
    /// </summary>
    private async Task<bool> RecoverFromUnauthorizedAsync(string? serverUrl, string deadToken)
    {
        var unauthorized = ++_unauthorizedSinceAuthSuccess;
        var recovered = await GuardClipboardOperationAsync(() => TryAdoptDiskRotatedTokenOrRefreshAsync(serverUrl, deadToken));
        return unauthorized <= 1 && recovered;
    }

    /// <summary>
    /// If the disk already holds a different access token than the one the relay rejected, that
    /// token is adopted and no refresh is made. Otherwise this falls back to refresh and then
    /// registration.
    /// </summary>
    private async Task<bool> TryAdoptDiskRotatedTokenOrRefreshAsync(string? serverUrl, string deadToken)
    {
        var onDisk = await GuardClipboardOperationAsync(() => ResolveClipboardAccountSessionAsync(serverUrl));
        if (!string.IsNullOrWhiteSpace(onDisk?.AccessToken)
            && !string.Equals(onDisk.AccessToken, deadToken, StringComparison.Ordinal))
        {
            DiagLog.Ok("CLIPBOARD", "401 but disk token rotated by peer — adopting new token, skipping refresh");
            return true;
        }
        return await GuardClipboardOperationAsync(() => TryRefreshClipboardAccountTokenAsync(serverUrl));
    }

    /// <summary>
    /// Reads the clipboard image as PNG Base64. (true, null) means no image format was offered;
    /// (false, null) means the image could not be read or is still in its retry window. A source is
    /// created and disposed here only when the caller did not pass one.
    /// </summary>
    private async Task<ClipboardSnapshotValueRead> TryReadClipboardImageAsPngBase64Async(
        Avalonia.Input.Platform.IClipboard clipboard,
        IClipboardImageSource? capturedSource = null)
    {
        using var ownedSource = capturedSource == null
            ? new AvaloniaClipboardImageSource(clipboard)
            : null;
        var source = capturedSource ?? ownedSource!;
        var formats = (await source.GetDataFormatsAsync()).ToArray();
        // Duplicate format names that differ only in case are collapsed, keeping the first one
        // seen.
        var imageFormats = formats
            .Where(ClipboardImageTransfer.IsLikelyImageFormat)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // No image formats also clears the failure memory, so a later image with a previously
        // failed signature gets converted straight away.
        if (imageFormats.Length == 0)
        {
            _lastFailedImageSignature = string.Empty;
            return new(true, null);
        }

        // The signature is the sorted format list. For example, PNG and image/png, if both count
        // as image formats, give "image/png|PNG" whatever order the clipboard lists them in.
        var signature = string.Join("|", imageFormats.OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
        // The same image-format signature only gets one expensive conversion attempt per retry
        // window, so repeated polls do not re-convert an image that already failed.
        var sameAsLastFailure = string.Equals(
            signature,
            _lastFailedImageSignature,
            StringComparison.Ordinal);
        // A signature that failed before is skipped until the retry window passes, so each poll
        // does not convert it again.
        if (sameAsLastFailure && DateTime.UtcNow < _imageConversionRetryAtUtc)
        {
            return new(false, null);
        }

        var transfer = new ClipboardImageTransfer(
            source,
            new ClipboardImageConverter(_log));
        var payload = await transfer.ReadPngBase64Async();
        if (!string.IsNullOrWhiteSpace(payload))
        {
            _lastFailedImageSignature = string.Empty;
            return new(true, payload);
        }
        // Every failure restarts the retry window. Only a new signature is logged, so each failing
        // image set is described once.
        _imageConversionRetryAtUtc = DateTime.UtcNow.Add(
            ImageConversionRetryWindow);
        if (!sameAsLastFailure)
        {
            _lastFailedImageSignature = signature;
            if (transfer.LastFailure == ClipboardImageReadFailure.TooLarge)
            {
                _log("Clipboard: image exceeds the 8388608 byte limit and was not read.");
            }
            else
            {
                var detail = await DescribeImageFormatsAsync(source, imageFormats);
                _log(transfer.LastFailure == ClipboardImageReadFailure.NoReadableBytes
                    ? $"Clipboard: {imageFormats.Length} image format(s) offered but every one returned no data, " +
                      $"so the image could not be read ({detail})."
                    : $"Clipboard: image data read but conversion to PNG failed ({detail}).");
            }
        }
        return new(false, null);
    }

    /// <summary>Per-format class of the data a source returned for <paramref name="imageFormats"/> —
    /// exposes images an empty bitmap hides. Logged once per signature.</summary>
    private static async Task<string> DescribeImageFormatsAsync(
        IClipboardImageSource source,
        string[] imageFormats)
    {
        // Builds one entry per format: the name and byte count when bytes were extracted,
        // otherwise the name plus null or the runtime type of the returned data.
        var parts = new List<string>(imageFormats.Length);
        foreach (var format in imageFormats)
        {
            var data = await source.GetDataAsync(format);
            var bytes = ClipboardImageTransfer.ExtractBytes(data);
            parts.Add(bytes is { Length: > 0 } ? $"{format} {bytes.Length}B" : format + " " + (data == null ? "null" : data.GetType().Name));
        }
        return string.Join(", ", parts);
    }

    private static bool TryDecodeImagePayload(
        string payloadBase64,
        out Avalonia.Media.Imaging.Bitmap? bitmap,
        out byte[] bytes)
    {
        try
        {
            // Every 4-character Base64 block represents at most 3 decoded bytes. This conservative
            // arithmetic rejects oversized text before allocating it.
            if ((long)(payloadBase64.Length / 4) * 3 > 536870914L)
            {
                throw new ArgumentException("Clipboard image payload exceeds the native limit.");
            }
            // The check above runs before this decode: 715827892 characters give 178956973 blocks
            // times 3, which is 536870919, over the limit. The decoded length is checked again
            // below, and any exception, including malformed Base64, ends as false with a null
            // bitmap and empty bytes.
            var pngBytes = Convert.FromBase64String(payloadBase64);
            if (pngBytes.Length > 536870912)
            {
                throw new ArgumentException("Clipboard image payload exceeds the native limit.");
            }
            return TryDecodeImageBytes(pngBytes, out bitmap, out bytes);
        }
        catch
        {
            bitmap = null;
            bytes = [];
            return false;
        }
    }

    /// <summary>
    /// Bytes refused by ClipboardReceivedPng never reach the bitmap decoder. Success also needs
    /// non-empty bytes, and a decoder exception gives false, a null bitmap and empty bytes.
    /// </summary>
    private static bool TryDecodeImageBytes(
        byte[] pngBytes,
        out Avalonia.Media.Imaging.Bitmap? bitmap,
        out byte[] bytes)
    {
        try
        {
            bytes = pngBytes;
            if (ClipboardReceivedPng.Refuse(pngBytes))
            {
                bitmap = null;
                bytes = [];
                return false;
            }
            using var stream = new MemoryStream(bytes);
            bitmap = new Avalonia.Media.Imaging.Bitmap(stream);
            return bytes.Length != 0;
        }
        catch
        {
            bitmap = null;
            bytes = [];
            return false;
        }
    }

    /// <summary>Reads the clipboard back AFTER writing the remote image and compares the decoded PNG
    /// bytes to what we applied, retrying briefly in case another app re-asserts its own
    /// content.</summary>
    private async Task<bool> VerifyAppliedClipboardImageAsync(
        Avalonia.Input.Platform.IClipboard clipboard,
        byte[] expectedPngBytes)
    {
        // Reads the clipboard up to ImageApplyVerificationAttempts times with a fresh source each
        // time. It waits only between attempts, so 3 attempts wait twice, and returns false if no
        // read matches.
        for (var attempt = 0;
             attempt < ImageApplyVerificationAttempts;
             attempt++)
        {
            using var source = new AvaloniaClipboardImageSource(clipboard);
            if (await ClipboardImageVerifier.MatchesAsync(
                    source,
                    new ClipboardImageConverter(_log),
                    expectedPngBytes))
            {
                return true;
            }
            if (attempt < ImageApplyVerificationAttempts - 1)
                await Task.Delay(ImageApplyVerificationDelay);
        }
        return false;
    }

    /// <summary>
    /// Posts the applied acknowledgement for eventId. It returns true only when the operation,
    /// history mode and applied generation still match both before sending and after the response,
    /// and the status counts as a successful ack.
    /// </summary>
    private async Task<bool> TryNotifyAppliedAsync(
        HttpClient client,
        string? serverUrl,
        long eventId,
        string contentType,
        long generation,
        string? appliedFormat = null,
        bool historyOperation = false)
    {
        try
        {
            // The request is cancelled after ShortRequestTimeout, so a hung ack cannot hold the
            // apply path.
            using var appliedCts = new CancellationTokenSource(ShortRequestTimeout);
            Task<HttpResponseMessage> ackTask;
            // Check and send form one automatic side effect: the operation boundary may only pass
            // while no automatic applied acknowledgement is mid-delivery.
            await RequireCurrentClipboardOperationAsync();
            // The currentness check and the start of the POST happen under the consent gate, so no
            // operation boundary can pass between them. Only the send is started here, because C#
            // does not allow an await inside a lock.
            lock (_automaticConsentGate)
            {
                if (!IsCurrentAppliedOperation())
                    return false;
                CurrentClipboardOperation.CheckMemory();
                ackTask = client.PostAsJsonAsync(serverUrl + "/clipboard/applied", new
                {
                    eventId,
                    receiverPlatform = _platformToken,
                    receiverDeviceId = DeviceId,
                    contentType,
                    appliedFormat
                }, cancellationToken: appliedCts.Token);
            }
            // The response is awaited outside the gate, so the next operation is not blocked while
            // it waits.
            using var ackRes = await ackTask;
            // The response can complete concurrently with a new operation. Re-check before
            // observing the response content.
            if (!IsCurrentAppliedOperation())
                return false;
            await RequireCurrentClipboardOperationAsync();
            // A rejected status is logged as retryable and turned into a status hint.
            if (IsSuccessfulAppliedAck(ackRes.StatusCode)) return true;
            _log($"Clipboard applied-ack rejected: HTTP {(int)ackRes.StatusCode}; event will be retried.");
            await NotifyStatusHintAsync(ackRes.StatusCode);
            return false;
        }
        catch (Exception ex)
        {
            // Superseded-sync exits control flow silently: it must not inject a phantom non-current
            // acknowledgement into the new operation's diagnostics or retry state.
            if (!IsCurrentAppliedOperation())
                return false;
            // Reached only while still current, so the failure telemetry and throttled log belong
            // to this operation.
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("clipboard applied-ack POST failed", "launcher", new[] { "clipboard-applied-ack-failed" });
            LogSyncErrorThrottled("Clipboard applied-ack failed: " + FormatExceptionForLog(ex) + "; event will be retried.");
            NotifyExceptionHint(ex, OperationApplyRemoteClipboard);
            return false;
        }

        // Generation is read with Volatile so a bump made on another thread is seen at each check.
        bool IsCurrentAppliedOperation() =>
            CurrentClipboardOperation.IsCurrent
            && historyOperation == CurrentClipboardOperation.IsHistoryOperation
            && Volatile.Read(ref _clipboardAppliedGeneration) == generation;
    }
}

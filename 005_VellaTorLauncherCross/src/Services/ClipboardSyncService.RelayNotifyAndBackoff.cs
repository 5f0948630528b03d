/*
 * Reports skipped relay events, sets the request headers, and turns HTTP statuses and exceptions
 * into backoff deadlines, relay-health signals, hints and log lines for the clipboard sync loop.
 * Failure counters (auth, connectivity, poll timeout) grow with each failure and drive exponential
 * backoffs that are written to _clipboardBackoffUntil; MarkRelayHealthy, NoteAuthSuccess and
 * NotifySessionRepaired reset them. Automatic work is tied to a generation number that is checked
 * under _automaticConsentGate before and after each await, so work from a superseded run returns
 * without side effects. Undecryptable events are tracked by reference-passed counters and clocks,
 * and an event is retired once its wait limit is crossed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using StructLayoutAttribute = System.Runtime.InteropServices.StructLayoutAttribute;
using Uri = System.Uri;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Reports a receiver skip to the relay. The caller holds its cursor and
    /// its proof until this returns true. Never logs the payload, never throws.
    /// </summary>
    private async Task<bool> TryNotifySkippedAsync(HttpClient client, string serverUrl,
        long eventId, string reason, long generation)
    {
        // The step log records only the event id and the reason string, never payload content.
        DiagLog.Step("CLIPBOARD", $"remote event {eventId} not applied: reason={reason}");
        try
        {
            // The client's own timeout is infinite, so this source is the only deadline on the
            // POST; it is disposed only after the awaited response, so it covers the whole
            // request.
            using var skippedCts = new CancellationTokenSource(ShortRequestTimeout);
            // Checked before taking the lock, because awaiting is not allowed inside a lock
            // statement.
            await RequireCurrentClipboardOperationAsync();

            // The send is started inside the lock but awaited outside it, so the generation check
            // and the start of the POST cannot be split by a concurrent generation bump.
            Task<HttpResponseMessage> pending;
            lock (_automaticConsentGate)
            {
                // A stale generation returns false, so the caller keeps its cursor and proof
                // exactly as it would after a failed POST.
                if (!IsAutomaticRunCurrent(generation))
                    return false;
                CurrentClipboardOperation.CheckMemory();
                pending = client.PostAsJsonAsync(
                    serverUrl + "/clipboard/skipped",
                    new
                    {
                        eventId,
                        receiverPlatform = _platformToken,
                        receiverDeviceId = DeviceId,
                        reason,
                    },
                    skippedCts.Token);
            }
            // The response is disposed on every return path from this block.
            using (var response = await pending)
            {
                // Checked again after the await because the session may have been repaired while
                // the POST was in flight; a late success from an old generation still reports
                // false.
                if (!IsAutomaticRunCurrent(generation))
                    return false;
                await RequireCurrentClipboardOperationAsync();
                if (response.IsSuccessStatusCode)
                    return true;

                // Any non-2xx status keeps the cursor held; NotifyStatusHintAsync then applies the
                // backoff that fits the status (auth, 429, 404 or 5xx).
                _log($"Clipboard skipped-ack rejected: HTTP {(int)response.StatusCode}; event cursor held.");
                await NotifyStatusHintAsync(response.StatusCode);
                return false;
            }
        }
        catch (Exception ex)
        {
            // Once the run is stale, exceptions are dropped without telemetry or hints, so
            // cancelled old work stays quiet.
            if (!IsAutomaticRunCurrent(generation))
                return false;
            // A failed skipped-ack keeps the event and its proof held, so a
            // later tick can retry the report.
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "clipboard skipped-ack POST failed", "launcher", ["clipboard-skipped-ack-failed"]);
            // Only exception type names and a network reason are logged; the message text and the
            // URL are left out.
            LogSyncErrorThrottled("Clipboard skipped-ack failed: " + FormatExceptionForLog(ex) + "; event cursor held.");
            // Reported under the apply-remote operation, which is not in IsServerOperation, so a
            // cancellation here gives the local-operation hint.
            NotifyExceptionHint(ex, OperationApplyRemoteClipboard);
            return false;
        }
    }

    /// <summary>
    /// Sets the bearer token plus device and folder headers on the shared client's default headers,
    /// so they apply to every later request on that client.
    /// </summary>
    private void ApplyClipboardHeaders(HttpClient client, string accessToken)
    {
        // Test hook run before the headers change.
        BeforeHeadersForQa?.Invoke();
        client.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        ReplaceHeader(client, "X-Device-Id", DeviceId);
        // When no folder resolves, the empty string makes ReplaceHeader drop X-Folder-Id instead
        // of sending an empty value.
        ReplaceHeader(client, "X-Folder-Id",
            ResolveClipboardFolder()?.FolderId ?? string.Empty);
    }

    /// <summary>
    /// Accepts the whole 2xx range inclusive: 200 and 204 pass, while 199 and 304 do not.
    /// </summary>
    internal static bool IsSuccessfulAppliedAck(HttpStatusCode statusCode)
    {
        int code = (int)statusCode;
        return code is >= 200 and <= 299;
    }

    /// <summary>
    /// Remove-then-add keeps at most one value per header name; a blank value leaves the header
    /// absent.
    /// </summary>
    private static void ReplaceHeader(HttpClient client, string name, string value)
    {
        client.DefaultRequestHeaders.Remove(name);
        if (!string.IsNullOrWhiteSpace(value))
            client.DefaultRequestHeaders.Add(name, value);
    }

    /// <summary>
    /// Redirects are turned off, and pooled connections are recycled after 5 minutes of life or 2
    /// minutes idle.
    /// </summary>
    private static HttpClient CreateClipboardHttpClient()
    {
        // Bounded, stale-aware connection management for a process-lifetime
        // clipboard client.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
        };
        // The handler is wrapped by the core client factory rather than used directly.
        var client = VellaTor.Core.ClientVersionInfo.CreateGuardedClient(handler);
        // Per-request deadlines come from each caller's cancellation token, so a long poll is not
        // cut off by a global timeout.
        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        return client;
    }

    /// <summary>
    /// A long poll that died on a dead path should not be retried on the same
    /// connection pool.
    /// </summary>
    private void ResetClipboardHttpClient()
    {
        // The new client is stored before the old one is disposed, so later readers of _httpClient
        // never get a disposed instance; a request already running on the old client may still
        // fail.
        var previous = _httpClient;
        // A test factory, when set, replaces the production client.
        _httpClient = _httpClientFactoryForQa?.Invoke() ?? CreateClipboardHttpClient();
        previous.Dispose();
    }

    /// <summary>
    /// Maps a non-success status to a backoff deadline, relay health and a hint. 401 and 403 count
    /// toward the auth streak; any other status resets that streak first.
    /// </summary>
    private async Task NotifyStatusHintAsync(HttpStatusCode statusCode)
    {
        // A status response means the relay answered, so no connectivity retry is left pending.
        _connectivityRetryScheduled = false;
        if (statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            _consecutiveAuthFailures++;
            // The ?? fallback is never used here, because GetStatusBackoff always returns a value
            // for 401/403.
            var backoff = GetStatusBackoff(statusCode, _consecutiveAuthFailures) ?? TimeSpan.FromSeconds(5);
            double backoffSeconds = backoff.TotalSeconds;
            _clipboardBackoffUntil = ClipboardUtcNow.Add(backoff);

            // Exactly one warning per streak, on the first failure, naming which credential was
            // rejected.
            if (_consecutiveAuthFailures == 1)
            {
                string rejectionClass = statusCode == HttpStatusCode.Forbidden
                    ? "http=403 account bearer rejected"
                    : "http=401 account token rejected; refresh/re-register failed";
                DiagLog.Warn("CLIPBOARD", "auth pending recovery: " + rejectionClass +
                    " (folder metadata=" + ActiveFolderId + ")");
            }
            // From the third failure on, the dead-end callback fires when there is no live
            // session, or when a folder is configured; it does not fire when there is a live
            // session but no folder. Device revocation is never claimed on this path.
            bool deadEnd = _consecutiveAuthFailures >= 3
                && ShouldSignalAuthDeadEnd(
                    hasLiveAccountSession: await ClipboardStorageAsync(_auth.HasLiveAccountSession),
                    hasConfiguredFolder: ResolveClipboardFolder() != null,
                    deviceRevoked: false);
            if (deadEnd)
                SignalAuthDeadEnd();
            // An equality test, so the parked diagnostic and telemetry are sent once per streak,
            // when GetStatusBackoff first switches to TerminalAuthParkInterval.
            if (_consecutiveAuthFailures == 6)
            {
                // Parked: slow re-probes until sign-in, with one diagnostic.
                DiagLog.Warn("CLIPBOARD", $"parked after {_consecutiveAuthFailures} consecutive HTTP {(int)statusCode} — " +
                    $"re-probing every {TerminalAuthParkInterval.TotalMinutes:0} min until sign-in");
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "Clipboard auth parked after " + _consecutiveAuthFailures + " consecutive HTTP " + (int)statusCode +
                    " responses; polling drops to once per " + TerminalAuthParkInterval.TotalMinutes.ToString("0") +
                    " min until the user signs in again.", "launcher-clipboard", ["launcher-clipboard-auth-parked"]);
            }
            // The hint shows the backoff in seconds; with no folder it asks for sign-in instead.
            ShowHint(GetAuthFailureHint(hasFolder: ResolveClipboardFolder() != null, backoffSeconds));
            return;
        }

        // Any non-auth answer ends the auth streak, so a later 401 starts again at the 5-second
        // step.
        _consecutiveAuthFailures = 0;

        // A 429 gets a fixed pause rather than one that grows.
        if (statusCode == HttpStatusCode.TooManyRequests)
        {
            var backoff = GetStatusBackoff(statusCode, _consecutiveAuthFailures) ?? RateLimitBackoff;
            _clipboardBackoffUntil = ClipboardUtcNow.Add(backoff);
            ShowHint($"Clipboard: server rate limit reached - pausing for {RateLimitBackoff.TotalSeconds:0}s.");
        }
        else if (statusCode == HttpStatusCode.NotFound)
        {
            // No auto-retry: a 404 means the relay predates this endpoint
            // (or a proxy is not routing /clipboard).
            _setRelayHealth?.Invoke(false, "Shell_RelayClipboardRouteUnavailable");
            ShowHint("Clipboard: the server did not recognise the clipboard endpoint. "
                   + "The relay may be out of date, or something in front of it is not "
                   + "routing /clipboard.");
            // The 404 telemetry is sent once until MarkRelayHealthy re-arms the flag, while the
            // hint can repeat within ShowHint's throttle.
            if (!_clipboardRouteMissingReported)
            {
                _clipboardRouteMissingReported = true;
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "clipboard endpoint answered HTTP 404 — relay too old, or a proxy is not routing /clipboard",
                    "launcher-clipboard",
                    ["clipboard-route-404"]);
            }
        }
        else if ((int)statusCode >= 500)
        {
            // 5xx answers share the connectivity counter with network failures, so a mix of the
            // two keeps growing one backoff: for example, the 3rd failure waits 20s.
            _consecutiveConnectivityFailures++;
            var backoff = GetStatusBackoff(statusCode, _consecutiveConnectivityFailures) ??
                GetPollTimeoutBackoff(_consecutiveConnectivityFailures);
            _clipboardBackoffUntil = ClipboardUtcNow.Add(backoff);
            _setRelayHealth?.Invoke(false, "Shell_RelayUnhealthy");
            ShowHint($"Clipboard: server temporarily unavailable (HTTP {(int)statusCode}) - retrying in {backoff.TotalSeconds:0}s.");
        }
    }

    private void SignalAuthDeadEnd()
    {
        // Latches, so the callback runs at most once until NoteAuthSuccess or
        // NotifySessionRepaired clears the flag.
        if (_authDeadEndSignaled) return;
        _authDeadEndSignaled = true;
        try { _onAuthDeadEnd?.Invoke(); }
        catch (Exception ex)
        {
            // The callback is app-supplied; a throw there must not undo the
            // loop's own deterministic teardown.
            LogClipboardExceptionWithoutPayload("auth-dead-end-callback", ex);
        }
    }

    /// <summary>
    /// True only for a non-blank token that differs, by exact ordinal match, from the last rejected
    /// one, so the same rejected token is not re-sent to registration.
    /// </summary>
    internal static bool ShouldAttemptRegistration(string? apiToken, string? rejectedApiToken)
    {
        return !string.IsNullOrWhiteSpace(apiToken)
            && !string.Equals(apiToken, rejectedApiToken, StringComparison.Ordinal);
    }

    /// <summary>
    /// Checked in order: the account session first, then the folder, so a signed-out user with no
    /// folder is told to sign in.
    /// </summary>
    internal static string ClipboardIdleNotice(bool hasLiveAccountSession, bool hasConfiguredFolder)
    {
        if (!hasLiveAccountSession)
            return "Clipboard idle: sign in to your account to enable clipboard sync.";
        if (!hasConfiguredFolder)
            return "Clipboard idle: add a synced folder to turn on clipboard sync for this device.";
        return "Clipboard idle: preparing this device's session — clipboard sync will start shortly.";
    }

    /// <summary>
    /// Revocation or a missing session always counts as a dead end; with a live session the outcome
    /// depends only on whether a folder is configured.
    /// </summary>
    internal static bool ShouldSignalAuthDeadEnd(
        bool hasLiveAccountSession,
        bool hasConfiguredFolder,
        bool deviceRevoked)
    {
        if (deviceRevoked)
            return true;
        if (!hasLiveAccountSession)
            return true;
        return hasConfiguredFolder;
    }

    /// <summary>
    /// The seconds value is interpolated without formatting, so a 5-second backoff reads as "5s".
    /// </summary>
    internal static string GetAuthFailureHint(bool hasFolder, double backoffSeconds)
    {
        if (!hasFolder)
            return "Clipboard: sign-in required — sign in to your account to resume clipboard sync.";
        return $"Clipboard: auth failed — pausing for {backoffSeconds}s. Re-join the folder if this persists.";
    }

    /// <summary>
    /// Returns null for statuses it does not classify (for example 404), and the caller then picks
    /// its own fallback.
    /// </summary>
    internal static TimeSpan? GetStatusBackoff(HttpStatusCode statusCode, int consecutiveFailures)
    {
        if (statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // Counts below 1 are treated as 1, so a zero counter still gets the first step.
            int failures = Math.Max(1, consecutiveFailures);
            if (failures >= 6)
                return TerminalAuthParkInterval;

            // 5·2^(n−1) seconds with the exponent capped at 4: failures 1..5 give 5, 10, 20, 40
            // and 80 seconds, and the 80 is capped to 60 below. Failure 6 and later return the
            // park interval instead.
            var seconds = 5 * (1 << Math.Min(failures - 1, 4));
            return TimeSpan.FromSeconds(Math.Min(60, seconds));
        }

        if (statusCode == HttpStatusCode.TooManyRequests)
            return RateLimitBackoff;

        if ((int)statusCode >= 500)
        {
            int failures = Math.Max(1, consecutiveFailures);
            // Same curve as auth without the park step: the 5th and later 5xx all wait 60s.
            var seconds = 5 * (1 << Math.Min(failures - 1, 4));
            return TimeSpan.FromSeconds(Math.Min(60, seconds));
        }

        return null;
    }

    /// <summary>
    /// Doubles from 1s: failures 1..7 give 1, 2, 4, 8, 16, 32 and 64 seconds, capped at 60; the
    /// exponent cap of 6 keeps the shift from growing further.
    /// </summary>
    internal static TimeSpan GetConnectivityBackoff(int consecutiveConnectivityFailures)
    {
        int failures = Math.Max(1, consecutiveConnectivityFailures);
        var seconds = 1 << Math.Min(failures - 1, 6);
        return TimeSpan.FromSeconds(Math.Min(60, seconds));
    }

    /// <summary>
    /// Same curve as GetConnectivityBackoff but fed by the separate poll-timeout counter.
    /// </summary>
    internal static TimeSpan GetPollTimeoutBackoff(int consecutivePollTimeouts)
    {
        int failures = Math.Max(1, consecutivePollTimeouts);
        var seconds = 1 << Math.Min(failures - 1, 6);
        return TimeSpan.FromSeconds(Math.Min(60, seconds));
    }

    /// <summary>
    /// Every hint built here passes null for its first two arguments, so only a message is
    /// produced; unknown exception types give a hint with no message, which NotifyExceptionHint
    /// ignores.
    /// </summary>
    internal static ClipboardExceptionHint GetExceptionHint(Exception ex, string operation)
    {
        if (ex is ClipboardEncryptionUnavailableException)
            return new ClipboardExceptionHint(null, null, Loc.T("Send_ClipboardE2EUnavailable"));
        if (ex is VellaTor.Core.Clipboard.ClipboardBundleFormatException)
            return new ClipboardExceptionHint(null, null, Loc.T("Send_ClipboardCaptureFailed"));

        if (ex is HttpRequestException)
        {
            // A reason is found only when a SocketException or TimeoutException sits in the chain;
            // without one the message asks the user to check the URL.
            var reason = GetNetworkFailureReason(ex);
            var message = string.IsNullOrWhiteSpace(reason)
                ? "Clipboard: server unreachable. Check the Server URL and that the server is running."
                : $"Clipboard: server unreachable ({reason}). Syncing will retry automatically.";
            return new ClipboardExceptionHint(null, null, message);
        }

        // A cancellation is blamed on the server only for the relay operations listed in
        // IsServerOperation; every other operation gets the local-clipboard wording.
        if (ex is TaskCanceledException)
        {
            if (IsServerOperation(operation))
                return new ClipboardExceptionHint(null, null, "Clipboard: server did not respond in time; syncing will retry automatically.");

            return new ClipboardExceptionHint(null, null, "Clipboard: local clipboard operation was canceled. Try copying again if this persists.");
        }

        return new ClipboardExceptionHint(null, null, null);
    }

    private void NotifyExceptionHint(Exception ex, string operation)
    {
        var hint = GetExceptionHint(ex, operation);
        // Exceptions without a message show nothing and leave relay health unchanged.
        if (hint.Message is null) return;
        if (hint.RelayHealthy is { } relayHealthy)
            _setRelayHealth?.Invoke(relayHealthy, hint.RelayDetail);
        ShowHint(hint.Message);
    }

    /// <summary>
    /// Lists the operations that talk to the relay, which is used to tell server timeouts from
    /// local cancellations.
    /// </summary>
    private static bool IsServerOperation(string operation)
        => operation == OperationPublishClipboard ||
           operation == OperationPollLatestClipboard ||
           operation == OperationReadLatestPayload ||
           operation == OperationRegisterClipboardSession ||
           operation == OperationRefreshClipboardSession;

    /// <summary>
    /// Only cancellations of the latest-clipboard poll count as transient timeouts; the same
    /// exception from another operation does not.
    /// </summary>
    internal static bool IsTransientPollTimeout(Exception ex, string operation)
        => operation == OperationPollLatestClipboard && ex is TaskCanceledException;

    /// <summary>
    /// Restricted to the poll operation, so failures while publishing or reading a payload are
    /// handled elsewhere.
    /// </summary>
    internal static bool IsTransientPollHttpFailure(Exception ex, string operation)
        => operation == OperationPollLatestClipboard && ex is HttpRequestException;

    /// <summary>
    /// 5xx on the poll only; 4xx statuses stay with NotifyStatusHintAsync.
    /// </summary>
    internal static bool IsTransientPollStatusFailure(HttpStatusCode statusCode, string operation)
        => operation == OperationPollLatestClipboard && (int)statusCode >= 500;

    /// <summary>
    /// Each timeout gets a fresh connection pool and a growing wait from its own counter: for
    /// example, the 4th timeout in a row waits 8s.
    /// </summary>
    private void HandleTransientPollTimeout()
    {
        _connectivityRetryScheduled = true;
        _consecutivePollTimeouts++;
        ResetClipboardHttpClient();
        var backoff = GetPollTimeoutBackoff(_consecutivePollTimeouts);
        _clipboardBackoffUntil = ClipboardUtcNow.Add(backoff);
        LogSyncErrorThrottled($"Clipboard poll timed out; reconnecting automatically (attempt {_consecutivePollTimeouts}, retry in {backoff.TotalSeconds:0}s).");
    }

    /// <summary>
    /// The first two drops are logged briefly; from the third on, the log includes exception type
    /// details and a user hint is shown. When the caller has already reported the failure, the
    /// reason suffix and the detailed form are both left out.
    /// </summary>
    private void HandleTransientPollHttpFailure(Exception ex, bool failureAlreadyReported = false)
    {
        _connectivityRetryScheduled = true;
        _consecutiveConnectivityFailures++;
        // The pool is rebuilt because a connection that died mid-poll may still sit in it.
        ResetClipboardHttpClient();
        var backoff = GetConnectivityBackoff(_consecutiveConnectivityFailures);
        _clipboardBackoffUntil = ClipboardUtcNow.Add(backoff);
        string reason = GetNetworkFailureReason(ex);
        string reasonSuffix = failureAlreadyReported || string.IsNullOrWhiteSpace(reason)
            ? string.Empty
            : $" ({reason})";
        if (_consecutiveConnectivityFailures >= 3 && !failureAlreadyReported)
            LogSyncErrorThrottled($"Clipboard poll network failure{reasonSuffix}; reconnecting automatically (attempt {_consecutiveConnectivityFailures}, retry in {backoff.TotalSeconds:0}s): {FormatExceptionForLog(ex)}");
        else
            LogSyncErrorThrottled($"Clipboard relay connection dropped{reasonSuffix}; reconnecting automatically (attempt {_consecutiveConnectivityFailures}, retry in {backoff.TotalSeconds:0}s).");
        if (_consecutiveConnectivityFailures >= 3)
            NotifyExceptionHint(ex, OperationPollLatestClipboard);
    }

    /// <summary>
    /// Counts toward the same connectivity streak as network failures; relay health and the user
    /// hint change only from the third failure on.
    /// </summary>
    private void HandleTransientPollStatusFailure(HttpStatusCode statusCode, string body)
    {
        _connectivityRetryScheduled = true;
        _consecutiveConnectivityFailures++;
        ResetClipboardHttpClient();
        // The ?? fallback is not used for 5xx, since GetStatusBackoff classifies every status of
        // 500 and above.
        var backoff = GetStatusBackoff(statusCode, _consecutiveConnectivityFailures) ??
            GetPollTimeoutBackoff(_consecutiveConnectivityFailures);
        _clipboardBackoffUntil = ClipboardUtcNow.Add(backoff);
        LogSyncErrorThrottled(FormatTransientPollStatusLog((int)statusCode, _consecutiveConnectivityFailures,
            backoff.TotalSeconds, body));
        if (_consecutiveConnectivityFailures >= 3)
        {
            _setRelayHealth?.Invoke(false, "Shell_RelayUnhealthy");
            ShowHint($"Clipboard: server temporarily unavailable (HTTP {(int)statusCode}). Syncing will retry automatically.");
        }
    }

    /// <summary>
    /// HTTP 5xx poll reason formatting. From the third attempt on, the response
    /// body is summarised rather than logged as it stands.
    /// </summary>
    internal static string FormatTransientPollStatusLog(int statusCode, int attempt, double retrySeconds, string body)
    {
        // The first two attempts leave out the status and body; from attempt 3,
        // DescribeClipboardResponse summarises the body.
        if (attempt < 3)
            return "Clipboard poll paused; server temporarily unavailable — " +
                   $"reconnecting automatically (attempt {attempt}, retry in {retrySeconds:0}s).";
        var reason = DescribeClipboardResponse(body);
        return $"Clipboard poll server returned HTTP {statusCode} ({reason}); " +
               $"reconnecting automatically (attempt {attempt}, retry in {retrySeconds:0}s).";
    }

    /// <summary>
    /// Sets only the counter and deadline: unlike the poll handlers it keeps the HTTP client and
    /// logs nothing.
    /// </summary>
    private void PauseAfterConnectivityFailure()
    {
        _connectivityRetryScheduled = true;
        _consecutiveConnectivityFailures++;
        _clipboardBackoffUntil = ClipboardUtcNow.Add(GetConnectivityBackoff(_consecutiveConnectivityFailures));
    }

    /// <summary>
    /// Empty clipboard events are permanently invalid: retrying never changes them.
    /// Treat them as protocol recovery and advance the cursor after the server
    /// acknowledges the skip.
    /// </summary>
    internal static bool IsMalformedClipboardEvent(ClipboardEventPayload payload)
    {
        // A null payload throws instead of being reported as malformed.
        ArgumentNullException.ThrowIfNull(payload);
        // A blank content type is read as text, so such an event is judged by its Text field.
        var ct = string.IsNullOrWhiteSpace(payload.ContentType) ? ContentTypeText : payload.ContentType;
        // PNG events need PayloadBase64; every other content type needs Text. A PNG event with
        // text but no image data is therefore malformed.
        return ct == ContentTypeImagePng ? string.IsNullOrWhiteSpace(payload.PayloadBase64)
                                        : string.IsNullOrWhiteSpace(payload.Text);
    }

    private async Task QuarantineMalformedClipboardEventAsync(HttpClient client, string serverUrl,
        ClipboardEventPayload payload, string reason, long generation)
    {
        // A stale run quarantines nothing: no log, no telemetry and no skip report.
        if (!IsAutomaticRunCurrent(generation))
            return;
        _log("Clipboard: malformed or empty event quarantined; waiting for terminal skip acknowledgement.");
        // Keep a warning event: we still want to know malformed/empty events occur.
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            $"clipboard quarantined malformed event {payload.Id}",
            "launcher-clipboard",
            ["clipboard-malformed-event-quarantined"]);
        // The cursor moves past the event only after the relay accepts the skip; if it does not,
        // the event stays held and a later tick retries.
        if (await TryNotifySkippedAsync(client, serverUrl, payload.Id, reason, generation))
            await CompleteAutomaticEventAsync(generation, payload.Id);
    }

    /// <summary>
    /// Called after a good response; it logs restoration only when a connectivity or poll-timeout
    /// streak was in progress.
    /// </summary>
    private void MarkRelayHealthy()
    {
        _connectivityRetryScheduled = false;
        if (_consecutiveConnectivityFailures > 0 || _consecutivePollTimeouts > 0)
            _log("Clipboard relay connection restored.");
        NoteSyncSuccess();
        // Both connectivity counters go back to zero, so the next failure starts at the 1s or 5s
        // step.
        _consecutiveConnectivityFailures = 0;
        _consecutivePollTimeouts = 0;
        // A good response proves the route exists again - re-arm so a later
        // regression is reported afresh.
        _clipboardRouteMissingReported = false;
        _setRelayHealth?.Invoke(true, null);
    }

    /// <summary>
    /// Shared completion for automatic events: marks the event seen under the
    /// consent gate and clears any apply proofs recorded for it.
    /// </summary>
    private async Task CompleteAutomaticEventAsync(
        long generation, long eventId,
        string? contentType = null, string? contentHash = null, string? secondaryContentHash = null)
    {
        // The scope is captured under the lock together with the cursor update, so the proofs
        // cleared below belong to the same scope that marked the event seen.
        string scope;
        await RequireCurrentClipboardOperationAsync();
        lock (_automaticConsentGate)
        {
            // A superseded run neither moves the cursor nor clears proofs.
            if (!IsAutomaticRunCurrent(generation))
                return;
            CurrentClipboardOperation.CheckMemory();
            scope = ClipboardApplyScope;
            MarkClipboardEventSeen(eventId);
        }

        // Proof clearing runs after the lock is released, since ClipboardStorageAsync is awaited;
        // both proofs are skipped when no content type is given.
        if (contentType != null && contentHash != null)
        {
            await ClipboardStorageAsync(() =>
                _applyProofStore.TryClear(scope, eventId, contentType, contentHash));
        }
        // A secondary proof shares the one event scope.
        if (contentType != null && secondaryContentHash != null)
        {
            await ClipboardStorageAsync(() =>
                _applyProofStore.TryClear(scope, eventId, contentType, secondaryContentHash));
        }
    }

    private void MarkClipboardEventSeen(long eventId)
    {
        // The cursor never moves backwards: seeing event 40 and then event 35 leaves it at 40.
        _lastClipboardEventId = Math.Max(_lastClipboardEventId, eventId);
    }

    /// <summary>
    /// Resets the auth streak and every latch that the streak could have set, so the next failure
    /// is reported from the first step again.
    /// </summary>
    private void NoteAuthSuccess()
    {
        _unauthorizedSinceAuthSuccess = 0;
        // Captured before the counter is cleared, because the encryption reset below depends on
        // it.
        bool recovered = _consecutiveAuthFailures > 0;
        if (_consecutiveAuthFailures > 0)
        {
            DiagLog.Ok("CLIPBOARD", $"auth recovered after {_consecutiveAuthFailures} failure(s)");
            _consecutiveAuthFailures = 0;
        }
        _authDeadEndSignaled = false;
        _deviceRevokedSignaled = false;
        // A successful probe clears the rejected-token memo, so a newly
        // signed-in token is not skipped.
        _rejectedApiToken = null;
        // A later genuine session loss emits its one diagnostic again.
        _signInNoticeLogged = false;
        // Auth recovery after a failure streak may mean the device was
        // re-enrolled: re-prove current encryption instead of trusting a
        // cached success.
        if (recovered)
        {
            // Clearing the published key and the backend generation to -1 makes later code treat
            // the encryption state as unproven again.
            _publishedDeviceE2ePublicKey = string.Empty;
            _envelopeAcknowledgementCache.Clear();
            _publishedDeviceE2eBackendGeneration = -1;
        }
    }

    /// <summary>
    /// Counts attempts per event and resets when a different event id shows up. It returns true on
    /// attempts 1, 30, 60 and so on, and false on 2–29 and 31–59.
    /// </summary>
    internal static bool ShouldReportUndecryptableWait(long eventId, ref long trackedEventId, ref int attempts)
    {
        if (eventId != trackedEventId)
        {
            trackedEventId = eventId;
            attempts = 0;
        }

        attempts++;
        // attempts is 1-based; re-report every 30 attempts so warnings keep flowing.
        return attempts == 1 || attempts % 30 == 0;
    }

    /// <summary>Classifies an event that could not be opened: a key store outage
    /// holds without starting the retirement clock; otherwise the event waits for
    /// key delivery until the wait limit is crossed, then it is retired.</summary>
    internal static UndecryptableEventAction DecideUndecryptableEventAction(
        EncryptedOpenResult openResult, long eventId, DateTime nowUtc,
        ref long trackedEventId, ref DateTime firstSeenUtc)
    {
        // A key store outage resets tracking to id 0 and an unset time, so the wait clock restarts
        // from scratch on the next non-outage call.
        if (openResult == EncryptedOpenResult.KeyStoreUnavailable)
        {
            // Never start the retirement clock for a key store outage.
            trackedEventId = 0;
            firstSeenUtc = default;
            return UndecryptableEventAction.HoldForKeyStore;
        }

        // Everything else waits for key delivery until the limit is crossed, and is then retired.
        bool crossed = ShouldGiveUpUndecryptableWait(eventId, nowUtc, ref trackedEventId, ref firstSeenUtc);
        return crossed ? UndecryptableEventAction.Retire : UndecryptableEventAction.HoldForKeyDelivery;
    }

    /// <summary>Bounds the wait for key delivery, so one event cannot hold all
    /// later history forever.</summary>
    internal static bool ShouldGiveUpUndecryptableWait(
        long eventId, DateTime nowUtc, ref long trackedEventId, ref DateTime firstSeenUtc)
    {
        // A new event id, or a clock that is still unset, starts the clock and returns false, so
        // retirement always needs at least two calls for the same event.
        if (eventId != trackedEventId || firstSeenUtc == default)
        {
            trackedEventId = eventId;
            firstSeenUtc = nowUtc;
            return false;
        }
        // Inclusive comparison: an elapsed time exactly equal to UndecryptableWaitLimit already
        // counts as crossed.
        return nowUtc - firstSeenUtc >= UndecryptableWaitLimit;
    }

    public bool PinLegacyAccountKeysToOwner(string ownerUserId)
    {
        // Returns true when there is no key store or no owner id, so callers treat that case as
        // nothing to pin.
        if (_keyStore == null || string.IsNullOrWhiteSpace(ownerUserId))
            return true;
        return _keyStore.PinLegacyAccountKeysTo(ownerUserId);
    }

    /// <summary>
    /// Resets the service to the state of a fresh session: auth, policy, long-poll, publish, cursor
    /// and encryption state are all cleared.
    /// </summary>
    public void NotifySessionRepaired()
    {
        _unauthorizedSinceAuthSuccess = 0;
        // Pending ready-maintenance is cancelled under the consent gate, the same lock
        // TryNotifySkippedAsync and CompleteAutomaticEventAsync use for their generation checks.
        lock (_automaticConsentGate)
            _readyMaintenanceCancellation?.Cancel();
        // Bumping the run generation makes any automatic work in flight fail IsAutomaticRunCurrent
        // and return without moving the cursor.
        lock (_automaticConsentGate) Interlocked.Increment(ref _automaticRunGeneration);
        Interlocked.Increment(ref _clipboardSessionGeneration);
        _consecutiveAuthFailures = 0;
        _authDeadEndSignaled = false;
        _deviceRevokedSignaled = false;
        // MinValue clears the backoff, so the next tick is not held back by an earlier failure.
        _clipboardBackoffUntil = DateTime.MinValue;
        _consecutiveSessionPersistRefusals = 0;
        _sessionPersistRetryUtc = DateTime.MinValue;
        _consecutivePermanentSessionPersistRefusals = 0;
        SetRegistrationStopped(false);
        _consecutiveOwnerStampRefusals = 0;
        _ownerStampReportUtc = DateTime.MinValue;
        _rejectedApiToken = null;
        _signInNoticeLogged = false;
        _effectiveDeviceId = string.Empty;
        _serverAccountUserId = string.Empty;
        _principalUnresolvedNotice.Reset();
        _policy = null;
        _policyReadinessFailure = null;
        _deviceCustodyUnavailable = false;
        _policyFetchedAtUtc = DateTime.MinValue;
        _policyRetryNotBeforeUtc = DateTime.MinValue;
        _consecutivePolicyReadFailures = 0;
        ClearHeldPublish();
        _clipboardPublishEncryptionEpisode.Clear();
        CancelLongPollRequest();
        _longPollObservation = null;
        _longPollRetryAfterUtc = DateTime.MinValue;
        _longPollCapability = null;
        _lastLocalPublication = null;
        // Bumping the receive epoch sets apart long-poll results that belong to the old session.
        Interlocked.Increment(ref _longPollReceiveEpoch);
        // The event cursor returns to 0 along with the undecryptable-event tracking.
        _lastClipboardEventId = 0;
        _undecryptableEventId = 0;
        _undecryptableEventAttempts = 0;
        _undecryptableFirstSeenEventId = 0;
        _undecryptableFirstSeenUtc = default;
        _lastLocalClipboardHash = string.Empty;
        _lastAppliedRemoteHash = string.Empty;
        _pendingLocalPublish = null;
        _senderNotReadySince = null;
        // An enabled service re-arms the post-enable baseline; a disabled one clears the baseline
        // fields and bumps the arming epoch.
        if (IsEnabled) ArmPostEnableBaseline(); else { _baselineLocalClipboardOnNextRead = false; _baselineArmedRevision = null; _postEnableBaseline = null; Interlocked.Increment(ref _postEnableArmingEpoch); }
        _processedLocalRevision = null;
        _tooLargeRevision = null;
        _nextHeldPublishPolicyRefreshUtc = DateTime.MinValue;
        _nextClipboardTickDueUtc = DateTime.MinValue;
        _nextReadyMaintenanceUtc = DateTime.MinValue;
        ClearKeylessRecoveryState();
        ClearAccountKeyConflictState();
        ClearEnableCandidateState();
        _lastRekeyAttemptUtc = DateTime.MinValue;
        _lastEnableAttemptUtc = DateTime.MinValue;
        _publishedDeviceE2ePublicKey = string.Empty;
        // Drop received-envelope acknowledgements with the session that proved
        // them.
        _envelopeAcknowledgementCache.Clear();
        // The encryption proof is reset to the same unproven values NoteAuthSuccess uses after an
        // auth recovery.
        _publishedDeviceE2eBackendGeneration = -1;
    }

    private void ShowHint(string message)
    {
        // Wall-clock UTC is used here rather than ClipboardUtcNow.
        var now = DateTime.UtcNow;
        // When the hint policy decides log-only, the message goes to the throttled log and the
        // last-toast time is left unchanged.
        if (ClipboardHintPolicy.Decide(now, _lastClipboardHintAtUtc) == ClipboardHintDelivery.LogOnly)
        {
            LogSyncErrorThrottled(message);
            return;
        }

        // The timestamp is updated only when a toast is actually shown.
        _lastClipboardHintAtUtc = now;
        _showToast("Clipboard", message);
    }

    /// <summary>
    /// Structured diagnostics for clipboard failures: exception type names and a
    /// network reason only. The relay URL is never included.
    /// </summary>
    internal static string FormatExceptionForLog(Exception ex)
    {
        // The network reason comes from anywhere in the inner-exception chain, but it is placed
        // right after the outer type name.
        string reason = GetNetworkFailureReason(ex) ?? string.Empty;
        var parts = new List<string>();
        var seenFrames = new HashSet<string>(StringComparer.Ordinal);
        // Type names are deduplicated: a chain of HttpRequestException → HttpRequestException →
        // SocketException(ConnectionRefused) gives "HttpRequestException |
        // network=ConnectionRefused | SocketException".
        void AddFrame(Exception frame)
        {
            string name = frame.GetType().Name;
            if (seenFrames.Add(name))
                parts.Add(name);
        }

        AddFrame(ex);
        if (!string.IsNullOrWhiteSpace(reason))
            parts.Add("network=" + reason);
        for (Exception? inner = ex.InnerException; inner is not null; inner = inner.InnerException)
            AddFrame(inner);

        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Typed local failure for clipboard paths. Exception messages must never be
    /// interpolated into the process log.
    /// </summary>
    internal static void LogClipboardExceptionWithoutPayload(string step, Exception ex)
    {
        // Routes clipboard failures through FormatExceptionForLog, so only type names and a
        // network reason reach the process log.
        DiagLog.Fail("CLIPBOARD", step, FormatExceptionForLog(ex));
    }

    internal static string FormatPublishExceptionLog(Exception ex)
    {
        // Non-transient failures log type names; transient ones get a fixed line without any
        // exception detail.
        if (!IsTransientConnectivityException(ex))
            return "Clipboard publish failed: " + FormatExceptionForLog(ex);

        // Transport/socket details are recurring; do not put their exception
        // text in the log stream.
        return "Clipboard publish interrupted; reconnecting automatically.";
    }

    internal static string? GetNetworkFailureReason(Exception ex)
    {
        // Walks outward to inward and returns the first match, so an outer TimeoutException wins
        // over an inner SocketException.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            // The enum name of the socket error code is returned, not the exception message.
            if (current is SocketException socket)
                return socket.SocketErrorCode.ToString();
            if (current is TimeoutException)
                return "timeout";
        }

        // Null when the chain has neither a socket error nor a timeout; callers either fall back
        // to empty or test for blank.
        return null;
    }

    internal static bool IsTransientConnectivityException(Exception ex)
    {
        // True when any exception in the chain is a transport, I/O, timeout or cancellation type,
        // even when the outermost one is not.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is HttpRequestException ||
                current is IOException ||
                current is SocketException ||
                current is TimeoutException ||
                current is TaskCanceledException ||
                current is OperationCanceledException)
                return true;
        }

        return false;
    }

    /// <summary>
    /// True only when this launch has opted in to the E2E path AND an account key store is available.
    /// </summary>
    private bool E2eActive => LauncherRuntimeOptions.ClipboardE2eEnabled && _keyStore != null;

    /// <summary>
    /// This device's current-version account key exists locally.
    /// </summary>
    private bool HoldsCurrentAccountKey()
    {
        // The policy is read once into a local, so a concurrent reset cannot null it between the
        // checks.
        var p = _policy;
        // No policy, a key version of zero or less, a blank account id or no key store all count
        // as not holding the key.
        if (p == null || p.KeyVersion <= 0
            || string.IsNullOrWhiteSpace(AccountId) || _keyStore == null)
            return false;
        // Only the Found state counts; any other store state reads as not holding the key.
        return _keyStore.ReadAccountKey(AccountId, _policy.KeyVersion).State
            == SecureStoreState.Found;
    }

    /// <summary>
    /// The account itself is in E2E mode: its policy says so AND this launch's E2E path is active.
    /// </summary>
    private bool AccountIsE2eMode
        => E2eActive
           && _policy is { ClipboardE2eEnabled: true, KeyVersion: > 0 };

    /// <summary>
    /// Returns false and clears hold tracking when publishing can encrypt. Otherwise it reports the
    /// hold, records when the hold began, and inside the fast policy window periodically forces the
    /// policy to be fetched again.
    /// </summary>
    private bool ShouldHoldPublishUntilKeyArrives()
    {
        var accountKeyReady = AccountIsE2eMode && HoldsCurrentAccountKey();
        // The key counts as ready only when the account is in E2E mode and this device has its
        // current-version key.
        var mode = ClipboardE2e.DecidePublishMode(AccountIsE2eMode, accountKeyReady);
        if (mode == ClipboardE2e.PublishMode.Encrypt)
        {
            _clipboardPublishEncryptionEpisode.Clear();
            _heldPublishSinceUtc = null;
            return false;
        }

        ReportAutomaticPublishEncryptionHold();
        var now = ClipboardUtcNow;
        // The hold start is set only once per episode and is kept across repeated calls until an
        // encrypt decision clears it.
        _heldPublishSinceUtc ??= now;
        // The refresh is throttled: it happens at most once per HeldPublishPolicyRefreshInterval
        // while in the fast window.
        if (InHeldPublishFastPolicyWindow(now) && now >= _nextHeldPublishPolicyRefreshUtc)
        {
            _nextHeldPublishPolicyRefreshUtc = now.Add(HeldPublishPolicyRefreshInterval);
            // Setting the fetch time to MinValue makes the cached policy look as old as possible,
            // so the next policy read fetches a new one.
            _policyFetchedAtUtc = DateTime.MinValue;
        }
        return true;
    }
}

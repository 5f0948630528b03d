/*
 * Holds the timing constants for clipboard sync and runs the long-poll wake: a single background
 * wait on the relay that reports when new clipboard data may be available. ArmLongPollWake checks
 * that a wait is allowed, snapshots the current session, account, device and observation into a
 * LongPollContext, and starts RunLongPollWakeAsync. That task probes the relay's capability,
 * re-checks the snapshot on the UI thread, and sends one GET to /clipboard/latest. The outcome
 * goes into _pendingLongPoll and raises _longPollWoke. Failures start a backoff through
 * StepLongPollAside, and CancelLongPollWake swaps the stop token to supersede any wait in flight.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using SkiaSharp;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using ClipboardOperationStamp = (bool historyOperation, long generation);

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    private static readonly TimeSpan ImageApplyVerificationDelay = TimeSpan.FromMilliseconds(150);
    // Plan §3: a short request times out after 12 s.
    private static readonly TimeSpan ShortRequestTimeout = TimeSpan.FromSeconds(12);
    // Plan §3: a publish of either kind times out after 30 s.
    private static readonly TimeSpan ImagePublishTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan TargetedApplyTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan TargetedApplyPollDelay = TimeSpan.FromMilliseconds(750);
    internal static readonly TimeSpan RateLimitBackoff = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan UndecryptableWaitLimit = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan DeviceRevokedBackoff = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ReadyMaintenanceInterval = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan SenderNotReadyRetryWindow = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan SenderNotReadyRetryDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan HeldPublishPolicyRefreshInterval = TimeSpan.FromSeconds(4);
    internal static readonly TimeSpan HeldPublishFastPolicyWindow = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan DisabledE2ePreparationInterval = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan ReadyDisabledE2ePreparationInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan PolicyRefreshWindow = TimeSpan.FromSeconds(30);
    private static readonly ClipboardE2e.RekeyTiming AccountKeyRecoveryTiming =
        new(TimeSpan.FromSeconds(90), TimeSpan.FromSeconds(45), TimeSpan.FromMinutes(3));
    internal static readonly TimeSpan CandidatePolicyRefreshInterval = TimeSpan.FromSeconds(2);
    internal static readonly TimeSpan CandidateFastPolicyWindow = TimeSpan.FromMinutes(3);
    private static readonly ClipboardE2e.RekeyTiming AccountEnableTiming =
        new(TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(45), TimeSpan.FromMinutes(3));
    /// <summary>
    /// Clipboard format names grouped by platform; the Apple-only rich formats are kept apart from
    /// the plain RTF names.
    /// </summary>
    private static readonly string[] WindowsRtfFormats = new[] { "Rich Text Format", "CF_RTF" };
    private static readonly string[] MacRtfFormats = new[] { "public.rtf", "NeXT Rich Text Format v1.0 pasteboard type" };
    private static readonly string[] MacAppleOnlyRichFormats =
        new[] { "com.apple.flat-rtfd", "NeXT RTFD pasteboard type",
                "com.apple.webarchive", "Apple Web Archive pasteboard type" };
    private static readonly string[] LinuxRtfFormats =
        new[] { "text/rtf", "application/rtf", "Rich Text Format" };
    private static readonly DataFormat<byte[]> ContactApplyOwnerFormat = ClipboardContactOwnerData.Format;
    internal static readonly TimeSpan SupersededStoreReportInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ImageConversionRetryWindow = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan TerminalAuthParkInterval = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Sent to the relay as waitSeconds, so the request asks it to hold for 25 s; the local
    /// deadline adds 10 s on top.
    /// </summary>
    internal static readonly TimeSpan LongPollWait = TimeSpan.FromSeconds(25);
    internal static readonly TimeSpan LongPollSafetyPollInterval = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan LongPollFailureBackoff = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LongPollCapabilityTtl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// A 204 that arrives in under this time is taken as a sign that the relay answered without
    /// waiting.
    /// </summary>
    private static readonly TimeSpan LongPollMinimumHonouredWait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A null device gives false through the null-conditional compared with true; the device must
    /// also be unrevoked and carry exactly this service's DeviceId.
    /// </summary>
    private bool IsCurrentDeviceE2eReady(MeDeviceDto? device)
    {
        return device?.ClipboardE2eReady == true
            && !device.IsRevoked
            && string.Equals(device.DeviceId, DeviceId, StringComparison.Ordinal);
    }

    private bool IsOperationCurrent(ref ClipboardOperationStamp operation)
    {
        // Automatic operations defer to the automatic-run check, while history operations are
        // current only while the clipboard session generation they captured has not moved.
        if (!operation.historyOperation)
            return IsAutomaticRunCurrent(operation.generation);
        return operation.generation == Interlocked.Read(ref _clipboardSessionGeneration);
    }

    private void ArmLongPollWake(
        string serverUrl,
        string accessToken,
        long afterId,
        long generation)
    {
        // The wait is refused if long-poll is disabled, a result is still waiting to be consumed,
        // or a StepLongPollAside backoff has not yet expired.
        if (!_longPollAllowed
            || _pendingLongPoll is not null
            || ClipboardUtcNow < _longPollRetryAfterUtc)
            return;
        // The compare-exchange lets only one caller arm a wait; RunLongPollWakeAsync resets the
        // flag to 0 in its finally.
        if (Interlocked.CompareExchange(ref _longPollArmed, 1, 0) != 0)
            return;

        CancellationToken stop;
        // The token is read under the same lock CancelLongPollWake uses to cancel and replace
        // _longPollStop, so a disposed source is never read.
        lock (_longPollGate)
            stop = _longPollStop.Token;

        string device = DeviceId;
        var folder = ResolveClipboardFolder();
        string? folderId = folder?.FolderId;
        // The context captures everything the wait must still match later: run and session
        // generations, the account guard and lifetime token, the receive epoch and the last
        // clipboard observation.
        var context = new LongPollContext(
            serverUrl, accessToken, device, generation,
            Interlocked.Read(ref _clipboardSessionGeneration),
            _auth.CaptureAccountLifecycleGuard(),
            _auth.CaptureAccountLifecycleToken(),
            afterId, _longPollReceiveEpoch, _longPollObservation);
        _longPollServerUrl = serverUrl;
        // Passing CancellationToken.None makes the delegate always start, so its finally always
        // runs and clears _longPollArmed even if cancellation came first.
        _longPollTask = LongPollTaskForQa = Task.Run(() => RunLongPollWakeAsync(context, folderId, stop), CancellationToken.None);
    }

    private async Task RunLongPollWakeAsync(
        LongPollContext context,
        string? folderId,
        CancellationToken stop)
    {
        // A client from the QA factory is owned by this call and disposed in the finally; the
        // shared long-poll client is not.
        var qaClient = _httpClientFactoryForQa?.Invoke();
        HttpResponseMessage? response = null;
        try
        {
            var http = qaClient ?? LongPollHttpClient();
            // When the relay does not advertise long-poll, the task just ends; the finally still
            // resets the armed and waiting flags.
            if (!await RelayAdvertisesLongPollAsync(http, context.Server, stop).ConfigureAwait(false))
            {
                return;
            }
            if (!await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The wait starts only if nothing has changed since arming. A running sync, a
                    // new receive epoch, or a clipboard observation that is missing or differs by
                    // value (record equality over all three hashes) cancels it.
                    if (stop.IsCancellationRequested
                        || !IsLongPollContextCurrent(context)
                        || context.ReceiveEpoch != _longPollReceiveEpoch
                        || _syncInProgress != 0
                        || context.Observation is null
                        || context.Observation != _longPollObservation)
                    {
                        return false;
                    }
                    // Publishing the active context and the waiting flag here, after the checks
                    // pass, makes them describe only a request that is really about to be sent.
                    _activeLongPollContext = context;
                    _longPollStartedUtc = ClipboardUtcNow;
                    Volatile.Write(ref _longPollWaiting, 1);
                    return true;
                }))
            {
                return;
            }
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                $"{context.Server}/clipboard/latest?afterId={context.AfterId}&waitSeconds={(int)LongPollWait.TotalSeconds}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", context.Token);
            request.Headers.TryAddWithoutValidation("X-Device-Id", context.Device);
            if (!string.IsNullOrWhiteSpace(folderId))
                request.Headers.TryAddWithoutValidation("X-Folder-Id", folderId);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop, context.AccountLifetime);
            // The deadline is 25 s + 10 s = 35 s, and it is linked to both the stop token and the
            // account lifetime so either can abort the request.
            deadline.CancelAfter(LongPollWait + TimeSpan.FromSeconds(10));
            var wait = System.Diagnostics.Stopwatch.StartNew();
            response = await http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                deadline.Token).ConfigureAwait(false);
            // A 200 only signals that something newer than AfterId exists; no response is kept,
            // and the finally disposes it.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Only one pending result is kept at a time, and a result from a stale context
                    // or an old receive epoch is dropped.
                    if (_pendingLongPoll is not null
                        || !IsLongPollContextCurrent(context)
                        || context.ReceiveEpoch != _longPollReceiveEpoch)
                        return;
                    _pendingLongPoll = new ReceivedPoll(context, null, null);
                    Volatile.Write(ref _longPollWoke, 1);
                });
                return;
            }
            // Any status other than 200 or 204 counts as a fallback and backs off. The response is
            // passed on so its status can be inspected with it.
            if (response.StatusCode != System.Net.HttpStatusCode.NoContent)
            {
                StepLongPollAside("http-" + ((int)response.StatusCode));
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_pendingLongPoll is not null
                        || !IsLongPollContextCurrent(context))
                        return;
                    // If the lambda returns early, response stays set and the finally disposes it
                    // instead.
                    _pendingLongPoll = new ReceivedPoll(context, response, null);
                    // Ownership of the response now passes to _pendingLongPoll.
                    response = null;
                    Volatile.Write(ref _longPollWoke, 1);
                });
                return;
            }
            // A 204 that comes back implausibly fast means the relay did not hold the wait.
            if (wait.Elapsed < LongPollMinimumHonouredWait)
            {
                // Clearing the cached capability makes the next arm re-probe the relay instead of
                // trusting the old answer.
                _longPollCapability = null;
                StepLongPollAside("wait-not-honoured");
            }
        }
        catch (Exception)
            when (stop.IsCancellationRequested || context.AccountLifetime.IsCancellationRequested)
        {
            // Cancellation means the wait was superseded; nothing to report.
        }
        catch (Exception ex)
        {
            // A 35 s deadline expiry with neither token cancelled reaches this catch rather than
            // the filtered one, so the reported cause is the exception's type name.
            StepLongPollAside(ex.GetType().Name);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_pendingLongPoll is not null
                    || !IsLongPollContextCurrent(context))
                    return;
                _pendingLongPoll = new ReceivedPoll(context, null, ex);
                Volatile.Write(ref _longPollWoke, 1);
            });
        }
        finally
        {
            // This is null when ownership moved to _pendingLongPoll, so a handed-off response is
            // not disposed here.
            response?.Dispose();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The context is cleared only if it is still this task's, so a newer wait that
                // took over is left alone.
                if (ReferenceEquals(_activeLongPollContext, context))
                    _activeLongPollContext = null;
            });
            Volatile.Write(ref _longPollWaiting, 0);
            // The armed flag is cleared last, after the waiting flag, so a new ArmLongPollWake
            // cannot start while this task still looks like it is waiting.
            Volatile.Write(ref _longPollArmed, 0);
            qaClient?.Dispose();
        }
    }

    private bool IsLongPollContextCurrent(LongPollContext context)
    {
        // Every value captured at arm time must still match, and server and device are compared
        // ordinally, so any change of account, session, server or device makes the result stale.
        return IsAutomaticRunCurrent(context.Generation)
            && context.AccountCurrent()
            && !context.AccountLifetime.IsCancellationRequested
            && context.SessionGeneration == Interlocked.Read(ref _clipboardSessionGeneration)
            && string.Equals(context.Server, ServerUrl, StringComparison.Ordinal)
            && string.Equals(context.Device, DeviceId, StringComparison.Ordinal);
    }

    private void StepLongPollAside(string cause)
    {
        // ArmLongPollWake refuses to arm until this time, so each fallback gives 30 s of ordinary
        // polling before long-poll is tried again.
        _longPollRetryAfterUtc = ClipboardUtcNow + LongPollFailureBackoff;
        DiagLog.Step("CLIPBOARD", "long-poll wake fell back to polling: " + cause);
        bool firstReport;
        // firstReport comes from Add's result, so telemetry is sent only when Add reports a cause
        // not seen before, while the diagnostic step is logged every time.
        lock (_longPollFallbackReported)
            firstReport = _longPollFallbackReported.Add(cause);
        if (firstReport)
            Telemetry.CaptureNotice(
                "clipboard long-poll fell back to 1 s polling (" + cause + ")",
                "launcher-clipboard",
                ["clipboard-longpoll-fallback", cause]);
    }

    /// <summary>
    /// Checks whether the relay advertises the long-poll capability; the answer
    /// is cached per relay for <see cref="LongPollCapabilityTtl"/>.
    /// </summary>
    private async Task<bool> RelayAdvertisesLongPollAsync(
        HttpClient http, string serverUrl, CancellationToken stop)
    {
        // The time is taken before the probe, so an answer observed at t is reused until t + 10
        // min for the same server URL.
        var now = ClipboardUtcNow;
        if (_longPollCapability is { } cached
            && string.Equals(cached.Server, serverUrl, StringComparison.Ordinal)
            && now - cached.ObservedUtc < LongPollCapabilityTtl)
            return cached.Advertised;
        // The probe gets a 12 s timeout and still stops early when the wait is cancelled.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        timeout.CancelAfter(ShortRequestTimeout);
        var healthz = await RelayVersion.ProbeAsync(http, serverUrl, timeout.Token).ConfigureAwait(false);
        if (healthz is null)
        {
            // A failed probe is not cached; it only starts the 30 s backoff, so the relay is
            // probed again after that.
            _longPollRetryAfterUtc = ClipboardUtcNow + LongPollFailureBackoff;
            return false;
        }
        bool advertised = healthz.Advertises(ClipboardLongPollCapability);
        // Positive and negative answers are both cached, so a relay without long-poll is not
        // probed on every arm.
        _longPollCapability = (serverUrl, advertised, now);
        return advertised;
    }

    private HttpClient LongPollHttpClient()
    {
        // The client is created lazily once and reused across waits; CancelLongPollWake with
        // disposeCancellation disposes it and sets it to null so the next call builds a new one.
        lock (_longPollGate)
            return _longPollHttpClient ??=
                CreateClipboardHttpClient();
    }

    private void CancelLongPollWake(bool disposeCancellation = false)
    {
        lock (_longPollGate)
        {
            // Cancelling, disposing and replacing the source under the lock means later arms get a
            // fresh token, while any wait in flight sees its old token cancelled.
            _longPollStop.Cancel();
            _longPollStop.Dispose();
            _longPollStop = new CancellationTokenSource();
            if (disposeCancellation)
            {
                _longPollHttpClient?.Dispose();
                _longPollHttpClient = null;
            }
        }
        _activeLongPollContext = null;
        Volatile.Write(ref _longPollWaiting, 0);
        Volatile.Write(ref _longPollWoke, 0);
        // A pending result and its response are dropped only on disposal; an ordinary cancel
        // leaves them in place.
        if (disposeCancellation)
        {
            _pendingLongPoll?.Response?.Dispose();
            _pendingLongPoll = null;
        }
        // The wait task observes cancellation and clears _longPollArmed in its finally.
    }

    private sealed class ClipboardOperationScope : IDisposable
    {
        private Action? _restore;

        public ClipboardOperationScope(Action restore)
        {
            _restore = restore;
        }

        public void Dispose()
        {
            // Exchange takes the delegate and leaves null, so restore runs at most once even if
            // Dispose is called again or from several threads.
            Interlocked.Exchange(ref _restore, null)?.Invoke();
        }
    }

    private sealed record ClipboardObservation(string? Hash, string? PlainHash, string? ImageHash)
    {
        public static ClipboardObservation From(LocalClipboardSnapshot snapshot)
        {
            // PlainHash is null when the snapshot has no plain text; otherwise it is computed here
            // from the text, while the other two hashes come straight from the snapshot.
            return new ClipboardObservation(
                snapshot.Hash,
                snapshot.PlainText is null ? null : LauncherHelpers.ComputeHash(snapshot.PlainText),
                snapshot.ImageHash);
        }
    }

    private sealed record LocalPublication(long EventId, long Generation, long SessionGeneration);

    private sealed partial record LongPollContext(
        string Server,
        string Token,
        string Device,
        long Generation,
        long SessionGeneration,
        Func<bool> AccountCurrent,
        CancellationToken AccountLifetime,
        long AfterId,
        long ReceiveEpoch,
        ClipboardObservation? Observation);
}

using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using Serilog;
using VellaTor.Core.Email;

namespace VellaTor.Server;

/// <summary>
/// Immutable snapshot of one notice to send; RecipientEmail is already trimmed when built by
/// TryBuildCandidate.
/// </summary>
internal readonly record struct SecurityKeyNoticeCandidate(
    string RecipientEmail,
    string UserId,
    string DeviceId,
    string DeviceName,
    string Platform,
    DateTimeOffset OccurredAtUtc
);

/// <summary>
/// Decision/render/send helper for the "new encryption key registered for account"
/// security notice, with a per-(user, device) throttle.
/// </summary>
internal static class EmailVerifyKeyReplacementNotice
{
    /// <summary>
    /// Window applies per (user, device): a second acquire for the same pair within 10 minutes of
    /// the last claim returns false.
    /// </summary>
    internal static readonly TimeSpan ThrottleWindow = TimeSpan.FromMinutes(10);
    internal const string SubjectText = "New encryption key registered on VellaTor";
    /// <summary>
    /// TrySendAsync passes this cap; TryAcquireThrottle's own default of 10_000 only matters for
    /// direct callers.
    /// </summary>
    private const int MaxTrackedDevices = 10000;

    /// <summary>Default upper bound on how long one send request may await the email sender
    /// before giving up.</summary>
    internal static readonly TimeSpan DefaultSendTimeout = TimeSpan.FromSeconds(2);

    // Keyed by (user, device): one send per device per window. Bounded by eviction of stale
    // entries once the dictionary exceeds maxTrackedDevices, so a stream of distinct synthetic
    // device ids cannot grow it without bound.
    private static readonly ConcurrentDictionary<string, DateTimeOffset> LastSentAtUtc =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Builds a notice candidate when <see cref="ShouldNotify"/> holds; otherwise null.
    /// </summary>
    public static SecurityKeyNoticeCandidate? TryBuildCandidate(
        bool accountExistedWithVerifiedEmail,
        string? recipientEmail,
        string? preVerifyDeviceOwnerUserId,
        DeviceRegistrationRecord registration,
        DateTimeOffset occurredAtUtc)
    {
        if (!ShouldNotify(accountExistedWithVerifiedEmail, recipientEmail, preVerifyDeviceOwnerUserId, registration))
        {
            return null;
        }

        // The null-forgiving operator holds because ShouldNotify already rejected a null or
        // whitespace recipient.
        return new SecurityKeyNoticeCandidate(
            RecipientEmail: recipientEmail!.Trim(),
            UserId: registration.UserId,
            DeviceId: registration.DeviceId,
            DeviceName: registration.DeviceName,
            Platform: registration.Platform,
            OccurredAtUtc: occurredAtUtc);
    }

    /// <summary>
    /// True when the registration established or changed a device key on an existing device of
    /// the same account without proven key possession. A brand-new device is false, and a
    /// same-key recovery refresh is false.
    /// </summary>
    public static bool ShouldNotify(
        bool accountExistedWithVerifiedEmail,
        string? recipientEmail,
        string? preVerifyDeviceOwnerUserId,
        DeviceRegistrationRecord registration)
    {
        // Gate 1 — needs an account with a verified email to notify in the first place.
        if (!accountExistedWithVerifiedEmail || string.IsNullOrWhiteSpace(recipientEmail))
        {
            return false;
        }

        // Gate 2 — same device row existed before this upsert.
        if (!registration.ExistedBeforeUpsert)
        {
            return false;
        }

        // Gate 3 — the device did not switch account ownership.
        if (!string.Equals(preVerifyDeviceOwnerUserId, registration.UserId, StringComparison.Ordinal)
            || !string.Equals(registration.PreviousOwnerUserId, registration.UserId, StringComparison.Ordinal))
        {
            return false;
        }

        // Gate 4 — proven key possession (by key, or by bearer while custody is not suspended)
        // means recovery: suppress.
        if (registration.EmailBinding is { ProvenByKey: true }
            || (registration.EmailBinding is { ProvenByBearer: true, CustodySuspended: false }))
        {
            return false;
        }

        // A revival from a revoked state is a proven recovery only with the exact previous key
        // and verified key possession; anything else notifies.
        if (registration.RevivedFromRevoked)
        {
            // With no submitted key the previous key is kept, so a revival counts as recovery only
            // if a previous key exists and possession was verified.
            bool provenRecovery = registration.PreviousE2ePublicKey is not null
                && (registration.SubmittedE2ePublicKey is null
                    || string.Equals(registration.PreviousE2ePublicKey, registration.SubmittedE2ePublicKey, StringComparison.Ordinal))
                && registration.RevivedKeyPossessionVerified;
            // Revival is decided here and skips Gates 5 and 6, so a revival with no submitted key
            // can still notify.
            return !provenRecovery;
        }

        // Gate 5 — a NEW key was actually submitted (NULL ⇒ pure session refresh, no key change).
        if (registration.SubmittedE2ePublicKey is null)
        {
            // Checked only after the revival branch; a null submission on a non-revived device
            // means the key was left unchanged.
            return false;
        }

        // Gate 6 — the key genuinely CHANGED.
        return !string.Equals(registration.PreviousE2ePublicKey, registration.SubmittedE2ePublicKey, StringComparison.Ordinal);
    }

    /// <summary>The notice body/subject, server-owned and fixed (no localization).</summary>
    public static EmailContent RenderContent(string deviceName, string platform, DateTimeOffset occurredAtUtc)
    {
        string safeName = SanitizeInline(deviceName, "Unknown device");
        string safePlatform = SanitizeInline(platform, "unknown");
        // Invariant culture and an explicit UTC conversion keep the timestamp identical whatever
        // the server locale or offset.
        string when = occurredAtUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);

        string plain =
            $"A new encryption key was registered via email sign-in for device \"{safeName}\" ({safePlatform}) at {when}.\n\n" +
            "If this was you (for example, after reinstalling VellaTor or signing back in on this device), " +
            "no action is needed. If you do not recognize this activity, open VellaTor and review " +
            "Devices to remove any unexpected device.";

        // Values are HTML-encoded only here; the plain body uses the same sanitized text without
        // encoding.
        string html =
            "<!doctype html><html><body style=\"font-family:sans-serif;font-size:15px;color:#222\">" +
            $"<p>A new encryption key was registered via email sign-in for device \"<b>{WebUtility.HtmlEncode(safeName)}</b>\" " +
            $"({WebUtility.HtmlEncode(safePlatform)}) at <b>{WebUtility.HtmlEncode(when)}</b>.</p>" +
            "<p>If this was you (for example, after reinstalling VellaTor or signing back in on this device), " +
            "no action is needed. If you do not recognize this activity, open VellaTor and review " +
            "<b>Devices</b> to remove any unexpected device.</p>" +
            "</body></html>";

        return new EmailContent(SubjectText, plain, html);
    }

    /// <summary>
    /// Atomically claims the per-(user, device) throttle window. Returns false if a notice was
    /// already sent for this device within <see cref="ThrottleWindow"/>.
    /// </summary>
    public static bool TryAcquireThrottle(
        string userId,
        string deviceId,
        DateTimeOffset nowUtc,
        int maxTrackedDevices = 10_000)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(deviceId))
        {
            return false;
        }

        // Pruning runs only at capacity. Entries whose window has lapsed are dropped first, and if
        // every entry is still live the whole map is cleared, which briefly resets throttling for
        // all devices.
        if (LastSentAtUtc.Count >= maxTrackedDevices)
        {
            foreach (KeyValuePair<string, DateTimeOffset> entry in LastSentAtUtc)
            {
                if (nowUtc - entry.Value >= ThrottleWindow)
                {
                    LastSentAtUtc.TryRemove(entry.Key, out _);
                }
            }

            if (LastSentAtUtc.Count >= maxTrackedDevices)
            {
                LastSentAtUtc.Clear();
            }
        }

        // The NUL separator keeps pairs distinct, e.g. ("ab","c") and ("a","bc") give different
        // keys.
        string key = userId + "\0" + deviceId;
        // Compare-and-swap loop: a lost TryAdd or TryUpdate race retries against the fresh value,
        // so concurrent callers cannot both claim one window.
        while (true)
        {
            if (!LastSentAtUtc.TryGetValue(key, out DateTimeOffset last))
            {
                if (LastSentAtUtc.TryAdd(key, nowUtc))
                {
                    return true;
                }

                continue;
            }

            if (nowUtc - last < ThrottleWindow)
            {
                return false;
            }

            // Updates only if the stored value is still the one read, so a competing claim in
            // between makes this iteration retry.
            if (LastSentAtUtc.TryUpdate(key, nowUtc, last))
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Throttle-gate first, then render and send. Never throws: any send failure is caught,
    /// logged, and reported as false.
    ///
    /// The send is bounded by <paramref name="timeout"/> (default 2s). On timeout the send is
    /// cancelled and abandoned; its eventual failure (if any) is logged by a detached continuation.
    /// </summary>
    public static async Task<bool> TrySendAsync(
        IEmailSender emailSender,
        SecurityKeyNoticeCandidate candidate,
        TimeSpan? timeout = null,
        Action<Exception?, string>? logWarning = null)
    {
        // The throttle is claimed before sending, so a timed-out or failed send still uses up the
        // window for that device.
        if (!TryAcquireThrottle(candidate.UserId, candidate.DeviceId, candidate.OccurredAtUtc, MaxTrackedDevices))
        {
            return false;
        }

        TimeSpan effectiveTimeout = timeout ?? DefaultSendTimeout;
        EmailMessage message = EmailMessage.For(candidate.RecipientEmail,
            RenderContent(candidate.DeviceName, candidate.Platform, candidate.OccurredAtUtc));
        // Via Task.Run, not a direct call, so the send is always dispatched off the caller's thread.
        using var sendCts = new System.Threading.CancellationTokenSource();
        Task sendTask = Task.Run(() => emailSender.SendAsync(message, sendCts.Token));

        // A zero or negative timeout disables the bound and waits for the send without limit.
        if (effectiveTimeout > TimeSpan.Zero && !sendTask.IsCompleted)
        {
            using var delayCts = new CancellationTokenSource();
            Task delayTask = Task.Delay(effectiveTimeout, delayCts.Token);
            Task winner = await Task.WhenAny(sendTask, delayTask).ConfigureAwait(false);
            // Stops the pending delay timer once either task has finished.
            delayCts.Cancel();
            if (!ReferenceEquals(winner, sendTask))
            {
                // Timed out: cancel and abandon, but log if the abandoned send later faults.
                sendCts.Cancel();
                // The options skip successful and cancelled sends, so only a real fault is logged;
                // the tuple state avoids capturing variables in a static lambda.
                sendTask.ContinueWith(static (Task faulted, object? state) =>
                {
                    var (warn, uid, did) = ((Action<Exception?, string>?, string, string))state!;
                    Exception? ex = faulted.Exception?.GetBaseException();
                    ReportWarning(warn, ex, "Security key-replacement email faulted after timeout for user=" +
                        uid + " device=" + did);
                },
                    (logWarning, candidate.UserId, candidate.DeviceId),
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                ReportWarning(logWarning, null, "Security key-replacement email timed out after " +
                    effectiveTimeout.TotalMilliseconds.ToString("0") + "ms for user=" + candidate.UserId +
                    " device=" + candidate.DeviceId);
                return false;
            }
        }

        // Reached when the send finished in time or no timeout applies; awaiting rethrows its
        // failure so it is logged here.
        try
        {
            await sendTask.ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            ReportWarning(logWarning, ex, "Security key-replacement email failed for user=" + candidate.UserId +
                " device=" + candidate.DeviceId);
            return false;
        }
    }

    private static string SanitizeInline(string? raw, string fallback)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }

        // Line breaks become spaces so a device name cannot add extra lines to the notice text.
        string cleaned = raw.Replace("\r", " ").Replace("\n", " ").Trim();
        return cleaned.Length == 0 ? fallback : cleaned;
    }

    /// <summary>
    /// Swallows every exception, including one from the caller's logger, so logging can never make
    /// TrySendAsync throw.
    /// </summary>
    private static void ReportWarning(Action<Exception?, string>? logWarning, Exception? exception, string message)
    {
        try
        {
            if (logWarning is not null)
            {
                logWarning(exception, message);
                return;
            }

            if (exception is null)
            {
                Log.Warning("{SecurityEmailWarning}", message);
            }
            else
            {
                Log.Warning(exception, "{SecurityEmailWarning}", message);
            }
        }
        catch
        {
        }
    }
}

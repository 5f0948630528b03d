using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One mint attempt as seen by the retry driver: the outcome, the verify value, the
/// HTTP status, the server's <c>Retry-After</c> hint and the relay error code.
/// </summary>
internal readonly record struct AnonymousMintAttempt(
    EmailAuthOutcome Outcome,
    EmailVerifyOutcome? Value,
    int? HttpStatus,
    TimeSpan? RetryAfter,
    string? ErrorCode = null,
    // The minted token was already shared with a concurrent caller.
    bool Shared = false);

/// <summary>
/// First-run retry for minting this install's anonymous account.
///
/// <para>
/// A failed first mint is retried on a capped backoff ladder until it succeeds, the
/// loop is cancelled, or an attempt is permanently refused
/// (<see cref="EmailAuthOutcome.ExistingDevice"/> or a known permanent relay code).
/// </para>
/// </summary>
internal sealed class FirstRunMintRetry
{
    /// <summary>Capped exponential ladder between a failed attempt and the next one.</summary>
    internal static readonly TimeSpan[] Ladder =
    {
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60)
    };

    /// <summary>Never wait longer than this, whatever <c>Retry-After</c> says.</summary>
    internal static readonly TimeSpan MaxRetryAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Failed attempts after which the caller surfaces the failure once (it stays a
    /// single, stable surface - never a toast per attempt).
    /// </summary>
    internal const int PersistentFailureAttempts = 5;

    internal const string ClientTooOld = "client_too_old";

    /// <summary>
    /// Relay/server codes that mean THIS device can never mint successfully, so the
    /// loop stops instead of retrying.
    ///
    /// <para>Deliberately a code set, NOT "all 4xx": most 4xx are transient and keep
    /// being retried. A 4xx with an unknown code is retried on the normal backoff.</para>
    /// </summary>
    internal static readonly HashSet<string> PermanentRelayErrorCodes = new(StringComparer.Ordinal)
    {
        "invalid_device",
        "client_too_old"
    };

    /// <summary>
    /// An attempt is permanent when the device already has an account, or when it is a
    /// 4xx (other than 408 and 429) carrying a known permanent error code.
    /// </summary>
    internal static bool IsPermanent(AnonymousMintAttempt attempt)
        => attempt.Outcome == EmailAuthOutcome.ExistingDevice
           || (attempt.HttpStatus is >= 400 and < 500
               && attempt.HttpStatus is not (408 or 429)
               && attempt.ErrorCode is { } code
               && PermanentRelayErrorCodes.Contains(code));

    /// <summary>Next backoff for <paramref name="failedAttempts"/> failures (1-based).</summary>
    internal static TimeSpan NextDelay(int failedAttempts, TimeSpan? retryAfter)
    {
        // Clamping the index keeps the ladder in range for any count: 0 or negative uses 5s, and
        // every failure past the fourth stays at 60s. For example failures=3 gives 30s, failures=9
        // gives 60s.
        var ladder = Ladder[Math.Clamp(failedAttempts - 1, 0, Ladder.Length - 1)];
        // A Retry-After hint only lengthens the wait, never shortens it. A missing hint, or one at
        // or below the ladder step, leaves the ladder value; a 20s hint after the first failure
        // waits 20s, not 5s.
        if (retryAfter is not { } hint || hint <= ladder)
            return ladder;
        // A hint above ten minutes is cut to ten, so one long server value cannot stall the loop.
        return hint > MaxRetryAfter ? MaxRetryAfter : hint;
    }

    /// <summary>True while a retry loop is running.</summary>
    internal bool IsRunning => _cts is not null;

    /// <summary>
    /// Starts the loop unless one is already running. Returns null when a loop is
    /// already running; otherwise completes with the terminal result and the last
    /// attempt seen.
    ///
    /// <para>
    /// <paramref name="delay"/> receives the loop's token and should observe
    /// cancellation promptly (production uses
    /// <see cref="Task.Delay(TimeSpan, CancellationToken)"/>). A loop that returns
    /// Minted/Refused after <see cref="Cancel"/> keeps that result.
    /// </para>
    /// </summary>
    internal Task<(FirstRunMintRetryResult Result, AnonymousMintAttempt Last)>? TryStart(
        EmailVerifyDeviceInfo device,
        Func<EmailVerifyDeviceInfo, Task<AnonymousMintAttempt>> attempt,
        Func<TimeSpan, CancellationToken, Task> delay,
        Action<AnonymousMintAttempt, TimeSpan>? onRetryScheduled = null,
        Action<int, AnonymousMintAttempt>? onPersistentFailure = null,
        Action<AnonymousMintAttempt, TimeSpan>? onFailedAttempt = null,
        Action<int, AnonymousMintAttempt>? onSustainedFailure = null)
    {
        // A failed attempt is what schedules the next retry; a sustained failure is the
        // persistent-failure report.
        onRetryScheduled ??= onFailedAttempt;
        onPersistentFailure ??= onSustainedFailure;
        // Only one loop runs per instance; a second start returns null instead of running two
        // mints side by side.
        if (_cts is not null) return null;
        var cts = new CancellationTokenSource();
        _cts = cts;
        return RunOwnedAsync(cts, device, attempt, delay, onRetryScheduled, onPersistentFailure);
    }

    /// <summary>
    /// Owns the running state and its cancellation token for the whole async result,
    /// clearing and disposing them once the loop ends.
    /// </summary>
    private async Task<(FirstRunMintRetryResult Result, AnonymousMintAttempt Last)> RunOwnedAsync(
        CancellationTokenSource cts,
        EmailVerifyDeviceInfo device,
        Func<EmailVerifyDeviceInfo, Task<AnonymousMintAttempt>> attempt,
        Func<TimeSpan, CancellationToken, Task> delay,
        Action<AnonymousMintAttempt, TimeSpan>? onRetryScheduled,
        Action<int, AnonymousMintAttempt>? onPersistentFailure)
    {
        try
        {
            return await RunAsync(device, attempt, delay, onRetryScheduled, onPersistentFailure, cts.Token);
        }
        finally
        {
            // The field is cleared only if it still holds this loop's source, so the finally block
            // cannot clear a newer source stored in the field.
            if (ReferenceEquals(_cts, cts)) _cts = null;
            // The source is disposed after the field may have been cleared, so Cancel can no
            // longer reach it through the field.
            cts.Dispose();
        }
    }

    /// <summary>
    /// Requests a stop of the running loop. Safe to call with no retry running.
    /// </summary>
    internal void Cancel()
    {
        // A null field means no loop is running, so this does nothing.
        _cts?.Cancel();
    }

    /// <summary>
    /// Test seam and production core. EVERY exit path returns the last attempt it saw,
    /// so the caller can tell a refusal apart from a cancellation.
    /// </summary>
    internal static async Task<(FirstRunMintRetryResult Result, AnonymousMintAttempt Last)> RunAsync(
        EmailVerifyDeviceInfo device,
        Func<EmailVerifyDeviceInfo, Task<AnonymousMintAttempt>> attempt,
        Func<TimeSpan, CancellationToken, Task> delay,
        Action<AnonymousMintAttempt, TimeSpan>? onRetryScheduled,
        Action<int, AnonymousMintAttempt>? onPersistentFailure,
        CancellationToken ct)
    {
        int failures = 0;
        bool reported = false;
        AnonymousMintAttempt last = default;

        while (!ct.IsCancellationRequested)
        {
            // An exception thrown by the attempt leaves this method and ends the loop; only
            // cancellation of the delay is caught below.
            last = await attempt(device);

            // Success alone is not enough: a success with no verify value counts as a failure and
            // is retried.
            if (last.Outcome == EmailAuthOutcome.Success && last.Value is not null)
                return (FirstRunMintRetryResult.Minted, last);

            // Checked after the attempt returns, so a cancel during a failed attempt ends the loop
            // before any refusal check, counting or callback. A success still wins over a cancel
            // that arrived during the attempt.
            if (ct.IsCancellationRequested) break;

            // A permanent failure stops the loop instead of repeating a refused input.
            if (IsPermanent(last)) return (FirstRunMintRetryResult.Refused, last);

            // Only failures that are neither permanent nor cancelled reach the counter, and the
            // counter drives the ladder position.
            failures++;
            // Fires at the fifth failure and never again in this loop. Later failures keep
            // retrying silently on the 60s step.
            if (!reported && failures >= PersistentFailureAttempts)
            {
                // Reported once per loop.
                reported = true;
                onPersistentFailure?.Invoke(failures, last);
            }

            var wait = NextDelay(failures, last.RetryAfter);
            // Called before waiting, with the wait already chosen, so the caller can show when the
            // next try happens.
            onRetryScheduled?.Invoke(last, wait);

            try
            {
                await delay(wait, ct);
            }
            catch (OperationCanceledException)
            {
                // A cancelled delay ends the loop with Cancelled and keeps the last failed attempt
                // as its result.
                break;
            }
        }

        // Also reached when the token is already cancelled before the first attempt; last is then
        // the default attempt.
        return (FirstRunMintRetryResult.Cancelled, last);
    }

    private CancellationTokenSource? _cts;
}

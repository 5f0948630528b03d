using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The cadence the identity self-heal loop retries to.
/// Started when a background refresh is refused, it runs until the server
/// accepts the account again, so a device cut off while the app is closed
/// comes back on its own rather than waiting for the next foreground.
/// The ladder starts quick, so a short outage is recovered within seconds.
/// </summary>
internal static class IdentityRevalidationLoop
{
    /// <summary>
    /// Every wait, front to back, as data so the cadence can be asserted
    /// rather than inferred from timer ticks.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> DefaultDelays =
    [
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(120),
        TimeSpan.FromSeconds(300),
    ];

    /// <summary>
    /// Once the ladder is spent the loop keeps going at this cadence instead
    /// of stopping, when the caller asks for it: a relay that keeps refusing
    /// after the ladder is still retried rather than written off. Six an hour
    /// is rare enough to be free on the relay and still found on its own.
    /// </summary>
    public static readonly TimeSpan DefaultSteadyDelay = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Probes until the account is usable again, the caller is no longer
    /// running the session the loop began for, a failure is reported as not
    /// transient, or the ladder is exhausted.
    /// The caller owns everything around the probe: whether the session has
    /// been superseded, and what a single attempt does. The loop invents
    /// nothing here.
    /// </summary>
    /// <param name="stillNeeded">
    /// Checked after every wait: a loop left running while the app was closed
    /// has to stop the moment the user resumes, not after advancing through
    /// the rest of the schedule.
    /// </param>
    /// <param name="onLadderExhausted">
    /// Called once if the loop spends its ladder without recovering and a
    /// steady delay was given, before it moves to the steady cadence, with the
    /// number of attempts that were made. It does not mean the loop stopped.
    /// </param>
    /// <param name="lastFailureWasTransient">
    /// Says whether the last failed attempt was a network outage rather than
    /// a definitive answer from the relay. When it says not, the loop ends as
    /// StoppedOnPermanentFailure. Null keeps retrying on every failure.
    /// </param>
    public static async Task<(IdentityRevalidationOutcome Outcome, int Attempts)> RunAsync(
        Func<Task<bool>> attempt,
        Func<bool> stillNeeded,
        Func<TimeSpan, CancellationToken, Task> delay,
        IReadOnlyList<TimeSpan> delays,
        CancellationToken cancellationToken,
        TimeSpan? steadyDelay = null,
        Action<int>? onLadderExhausted = null,
        Func<bool>? lastFailureWasTransient = null)
    {
        // Counts only attempts actually made, so a stop right after the first wait reports zero.
        var attempts = 0;

        // The first attempt happens only after the first delay, never immediately: with the
        // default ladder the earliest probe is 15 seconds in.
        foreach (var wait in Schedule())
        {
            // Cancellation is left to the delay function; if it throws on a cancelled token, the
            // exception escapes RunAsync instead of returning NoLongerNeeded.
            await delay(wait, cancellationToken);

            // Consulted after the wait, for both the ladder and the steady
            // cadence alike.
            if (cancellationToken.IsCancellationRequested || !stillNeeded())
            {
                return (IdentityRevalidationOutcome.NoLongerNeeded, attempts);
            }

            // Counted before the attempt runs, so an attempt that throws still counted, though the
            // exception leaves the loop.
            attempts++;
            if (await attempt())
            {
                return (IdentityRevalidationOutcome.Recovered, attempts);
            }

            // A failure the caller marks as not transient stops the loop; an
            // outage leaves the next tick to ask again.
            if (lastFailureWasTransient is not null && !lastFailureWasTransient())
            {
                // Only reached when a transient check was supplied; with null every failure moves
                // on to the next wait.
                return (IdentityRevalidationOutcome.StoppedOnPermanentFailure, attempts);
            }
        }

        // Reached only when no steady delay was given; otherwise Schedule never ends and the loop
        // stops only by another return.
        return (IdentityRevalidationOutcome.Exhausted, attempts);

        // Local iterator, so attempts is read at the moment the ladder runs out, not when Schedule
        // is created.
        IEnumerable<TimeSpan> Schedule()
        {
            foreach (var wait in delays)
            {
                yield return wait;
            }

            // With the default ladder and a steady delay, the callback fires after five failed
            // attempts and the sixth wait is ten minutes.
            if (steadyDelay is { } steady)
            {
                // Runs lazily as the foreach asks for the next wait, which is why it fires exactly
                // once and before any steady wait.
                onLadderExhausted?.Invoke(attempts);
                while (true)
                {
                    yield return steady;
                }
            }
        }
    }

    /// <summary>
    /// Runs the loop the launcher schedules for one account generation: the default ladder, then
    /// the steady cadence, each attempt through <see cref="IdentityAttempt"/> so an attempt that
    /// notes a non-transient failure (a refusal that only a new sign-in heals) ends the loop.
    /// </summary>
    public static async Task<IdentityRevalidationOutcome> DriveAsync(
        long generation,
        Func<bool> stillNeeded,
        Func<Task<bool>> attempt,
        CancellationToken cancellationToken = default)
    {
        var lastTransient = true;
        var (outcome, attempts) = await RunAsync(
            async () =>
            {
                var (succeeded, transient) = await IdentityAttempt.RunAsync(attempt).ConfigureAwait(false);
                lastTransient = transient;
                return succeeded;
            },
            stillNeeded,
            (wait, token) => Task.Delay(wait, token),
            DefaultDelays,
            cancellationToken,
            DefaultSteadyDelay,
            spent => VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn(
                "AUTH",
                $"identity revalidation for generation {generation}: {spent} attempts without recovery; retrying every {DefaultSteadyDelay.TotalMinutes:0} minutes"),
            () => lastTransient).ConfigureAwait(false);
        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step(
            "AUTH",
            $"identity revalidation for generation {generation} ended: {outcome} after {attempts} attempt(s)");
        return outcome;
    }

    /// <summary>
    /// Turns one failed refresh attempt into the decision the loop is allowed
    /// to make about it, and nothing more.
    ///
    /// The relay answered and refused: its answer is final and a new sign-in
    /// is required. The request never reached the relay at all — offline, a
    /// TLS failure, a captive network — in which case the only true thing is
    /// that the state is unknown.
    ///
    /// <paramref name="refreshStillPossible"/> is whether the stored refresh
    /// handle is still there to try again. If it is not, nothing on this
    /// device will ever be able to heal itself.
    /// </summary>
    public static RefreshFailureKind ClassifyFailedRefresh(
        bool refusedByRelay,
        bool refreshStillPossible)
        => refusedByRelay
            ? RefreshFailureKind.SignInRequired
            : refreshStillPossible
                ? RefreshFailureKind.Transient
                : RefreshFailureKind.Permanent;

    /// <summary>
    /// Says whether an exception that escaped an attempt is a transient
    /// outage rather than the server rejecting the request: everything
    /// <see cref="IsOutage(Exception)"/> counts, and also a JSON body that
    /// could not be parsed.
    /// </summary>
    public static bool IsTransient(Exception ex)
        => IsOutage(ex) || ex is JsonException;

    /// <summary>
    /// As <see cref="IsTransient(Exception)"/>, without the JSON case, for a
    /// caller that decides about a malformed body itself.
    /// </summary>
    public static bool IsOutage(Exception ex)
        => ex is HttpRequestException or TaskCanceledException
            or TimeoutException or HttpIOException
            || (ex is IOException { InnerException: SocketException });

    /// <summary>
    /// Whether an answered HTTP status is an outage rather than a rejection:
    /// a transient status other than 407. A 407 is a proxy configuration
    /// problem rather than an outage, and a device that loops on it forever
    /// never tells anyone why nothing happens.
    /// </summary>
    public static bool IsOutage(HttpStatusCode status)
        => IsTransient(status) && status != HttpStatusCode.ProxyAuthenticationRequired;

    /// <summary>
    /// Whether what the relay sent back says this account is gone: 404 with
    /// <c>user_not_found</c>, or 403 with <c>unknown_user_id</c>. Those are
    /// not an outage and not something another attempt would change.
    ///
    /// <paramref name="status"/> and <paramref name="body"/> are kept together
    /// deliberately. 403 is also what a TLS-inspection proxy or a captive
    /// portal fails with, and reading a status on its own as the account
    /// being gone would end the retry loop for a 403 that said nothing about
    /// the account. The body has to say so.
    /// </summary>
    public static bool IsAccountGone(HttpStatusCode status, string? body)
        => body is not null
            && ((status == HttpStatusCode.NotFound
                    && body.Contains("\"user_not_found\"", StringComparison.Ordinal))
                || (status == HttpStatusCode.Forbidden
                    && body.Contains("\"unknown_user_id\"", StringComparison.Ordinal)));

    /// <summary>
    /// Whether the loop should begin for a session generation.
    ///
    /// Only a missing loop or a different generation can begin recovery.
    /// A foreground return while it is already running for the same session
    /// cannot reset its attempt ladder: repeatedly waking the app before the
    /// next timer would otherwise prevent exhaustion forever.
    /// </summary>
    public static bool ShouldStartLoop(bool loopRunning, long runningGeneration, long currentGeneration)
        => !loopRunning || runningGeneration != currentGeneration;

    /// <summary>
    /// Whether an answered HTTP status is an outage rather than a statement
    /// about the account. A load balancer, a TLS-inspection proxy, or a
    /// captive-portal page can all answer, and none of them is the relay
    /// deciding not to recognise this device.
    ///
    /// 404 and 405 are in the transient set because they are not exclusively
    /// server-side answers. A captive portal or a misconfigured reverse
    /// proxy in the path can return either one without the TCP connection
    /// failing, and classifying them as permanent would stop the loop for
    /// what is actually a local connectivity problem. Retrying them on the
    /// schedule is cheap and safe.
    /// </summary>
    public static bool IsTransient(HttpStatusCode status)
        => (int)status >= 500
            || status is HttpStatusCode.NotFound
                or HttpStatusCode.MethodNotAllowed
                or HttpStatusCode.ProxyAuthenticationRequired
                or HttpStatusCode.RequestTimeout
                or HttpStatusCode.TooManyRequests;
}

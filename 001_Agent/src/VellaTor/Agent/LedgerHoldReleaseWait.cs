namespace VellaTor.Agent;

using System;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Diagnostics;

/// <summary>
/// The agent's early exit from its own backoff after yielding to a held upload ledger:
/// the backoff is raced against probes of the held ledger, and the first clear probe ends
/// the wait at once.
/// </summary>
internal static class LedgerHoldReleaseWait
{
    /// <summary>
    /// Cap on consecutive early releases from one worsening streak; a clean cycle resets it.
    /// </summary>
    internal const int MaxEarlyReleaseCycles = 3;

    /// <summary>
    /// The gap between probes of a held upload ledger.
    /// </summary>
    internal static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// What a finished gated cycle tells the retriable branch about the gate. Only a stall
    /// with the ledger held may count an early release; <see cref="OtherStall" /> resets the
    /// early-release count like a clean cycle.
    /// </summary>
    internal enum CycleOutcome
    {
        Clean,
        AuthRefreshYield,
        OtherStall,
        Stalled,
    }

    /// <summary>
    /// Whether this retriable wait should watch the yield hold at all: only for a
    /// ledger-hold-only stall that is not quota blocked, while coordination is held and the
    /// streak is below the cap.
    /// </summary>
    internal static bool ShouldWatch(
        bool ledgerHoldOnlyStall,
        bool quotaBlockedPendingUploads,
        bool coordinationHeld,
        int earlyReleasesSinceCleanCycle)
    {
        return ledgerHoldOnlyStall
            && !quotaBlockedPendingUploads
            && coordinationHeld
            && earlyReleasesSinceCleanCycle < MaxEarlyReleaseCycles;
    }

    /// <summary>
    /// The count of consecutive early releases after a cycle's outcome: a clean or other
    /// outcome resets it, an auth refresh yield keeps it, and a ledger-hold-only stall adds
    /// one only when the wait was released early.
    /// </summary>
    internal static int NextEarlyReleaseCount(
        int current,
        CycleOutcome outcome,
        bool ledgerHoldOnlyStall,
        bool releasedEarly)
    {
        // Only a Stalled outcome on a ledger-hold-only stall can raise the count. OtherStall, and
        // a Stalled outcome that was not ledger-hold-only, fall to the default and reset the count
        // to zero. For example, three early releases in a row reach MaxEarlyReleaseCycles, and
        // ShouldWatch then stops watching until a reset.
        return outcome switch
        {
            CycleOutcome.Clean => 0,
            CycleOutcome.AuthRefreshYield => current,
            CycleOutcome.Stalled when ledgerHoldOnlyStall => releasedEarly
                ? current + 1
                : current,
            _ => 0,
        };
    }

    /// <summary>
    /// Scales <paramref name="interval" /> by <paramref name="unitRandom" />, clamped to
    /// [0, 1], to stagger the first probe.
    /// </summary>
    internal static TimeSpan FirstProbeOffset(double unitRandom, TimeSpan interval)
    {
        // Values outside [0, 1] are clamped. With a 1 s interval, 0.25 gives a 250 ms offset, so
        // the first probe lands at 1.25 s.
        return TimeSpan.FromTicks((long)(Math.Clamp(unitRandom, 0, 1) * interval.Ticks));
    }

    /// <summary>
    /// Runs the retriable backoff: <paramref name="stallWait" /> alone when
    /// <paramref name="watchHold" /> is false, otherwise in a race against
    /// <see cref="WaitForReleaseAsync" />. A release winning the race cancels the backoff and
    /// reports true so the caller runs its next cycle at once; the backoff winning returns
    /// false and the yielded hold stands.
    /// </summary>
    internal static async Task<bool> RunAsync(
        Func<CancellationToken, Task> stallWait,
        bool watchHold,
        Func<bool> probeHeld,
        TimeSpan interval,
        CancellationToken shutdownToken,
        TimeSpan firstProbeOffset = default)
    {
        if (!watchHold)
        {
            await stallWait(shutdownToken);
            return false;
        }

        using CancellationTokenSource waitCts = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken);
        Task wait = stallWait(waitCts.Token);
        Task<bool> release = WaitForReleaseAsync(probeHeld, interval, waitCts.Token, firstProbeOffset);
        Task winner = await Task.WhenAny(wait, release);
        // The race only counts as won when the probe loop completed true. A release that ended
        // false, faulted or was cancelled goes to the branch below.
        if (ReferenceEquals(winner, release) && release.Status == TaskStatus.RanToCompletion && release.Result)
        {
            // Cancelling the linked source stops the backoff early. Its cancellation is swallowed
            // only when the shutdown token was not the cause, so a real shutdown still propagates.
            waitCts.Cancel();
            try
            {
                await wait;
            }
            catch (OperationCanceledException) when (!shutdownToken.IsCancellationRequested)
            {
            }

            return true;
        }

        if (ReferenceEquals(winner, release))
        {
            // The hold was never verified clear, so the yielded window stands and the
            // backoff finishes.
            await wait;
            return false;
        }

        // The backoff finished first, so the probe loop is cancelled. The
        // OperationCanceledException that cancellation produces is expected and ignored.
        waitCts.Cancel();
        try
        {
            await release;
        }
        catch (OperationCanceledException)
        {
        }

        // Awaiting the finished backoff again rethrows any fault or shutdown cancellation it ended
        // with.
        await wait;
        return false;
    }

    /// <summary>
    /// Completes true once <paramref name="probeHeld" /> reports the ledger clear, probing
    /// after <paramref name="firstProbeOffset" /> and then each <paramref name="interval" />.
    /// A probe that throws is logged and ends the wait false; cancellation of
    /// <paramref name="cancellationToken" /> propagates.
    /// </summary>
    internal static async Task<bool> WaitForReleaseAsync(
        Func<bool> probeHeld,
        TimeSpan interval,
        CancellationToken cancellationToken,
        TimeSpan firstProbeOffset = default)
    {
        if (firstProbeOffset > TimeSpan.Zero)
        {
            await Task.Delay(firstProbeOffset, cancellationToken);
        }

        while (true)
        {
            // The interval delay comes before every probe, including the first, so nothing is
            // probed earlier than one interval plus the offset.
            await Task.Delay(interval, cancellationToken);
            bool held;
            try
            {
                held = probeHeld();
            }
            catch (Exception ex)
            {
                Telemetry.CaptureNotice(
                    "Probing the held upload ledger during the stall backoff failed: " + ex.GetType().Name,
                    category: "agent-upload-budget",
                    components: ["device-upload-hold-release-probe-failed"]);
                // A probe that throws ends the wait as not released. The backoff then runs to its
                // end, and the yielded hold is not treated as clear.
                return false;
            }

            if (!held)
            {
                return true;
            }
        }
    }
}

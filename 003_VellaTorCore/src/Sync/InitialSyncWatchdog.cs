namespace VellaTor.Core.Sync;

/// <summary>
/// Turns "connected for a while with no evidence of the initial exchange"
/// into a surfaced problem.
///
/// Pure decision logic, so the stall boundary is testable without a
/// network, a process, or a wall clock.
/// </summary>
public static class InitialSyncWatchdog
{
    /// <summary>Default stall window: five minutes connected without proof
    /// of an exchange counts as a stall.</summary>
    public static readonly TimeSpan DefaultStallWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// <paramref name="connectedFor"/> must be measured from the moment
    /// the PAIRING connection established. Every transport reconnect
    /// restarts exchange discovery from zero, so a "connected since
    /// transport start" anchor would reset on each flap and never stall.
    /// </summary>
    public static InitialSyncOutlook Evaluate(
        bool hasProofOfExchange,
        bool anyOtherDeviceOnline,
        TimeSpan connectedFor,
        TimeSpan? stallWindow = null)
    {
        // Proof wins over every other input, even when no peer is online.
        if (hasProofOfExchange)
        {
            return InitialSyncOutlook.Proven;
        }
        if (!anyOtherDeviceOnline)
        {
            // Nobody to exchange with, so there is nothing to stall on.
            return InitialSyncOutlook.Connected;
        }
        var window = stallWindow ?? DefaultStallWindow;
        // A zero or negative window turns stall detection off.
        if (window <= TimeSpan.Zero)
        {
            return InitialSyncOutlook.Connected;
        }
        // A negative duration is treated as not connected long enough and is never compared.
        if (connectedFor < TimeSpan.Zero)
        {
            return InitialSyncOutlook.Connected;
        }
        // The boundary is inclusive: with the default window, exactly 5:00 is stalled and 4:59 is
        // not.
        return connectedFor >= window ? InitialSyncOutlook.Stalled : InitialSyncOutlook.Connected;
    }
}

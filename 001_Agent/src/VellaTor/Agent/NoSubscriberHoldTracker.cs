namespace VellaTor.Agent;

/// <summary>
/// Since when uploads have been held because the relay had no subscriber to take them (an empty
/// drain clears it). One agent process syncs one folder, so the state is process-wide.
/// </summary>
internal static class NoSubscriberHoldTracker
{
    private static readonly object Gate = new();
    private static DateTimeOffset? _heldSinceUtc;

    /// <summary>The start of the current hold, or null when uploads are not held.</summary>
    internal static DateTimeOffset? HeldSinceUtc
    {
        get
        {
            lock (Gate)
                return _heldSinceUtc;
        }
    }

    /// <summary>Records one observation at <paramref name="nowUtc" />: a hold starts once and lasts until an observation without one.</summary>
    internal static void Observe(bool noSubscriber, DateTimeOffset nowUtc)
    {
        lock (Gate)
            _heldSinceUtc = noSubscriber ? _heldSinceUtc ?? nowUtc : null;
    }
}

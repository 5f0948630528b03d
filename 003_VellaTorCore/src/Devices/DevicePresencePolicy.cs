namespace VellaTor.Core.Devices;

/// <summary>
/// One presence rule for the relay and every client: a device is online while its last heartbeat
/// is within <see cref="OnlineWindow"/> of now. A client only knows a heartbeat as of the roster
/// read that delivered it, so knowledge older than <see cref="OnlineWindow"/> (or none) resolves
/// to <see cref="DevicePresence.Unknown"/> rather than to a guess.
/// </summary>
public static class DevicePresencePolicy
{
    /// <summary>How recent a heartbeat must be for the device to count as online.</summary>
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(2);

    /// <summary>How far a heartbeat may lie in the future (clock skew) and still count.</summary>
    public static readonly TimeSpan FutureTolerance = TimeSpan.FromMinutes(2);

    /// <summary>How often clients re-read the device roster while presence is shown.</summary>
    public static readonly TimeSpan RosterRefreshInterval = TimeSpan.FromSeconds(30);

    /// <summary>How long one roster read may take before it is abandoned.</summary>
    public static readonly TimeSpan RosterPollTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Whether a heartbeat seen at <paramref name="lastSeenUtc"/> makes the device online at <paramref name="nowUtc"/>.</summary>
    public static bool IsOnline(DateTimeOffset lastSeenUtc, DateTimeOffset nowUtc) =>
        lastSeenUtc != default
        && lastSeenUtc <= nowUtc + FutureTolerance
        && nowUtc - lastSeenUtc <= OnlineWindow;

    /// <summary>The same rule applied to a contact's most recent active device.</summary>
    public static bool IsContactOnline(DateTimeOffset activeLastSeenUtc, DateTimeOffset nowUtc) =>
        IsOnline(activeLastSeenUtc, nowUtc);

    /// <summary>Whether a roster read learned at <paramref name="learnedUtc"/> is too old to decide presence.</summary>
    public static bool IsKnowledgeStale(DateTimeOffset learnedUtc, DateTimeOffset nowUtc) =>
        learnedUtc == default
        || learnedUtc == DateTimeOffset.MinValue
        || nowUtc - learnedUtc > OnlineWindow
        || learnedUtc - nowUtc > FutureTolerance;

    /// <summary>
    /// Presence from a heartbeat (on this machine's clock) learned at <paramref name="learnedUtc"/>:
    /// Unknown without fresh knowledge or with a heartbeat beyond the clock-skew tolerance, Online
    /// within the window, Offline otherwise.
    /// </summary>
    public static DevicePresence Resolve(DateTimeOffset heartbeatUtc, DateTimeOffset learnedUtc, DateTimeOffset nowUtc)
    {
        if (IsKnowledgeStale(learnedUtc, nowUtc)) return DevicePresence.Unknown;
        if (heartbeatUtc == default || heartbeatUtc == DateTimeOffset.MinValue) return DevicePresence.Offline;
        if (heartbeatUtc > nowUtc + FutureTolerance) return DevicePresence.Unknown;
        return IsOnline(heartbeatUtc, nowUtc) ? DevicePresence.Online : DevicePresence.Offline;
    }

    /// <summary>Moves a server timestamp onto this machine's clock; <paramref name="serverClockOffset"/> is server minus local.</summary>
    public static DateTimeOffset ToLocalClock(DateTimeOffset serverUtc, TimeSpan serverClockOffset) =>
        serverUtc == default ? serverUtc : serverUtc - serverClockOffset;
}

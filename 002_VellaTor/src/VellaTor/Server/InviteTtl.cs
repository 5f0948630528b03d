namespace VellaTor.Server;

/// <summary>
/// The lifetime of a new invite link. A missing lifetime gets one day; any requested one is held
/// between five minutes and the fourteen days a pending invitation may wait for consent.
/// </summary>
internal static class InviteTtl
{
    internal const int DefaultMinutes = 24 * 60;
    internal const int MinMinutes = 5;
    internal const int MaxMinutes = 14 * 24 * 60;

    /// <summary>The lifetime in minutes for a requested one (null for the default).</summary>
    internal static int ClampMinutes(int? requestedMinutes) =>
        requestedMinutes is null ? DefaultMinutes : Math.Clamp(requestedMinutes.Value, MinMinutes, MaxMinutes);
}

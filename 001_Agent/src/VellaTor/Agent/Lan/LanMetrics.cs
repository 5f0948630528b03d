namespace VellaTor.Agent.Lan;

/// <summary>Counters of this agent's LAN transfer traffic, served as text by <c>/lan/metrics</c>.</summary>
internal static class LanMetrics
{
    private static long _notificationsSent;
    private static long _notificationsFailed;

    internal static void RecordNotificationSent() => Interlocked.Increment(ref _notificationsSent);

    internal static void RecordNotificationFailed() => Interlocked.Increment(ref _notificationsFailed);

    /// <summary>One "name value" line per counter.</summary>
    internal static string FormatMetrics() =>
        $"vellator_lan_notifications_sent_total {Interlocked.Read(ref _notificationsSent)}\n" +
        $"vellator_lan_notifications_failed_total {Interlocked.Read(ref _notificationsFailed)}\n";
}

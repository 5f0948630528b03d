/*
 * Holds process-wide counters for forwarding funnel events to PostHog, writes them in Prometheus
 * text format, and defines the event record that the forwarder sends. The forwarder updates the
 * counters with Interlocked calls. AppendPrometheusMetrics reads each counter with
 * Interlocked.Read, so each 64-bit value is read atomically even on 32-bit platforms.
 */
using System.Diagnostics.Metrics;
using System.Text;
using System.Text.Json;

namespace VellaTor.Server;

/// <summary>
/// Prometheus families for the first-party acquisition funnel.
/// </summary>
internal static class FunnelAnalyticsMetrics
{
    /// <summary>
    /// These are plain static fields so callers can pass them by ref to Interlocked. The totals
    /// only grow. Accepted counts events let through the in-flight ceiling, and Shed counts those
    /// turned away.
    /// </summary>
    internal static long Accepted;
    internal static long DeliveryAttempts;
    internal static long Delivered;
    internal static long Failed;
    internal static long Shed;
    /// <summary>
    /// Gauge in Unix seconds, written only on a successful delivery. It reads 0 until the first
    /// success.
    /// </summary>
    internal static long LastDeliveryTimestampSeconds;

    /// <summary>
    /// Each family gets a HELP line, a TYPE line and one unlabeled sample, all appended to the
    /// caller's builder.
    /// </summary>
    internal static void AppendPrometheusMetrics(StringBuilder sb)
    {
        sb.AppendLine("# HELP vellator_posthog_events_accepted_total Funnel events accepted for best-effort PostHog delivery");
        sb.AppendLine("# TYPE vellator_posthog_events_accepted_total counter");
        sb.Append("vellator_posthog_events_accepted_total ").AppendLine(Interlocked.Read(ref Accepted).ToString());

        sb.AppendLine("# HELP vellator_posthog_events_delivery_attempts_total PostHog delivery attempts");
        sb.AppendLine("# TYPE vellator_posthog_events_delivery_attempts_total counter");
        sb.Append("vellator_posthog_events_delivery_attempts_total ").AppendLine(Interlocked.Read(ref DeliveryAttempts).ToString());

        sb.AppendLine("# HELP vellator_posthog_events_delivered_total PostHog deliveries acknowledged with a successful HTTP status");
        sb.AppendLine("# TYPE vellator_posthog_events_delivered_total counter");
        sb.Append("vellator_posthog_events_delivered_total ").AppendLine(Interlocked.Read(ref Delivered).ToString());

        sb.AppendLine("# HELP vellator_posthog_events_failed_total PostHog deliveries that failed or returned a non-success status");
        sb.AppendLine("# TYPE vellator_posthog_events_failed_total counter");
        sb.Append("vellator_posthog_events_failed_total ").AppendLine(Interlocked.Read(ref Failed).ToString());

        sb.AppendLine("# HELP vellator_posthog_events_shed_total PostHog events shed at the bounded in-flight ceiling");
        sb.AppendLine("# TYPE vellator_posthog_events_shed_total counter");
        sb.Append("vellator_posthog_events_shed_total ").AppendLine(Interlocked.Read(ref Shed).ToString());

        sb.AppendLine("# HELP vellator_posthog_last_delivery_timestamp_seconds Unix timestamp of the last successful PostHog delivery");
        sb.AppendLine("# TYPE vellator_posthog_last_delivery_timestamp_seconds gauge");
        sb.Append("vellator_posthog_last_delivery_timestamp_seconds ").AppendLine(Interlocked.Read(ref LastDeliveryTimestampSeconds).ToString());
    }
}

/// <summary>
/// One funnel event. The first six fields are required. Of the optional fields, the forwarder
/// copies LandingPath through UtmTerm only when Source is not "app".
/// </summary>
internal sealed record FunnelAnalyticsEvent(
    string Event,
    string Source,
    string Platform,
    string State,
    string DownloadId,
    string DeviceId,
    string? LandingPath = null,
    string? ReferrerClass = null,
    string? Locale = null,
    string? PageKey = null,
    string? ContentCluster = null,
    string? UtmSource = null,
    string? UtmMedium = null,
    string? UtmCampaign = null,
    string? UtmContent = null,
    string? UtmTerm = null,
    string? Surface = null,
    string? SiteHost = null,
    string? TrafficType = null);

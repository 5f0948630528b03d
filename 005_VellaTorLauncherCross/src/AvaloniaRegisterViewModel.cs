/*
 * Holds the result of a server health check and a report item for an unsynced sync, and classifies
 * invite failures as transient.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross;
using System.Net.NetworkInformation;
using System.Net.WebSockets;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Only health, path and message are required; the rest default to no latency, not transient,
/// unknown network status and no public IP.
/// </summary>
internal sealed record ServerHealthCheckResult(
    bool IsHealthy,
    string Path,
    string Message,
    int? LatencyMs = null,
    bool IsTransient = false,
    NetworkPathStatus NetworkStatus = NetworkPathStatus.Unknown,
    string? PublicIp = null,
    string? PublicIpCountry = null);

internal sealed record UnsyncedSyncReportItem(
    string Path,
    string RelayBufferSize,
    string FileSize,
    string Used,
    string Available,
    string Cause,
    DateTimeOffset ReportedAt);

public static class InviteRetryPolicy
{
    public static bool IsTransient(InviteFailureReason reason)
    {
        // Only unreachable, busy and timeout count as transient; every other reason returns false.
        return reason == InviteFailureReason.ServerUnreachable
            || reason == InviteFailureReason.ServerBusy
            || reason == InviteFailureReason.ServerTimeout;
    }
}

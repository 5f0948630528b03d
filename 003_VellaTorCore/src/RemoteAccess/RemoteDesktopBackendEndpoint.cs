using System.Net;
using System.Text.Json.Serialization;

namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// Identifies the process-local RFB backend on a loopback address.
/// </summary>
public sealed record RemoteDesktopBackendEndpoint(
    int Port,
    bool UseIPv6Loopback = false)
{
    /// <summary>
    /// Only Port and UseIPv6Loopback are serialized; both members here are derived from them.
    /// </summary>
    [JsonIgnore]
    public IPAddress Address => UseIPv6Loopback
        ? IPAddress.IPv6Loopback
        : IPAddress.Loopback;

    [JsonIgnore]
    public bool IsValid => Port is > 0 and <= 65535;
}

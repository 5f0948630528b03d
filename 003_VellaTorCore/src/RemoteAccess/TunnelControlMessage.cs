namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// One JSON message on a device's tunnel control channel (see <see cref="TunnelProtocol"/>).
/// <paramref name="Type"/> carries a <see cref="TunnelControlMessageType"/> name; receivers compare
/// it case-insensitively.
/// </summary>
public sealed record TunnelControlMessage(
    string Type,
    string? TunnelId = null,
    int? Port = null,
    string? SshUsername = null,
    string? Error = null)
{
    /// <summary>The relay's answer to a daemon's Ping.</summary>
    public static TunnelControlMessage Pong() => new(nameof(TunnelControlMessageType.Pong));

    /// <summary>Asks the daemon to open tunnel <paramref name="tunnelId"/> to its local <paramref name="port"/>.</summary>
    public static TunnelControlMessage Dial(string tunnelId, int port)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tunnelId);
        return new(nameof(TunnelControlMessageType.Dial), TunnelId: tunnelId, Port: port);
    }
}

/*
 * Runs UDP peer discovery for one folder. A background loop sends the same serialized announcement
 * at a fixed interval, while the receive loop reads datagrams on the same socket and records valid
 * announcements as peers. Both loops share one socket bound to the discovery port and both stop on
 * cancellation, after which RunAsync waits for the sender before the socket is disposed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using VellaTor.Core.Sync;

namespace VellaTor.Agent.Lan;

/// <summary>
/// Peer discovery for LAN transfer: each keyed folder's agent announces its LAN server over UDP
/// (<see cref="LanAnnounceMessage"/>) and listens for the announcements of the folder's other
/// devices, which it keeps in the <see cref="LanPeerRegistry"/> with the sender's address.
/// <c>VELLATOR_LAN_DISCOVERY_PORT</c> sets the UDP port and <c>VELLATOR_LAN_ANNOUNCE_ADDRESS</c>
/// where announcements go (the local network's broadcast address unless set).
/// </summary>
internal static class LanDiscovery
{
    /// <summary>
    /// Receivers ignore any datagram whose Type is not this value.
    /// </summary>
    internal const string AnnounceType = "announce";
    internal static readonly TimeSpan AnnounceInterval = TimeSpan.FromSeconds(5);

    /// <summary>Announces and listens until <paramref name="ct"/> is cancelled.</summary>
    public static async Task RunAsync(LanPeerRegistry peers, string deviceId, string deviceName, string folderId,
        int lanPort, CancellationToken ct)
    {
        // 47820 is passed to ReadEnvInt as the default port, and 1024 and 65535 as its bounds.
        var port = Program.ReadEnvInt("VELLATOR_LAN_DISCOVERY_PORT", 47820, 1024, 65535);
        // An unset or unparsable address falls back to the limited broadcast address
        // 255.255.255.255.
        var announceAddress = IPAddress.TryParse(Environment.GetEnvironmentVariable("VELLATOR_LAN_ANNOUNCE_ADDRESS"), out var configured)
            ? configured
            : IPAddress.Broadcast;
        using var socket = new UdpClient(AddressFamily.InterNetwork);
        // ReuseAddress is set before Bind so that the port can be shared with other sockets on the
        // host.
        socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.EnableBroadcast = true;
        try
        {
            // A bind failure only logs and returns, so discovery is missing but the caller keeps
            // running.
            socket.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        }
        catch (SocketException ex)
        {
            Console.WriteLine($"[sync][LAN] Peer discovery not started: {LogValue.Escape(ex.Message)}");
            return;
        }

        var announcement = JsonSerializer.SerializeToUtf8Bytes(new LanAnnounceMessage
        {
            Type = AnnounceType, DeviceId = deviceId, DeviceName = deviceName, FolderId = folderId, Port = lanPort, Version = 1,
        });
        // Announcing starts only after a successful bind, runs alongside the receive loop, and is
        // awaited only once that loop ends.
        var announcing = AnnounceAsync(socket, announcement, new IPEndPoint(announceAddress, port), ct);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The peer's address is taken from the datagram's sender and not from the message.
                var received = await socket.ReceiveAsync(ct);
                LanAnnounceMessage? message;
                try
                {
                    message = JsonSerializer.Deserialize<LanAnnounceMessage>(received.Buffer);
                }
                catch (JsonException)
                {
                    // Malformed JSON is skipped.
                    continue;
                }
                // Null messages, other types and non-positive ports are ignored.
                if (message is null || message.Type != AnnounceType || message.Port <= 0)
                    continue;
                var peer = new LanPeerInfo(message.DeviceId, message.DeviceName, message.FolderId,
                    received.RemoteEndPoint.Address.ToString(), message.Port, DateTimeOffset.UtcNow);
                if (peers.AddOrUpdate(peer))
                    Console.WriteLine($"[sync][LAN] Peer found: {LogValue.Escape(peer.DeviceName)} at {peer.Address}:{peer.Port}");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        // Waiting for the sender here means the socket is not disposed while a send is still
        // running.
        await announcing;
    }

    private static async Task AnnounceAsync(UdpClient socket, byte[] announcement, IPEndPoint target, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // A send failure is logged, and the send is tried again after the next
                    // interval without stopping the loop.
                    await socket.SendAsync(announcement, target, ct);
                }
                catch (SocketException ex)
                {
                    Console.WriteLine($"[sync][LAN] Announcement failed: {LogValue.Escape(ex.Message)}");
                }
                // Cancellation during the delay ends the loop through the catch below.
                await Task.Delay(AnnounceInterval, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }
}

using System.Net.Http.Json;
using VellaTor.Core.Sync;

namespace VellaTor.Agent.Lan;

/// <summary>
/// Talks to the LAN servers of this folder's other devices: tells each active peer about a file
/// this device just wrote, so the peer can fetch it over the LAN instead of the relay.
/// </summary>
internal sealed class LanTransferClient
{
    /// <summary>Peers not heard from for this long are not notified.</summary>
    internal static readonly TimeSpan PeerMaxAge = TimeSpan.FromMinutes(2);

    private readonly LanPeerRegistry _peers;
    private readonly string _folderId;
    private readonly string _deviceId;
    private readonly HttpClient _http;

    public LanTransferClient(LanPeerRegistry peers, string folderId, string deviceId, HttpClient? http = null)
    {
        _peers = peers;
        _folderId = folderId;
        _deviceId = deviceId;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
    }

    /// <summary>POSTs a change notification to every active peer; a peer that fails is skipped.</summary>
    public async Task NotifyPeersAsync(string relativePath, string contentHash, long size, CancellationToken cancellationToken)
    {
        var notification = new LanNotification(relativePath, contentHash, size, _deviceId);
        foreach (var peer in _peers.GetActivePeers(PeerMaxAge))
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var token = LanAuth.CreateToken(_folderId, "POST", "/lan/notify", timestamp);
            if (token is null)
                return;
            using var request = new HttpRequestMessage(HttpMethod.Post,
                new UriBuilder(Uri.UriSchemeHttp, peer.Address, peer.Port, "/lan/notify").Uri)
            {
                // LanServer reads the notification with the serializer's default (PascalCase) names.
                Content = JsonContent.Create(notification, options: new System.Text.Json.JsonSerializerOptions()),
            };
            request.Headers.Add("X-Lan-Token", token);
            request.Headers.Add("X-Lan-Timestamp", timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture));
            try
            {
                using var response = await _http.SendAsync(request, cancellationToken);
                if (response.IsSuccessStatusCode)
                    LanMetrics.RecordNotificationSent();
                else
                    LanMetrics.RecordNotificationFailed();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                LanMetrics.RecordNotificationFailed();
                Console.WriteLine($"[sync][LAN] Notify to peer {LogValue.Escape(peer.DeviceName)} failed: {LogValue.Escape(ex.Message)}");
            }
        }
    }
}

using System.Collections.Concurrent;

namespace VellaTor.Agent.Lan;

/// <summary>
/// Thread-safe registry of online LAN peers, keyed by DeviceId.
/// </summary>
internal sealed class LanPeerRegistry
{
    private readonly ConcurrentDictionary<string, LanPeerInfo> _peers = new(StringComparer.Ordinal);
    private readonly string _localDeviceId;
    private readonly string _folderId;

    public LanPeerRegistry(string localDeviceId, string folderId)
    {
        _localDeviceId = localDeviceId;
        _folderId = folderId;
    }

    /// <summary>
    /// Adds or updates a peer. Returns true if this is a newly discovered peer.
    /// Ignores self and peers for a different syncroot.
    /// </summary>
    public bool AddOrUpdate(LanPeerInfo peer)
    {
        // Ordinal comparison: ids differing only in case count as distinct devices.
        if (string.Equals(peer.DeviceId, _localDeviceId, StringComparison.Ordinal))
            return false;

        if (!string.Equals(peer.FolderId, _folderId, StringComparison.Ordinal))
            return false;

        // The check and the write are not atomic, so two concurrent adds of the same new peer can
        // both return true.
        var isNew = !_peers.ContainsKey(peer.DeviceId);
        _peers[peer.DeviceId] = peer;
        return isNew;
    }

    /// <summary>
    /// Removes a peer by DeviceId.
    /// </summary>
    public void Remove(string deviceId)
    {
        _peers.TryRemove(deviceId, out _);
    }

    /// <summary>
    /// Returns all peers whose LastSeenUtc is newer than the given max age.
    /// Stale peers are removed during the scan.
    /// </summary>
    public IReadOnlyList<LanPeerInfo> GetActivePeers(TimeSpan maxAge)
    {
        // A peer last seen exactly at the cutoff is still active; only strictly older entries are
        // dropped.
        var cutoff = DateTimeOffset.UtcNow - maxAge;
        List<string>? stale = null;
        var result = new List<LanPeerInfo>();
        foreach (var kvp in _peers)
        {
            if (kvp.Value.LastSeenUtc < cutoff)
            {
                (stale ??= new()).Add(kvp.Key);
            }
            else
            {
                result.Add(kvp.Value);
            }
        }

        if (stale is not null)
        {
            // Removal happens after the scan; a peer refreshed in between is still removed by key
            // and must re-announce.
            foreach (var key in stale)
                _peers.TryRemove(key, out _);
        }

        return result;
    }

    /// <summary>
    /// Finds a peer by DeviceId, or null.
    /// </summary>
    public LanPeerInfo? FindPeer(string deviceId)
    {
        // Does not check age, so a stale peer is returned until GetActivePeers purges it.
        return _peers.TryGetValue(deviceId, out var p) ? p : null;
    }

    /// <summary>
    /// Current known peer count.
    /// </summary>
    public int Count => _peers.Count;
}

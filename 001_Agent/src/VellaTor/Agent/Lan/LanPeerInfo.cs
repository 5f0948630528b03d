namespace VellaTor.Agent.Lan;

/// <summary>
/// A LAN peer learned from its announcement: which device and folder it serves, where its LAN
/// server listens, and when it was last heard from.
/// </summary>
internal sealed record LanPeerInfo(
    string DeviceId,
    string DeviceName,
    string FolderId,
    string Address,
    int Port,
    DateTimeOffset LastSeenUtc);

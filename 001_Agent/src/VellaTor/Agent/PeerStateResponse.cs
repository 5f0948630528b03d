namespace VellaTor.Agent;

/// <summary>Whether another active device is enrolled to the folder this run syncs, and how many other enabled devices there are.</summary>
internal sealed record PeerStateResponse(bool HasEnabledPeers, int EnabledPeerCount);

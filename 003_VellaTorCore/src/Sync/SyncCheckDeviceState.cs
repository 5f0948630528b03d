namespace VellaTor.Core.Sync;

/// <summary>
/// One device's full subscription tree as the agent computed it, digests
/// included (the wire SyncStateDevice strips them). Built in the webhook
/// service from its existing cache reads - no extra store queries per event.
/// </summary>
public sealed record SyncCheckDeviceState(
    string DeviceId,
    string DeviceName,
    string Platform,
    bool IsThisDevice,
    bool IsServerAgent,
    bool HasReported,
    DateTimeOffset LastSeenUtc,
    IReadOnlyList<SyncCheckFolderState> Folders);

namespace VellaTor.Core.Quota;

/// <summary>
/// What one plan allows. A count of -1 means unlimited; relay bytes and retention hours are the
/// plan's own relay allowance and how long its staged payloads are kept.
/// </summary>
public sealed record PlanLimits(
    int Devices,
    long RelayBytes,
    int RetentionHours,
    int ActiveShareLinks,
    int TransfersPerDay,
    int SavedClips,
    bool RemoteBrowse,
    int ActiveCollaborators);

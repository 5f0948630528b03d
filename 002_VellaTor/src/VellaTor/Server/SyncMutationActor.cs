namespace VellaTor.Server;

/// <summary>
/// Identity of the caller behind a sync mutation.
/// </summary>
internal sealed record SyncMutationActor(
    string UserId,
    string? DeviceId,
    string? SessionId,
    string Role,
    string? ClientVersion,
    string? ClientPlatform,
    string? RequestCorrelationId);

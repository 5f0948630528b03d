namespace VellaTor.Core.Logging;

/// <summary>Logging scope fields that identify one sync operation end to end.</summary>
public sealed record SyncLogScope(
    string CorrelationId,
    string? TransferId = null,
    string? DeviceId = null,
    string? FolderId = null,
    string? Operation = "Sync");

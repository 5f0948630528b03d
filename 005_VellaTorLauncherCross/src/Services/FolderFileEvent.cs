namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One row of a folder's activity trail: what happened ("opened", "seen", "downloaded", ...), to which
/// file, on which device and when. DeviceName is null when the server knows only the device id.
/// </summary>
public sealed record FolderFileEvent(
    string Type,
    string RelativePath,
    string DeviceId,
    string? DeviceName,
    DateTimeOffset AtUtc);

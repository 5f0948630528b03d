namespace VellaTor.Launcher.Cross.Services;

/// <summary>Wire response of GET /folders/{folderId}/file-events.</summary>
public sealed record FolderFileEventsResponse(
    string? FolderId,
    IReadOnlyList<FolderFileEvent>? Events);

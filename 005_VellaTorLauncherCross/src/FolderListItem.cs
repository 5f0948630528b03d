namespace VellaTor.Launcher.Cross;

/// <summary>
/// One folder of the relay's folder list (GET /folders, and the reply of POST /folders/create): its
/// id, owner, display name, when it was created, its default device scope and whether it is
/// end-to-end encrypted. Read case-insensitively, so the relay's camelCase names bind. IsOwner is the
/// relay's own ownership flag for the signed-in account, null when the relay does not send one.
/// </summary>
public sealed record FolderListItem(
    string? FolderId,
    string? UserId,
    string? DisplayName,
    DateTimeOffset CreatedAtUtc = default,
    string? DefaultScope = null,
    bool E2eEnabled = false,
    bool? IsOwner = null);

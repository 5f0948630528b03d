namespace VellaTor.Launcher.Cross;

/// <summary>
/// What an invite link leads to, shown before it is accepted and polled while the invite window is
/// open: whether it is a folder or an account invite (Scope "folder" or "account"), its state
/// ("pending", "consumed", "expired", "revoked"), the folder's name and the device that made it.
/// </summary>
public sealed record InvitePreviewResponse
{
    public string? InviteId { get; init; }
    public string? Scope { get; init; }
    public string? Status { get; init; }
    public string? FolderId { get; init; }
    public string? FolderDisplayName { get; init; }
    public string? CreatedByDeviceName { get; init; }
    public string? Role { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
}

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Reply of consuming an invite: the folder joined (or, for a device link, the registered device),
/// the membership that came of it, the folder key wrapped for the invite secret when the folder is
/// end-to-end encrypted, and the join request id when the join waits for another device's approval.
/// </summary>
public sealed record ConsumeInviteResponse
{
    public string? Status { get; init; }
    public string? InviteId { get; init; }
    public string? FolderId { get; init; }
    public DateTimeOffset? ConsumedAtUtc { get; init; }
    public ConsumeInviteDeviceResponse? Device { get; init; }
    public string? MembershipStatus { get; init; }
    public string? Role { get; init; }
    public bool RoleKept { get; init; }
    public string? E2eFolderKeyCiphertext { get; init; }
    public string? E2eFolderKeyNonce { get; init; }
    public string? JoinRequestId { get; init; }
    /// <summary>The secret the joining device polls its pending join request with.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("pollSecret")]
    public string? PollToken { get; init; }
}

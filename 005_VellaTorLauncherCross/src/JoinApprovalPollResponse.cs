namespace VellaTor.Launcher.Cross;

/// <summary>
/// Reply of polling a device join request that waits for another device's approval: the request's
/// status and, once approved, the registered device with its session, the folder joined, the folder
/// key wrapped for the invite secret when the folder is end-to-end encrypted, and the account e-mail
/// the joining device inherits.
/// </summary>
public sealed record JoinApprovalPollResponse
{
    public string? Status { get; init; }
    public ConsumeInviteDeviceResponse? Device { get; init; }
    public string? FolderId { get; init; }
    public string? E2eFolderKeyCiphertext { get; init; }
    public string? E2eFolderKeyNonce { get; init; }
    public string? AccountEmail { get; init; }
}

using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Reply of polling a device join request that waits for another device's approval: the request's
/// status and, once approved, the registered device with its session, the folder joined, the folder
/// key wrapped for the invite secret when the folder is end-to-end encrypted, and the account e-mail
/// the joining device inherits, under the names the server's poll (GET /device-join-requests/{id}) answers.
/// </summary>
public sealed record JoinApprovalPollResponse
{
    public string? Status { get; init; }
    [JsonPropertyName("session")] public ConsumeInviteDeviceResponse? Device { get; init; }
    public string? FolderId { get; init; }
    [JsonPropertyName("folderKeyCiphertext")] public string? E2eFolderKeyCiphertext { get; init; }
    [JsonPropertyName("folderKeyNonce")] public string? E2eFolderKeyNonce { get; init; }
    [JsonPropertyName("email")] public string? AccountEmail { get; init; }
}

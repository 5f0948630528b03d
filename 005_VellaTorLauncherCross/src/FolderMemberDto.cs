using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// One member row of GET /folders/{id}/members. Status is "active" or "pending"; Source tells how the
/// member came in (for example "same_account"). The time stamps are ISO-8601 UTC strings.
/// </summary>
public sealed class FolderMemberDto
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("folderId")] public string? FolderId { get; set; }
    [JsonPropertyName("userId")] public string UserId { get; set; } = string.Empty;
    [JsonPropertyName("role")] public string Role { get; set; } = string.Empty;
    [JsonPropertyName("ownerUserId")] public string? OwnerUserId { get; set; }
    [JsonPropertyName("joinedAtUtc")] public string? JoinedAtUtc { get; set; }
    [JsonPropertyName("userDisplayName")] public string? UserDisplayName { get; set; }
    [JsonPropertyName("source")] public string? Source { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("participantId")] public string? ParticipantId { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("lastSeenAtUtc")] public string? LastSeenAtUtc { get; set; }
    /// <summary>The member's device, on rows the relay reports per device.</summary>
    [JsonPropertyName("deviceId")] public string? DeviceId { get; set; }
    /// <summary>True when the relay counts this row as a member under the current account authority.</summary>
    [JsonPropertyName("isCurrentAccountAuthorityMember")] public bool IsCurrentAccountAuthorityMember { get; set; }

    /// <summary>Whether the row is a pending invitation; null when the relay sent no status.</summary>
    [JsonIgnore]
    public bool? Pending => Status is null ? null : string.Equals(Status, "pending", StringComparison.OrdinalIgnoreCase);
}

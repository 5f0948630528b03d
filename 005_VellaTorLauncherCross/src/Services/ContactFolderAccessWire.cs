using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>One per-contact folder access row of <c>GET /me/contacts</c>.</summary>
public sealed class ContactFolderAccessWire
{
    [JsonPropertyName("folderId")]
    public string FolderId { get; set; } = string.Empty;

    [JsonPropertyName("folderDisplayName")]
    public string? FolderDisplayName { get; set; }

    [JsonPropertyName("contactUserId")]
    public string ContactUserId { get; set; } = string.Empty;

    [JsonPropertyName("role")]
    public string? Role { get; set; }

    [JsonPropertyName("membershipStatus")]
    public string? MembershipStatus { get; set; }

    [JsonPropertyName("isFolderOwner")]
    public bool IsFolderOwner { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("sourceInvitationId")]
    public string? SourceInvitationId { get; set; }

    /// <summary>Null when the row carries no status; the contact's own row then decides.</summary>
    [JsonPropertyName("contactStatus")]
    public string? ContactStatus { get; set; }
}

using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>One contact row of <c>GET /me/contacts</c>.</summary>
public sealed class ContactSummaryWire
{
    [JsonPropertyName("contactUserId")]
    public string? ContactUserId { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("nickname")]
    public string? Nickname { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("presence")]
    public ContactPresenceWire? Presence { get; set; }

    [JsonPropertyName("revision")]
    public long Revision { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("participantId")]
    public string? ParticipantId { get; set; }

    /// <summary>Null when the server does not say, so callers cannot tell yes from unknown.</summary>
    [JsonPropertyName("canSendFiles")]
    public bool? CanSendFiles { get; set; }
}

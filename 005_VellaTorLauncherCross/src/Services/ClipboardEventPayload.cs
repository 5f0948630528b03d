using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One clipboard event as the relay returns it (GET /clipboard/...): the public metadata, and the
/// content in Text (plain text) or PayloadBase64 (an image, or the sealed rich-text extension). An
/// encrypted event carries its content sealed with the account key of KeyVersion; a
/// locally-encrypted one (EncryptionMode) carries CiphertextBase64. The two last members are set
/// only on this device once an encrypted event was opened.
/// </summary>
public sealed record ClipboardEventPayload
{
    [JsonPropertyName("id")] public long Id { get; init; }
    [JsonPropertyName("eventKind")] public string? EventKind { get; init; }
    [JsonPropertyName("originPlatform")] public string? OriginPlatform { get; init; }
    [JsonPropertyName("originDeviceId")] public string? OriginDeviceId { get; init; }
    [JsonPropertyName("contentType")] public string? ContentType { get; init; }
    [JsonPropertyName("text")] public string? Text { get; init; }
    [JsonPropertyName("payloadBase64")] public string? PayloadBase64 { get; init; }
    [JsonPropertyName("createdAtUtc")] public DateTimeOffset CreatedAtUtc { get; init; }
    [JsonPropertyName("encrypted")] public bool Encrypted { get; init; }
    [JsonPropertyName("encryptionMode")] public string? EncryptionMode { get; init; }
    [JsonPropertyName("ciphertextBase64")] public string? CiphertextBase64 { get; init; }
    [JsonPropertyName("clientEventId")] public string? ClientEventId { get; init; }
    [JsonPropertyName("keyVersion")] public int KeyVersion { get; init; }

    /// <summary>The opened rich-text extension (a clipboard bundle, base64), when the event had one.</summary>
    [JsonIgnore] public string? DecryptedRichBundleBase64 { get; init; }

    /// <summary>True when the sender meant rich text, even if its extension could not be opened.</summary>
    [JsonIgnore] public bool RichFormatExpected { get; init; }
}

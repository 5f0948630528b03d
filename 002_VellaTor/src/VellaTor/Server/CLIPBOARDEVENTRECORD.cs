/*
 * Holds one clipboard event with its origin device, its content as text or a Base64 payload, and
 * optional folder, encryption, client event id, key version and history settings. All values are
 * set only at construction or through a with-expression.
 */
namespace VellaTor.Server;

internal sealed record ClipboardEventRecord(
    long Id,
    string OriginPlatform,
    string OriginDeviceId,
    string ContentType,
    string? Text,
    string? PayloadBase64,
    DateTimeOffset CreatedAtUtc,
    string? FolderId = null,
    bool Encrypted = false,
    string? ClientEventId = null,
    int KeyVersion = 0,
    bool SaveToHistory = true)
{
    /// <summary>
    /// Each explicit property replaces the one the record would generate and copies its same-named
    /// positional parameter; dropping an initializer would leave that property at its default.
    /// </summary>
    public long Id { get; init; } = Id;
    public string OriginPlatform { get; init; } = OriginPlatform;
    public string OriginDeviceId { get; init; } = OriginDeviceId;
    public string ContentType { get; init; } = ContentType;
    public string? Text { get; init; } = Text;
    public string? PayloadBase64 { get; init; } = PayloadBase64;
    public DateTimeOffset CreatedAtUtc { get; init; } = CreatedAtUtc;
    public string? FolderId { get; init; } = FolderId;
    public bool Encrypted { get; init; } = Encrypted;
    public string? ClientEventId { get; init; } = ClientEventId;
    public int KeyVersion { get; init; } = KeyVersion;
    public bool SaveToHistory { get; init; } = SaveToHistory;
}


/*
 * Records for recent clipboard events and for when a receiving device applied them, carrying sizes
 * and metadata but no content.
 */
namespace VellaTor.Launcher.Cross;

/// <summary>
/// When omitted, RecipientDeviceIds is null and SaveToHistory is true.
/// </summary>
internal sealed record ClipboardRecentEventDto(
    long Id,
    string OriginPlatform,
    string OriginDeviceId,
    string ContentType,
    DateTimeOffset CreatedAtUtc,
    int TextLength,
    int PayloadBase64Length,
    bool Encrypted,
    string ClientEventId,
    int KeyVersion,
    IReadOnlyList<string>? RecipientDeviceIds = null,
    bool SaveToHistory = true);

internal sealed record ClipboardRecentApplyDto(
    long EventId,
    string ReceiverPlatform,
    string ReceiverDeviceId,
    string ContentType,
    DateTimeOffset AppliedAtUtc,
    string? AppliedFormat = null);

/*
 * Records holding the inputs for finalizing an uploaded file into a share link and the link
 * details returned afterwards. Note text, encryption version and physical upload id are optional,
 * defaulting to null, 0 and null.
 */
namespace VellaTor.Server;

internal sealed record ShareLinkFinalizationInput(
    string UserId,
    string Route,
    string? IdempotencyKey,
    string DeviceId,
    string OriginalFileName,
    long SizeBytes,
    string ContentHash,
    int? MaxDownloads,
    string? RecipientEmail,
    int ExpiresInHours,
    string? NoteText = null,
    int EncryptionVersion = 0,
    string? PhysicalUploadId = null);

internal sealed record ShareLinkFinalizationResult(
    string Id,
    string Token,
    string OriginalFileName,
    long SizeBytes,
    string ContentHash,
    int? MaxDownloads,
    string? RecipientEmail,
    int EncryptionVersion,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc);

/*
 * Turns a finalized share link result into a response record, starting the download count at zero
 * and adding email delivery flags.
 */
namespace VellaTor.Server.ShareLinks;

internal sealed record ShareLinkFinalizationPayload(
    string Id,
    string Token,
    string OriginalFileName,
    long SizeBytes,
    string ContentHash,
    int EncryptionVersion,
    int? MaxDownloads,
    int DownloadCount,
    string? RecipientEmail,
    bool EmailSent,
    bool EmailPending,
    string CreatedAtUtc,
    string ExpiresAtUtc)
{
    /// <summary>
    /// EmailPending is forced to false when emailSent is true, so the two flags are never both set.
    /// Both timestamps are written as round-trip ("O") UTC strings.
    /// </summary>
    public static ShareLinkFinalizationPayload Create(ShareLinkFinalizationResult result, bool emailSent, bool emailPending) =>
        new(result.Id, result.Token, result.OriginalFileName, result.SizeBytes, result.ContentHash,
            result.EncryptionVersion, result.MaxDownloads, 0, result.RecipientEmail, emailSent,
            emailPending && !emailSent, result.CreatedAtUtc.UtcDateTime.ToString("O"),
            result.ExpiresAtUtc.UtcDateTime.ToString("O"));
}

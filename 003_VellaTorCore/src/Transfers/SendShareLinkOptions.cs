/*
 * Holds validated share-link settings: how long the link lasts, an optional download cap and an
 * optional recipient email.
 */
namespace VellaTor.Core.Transfers;

public sealed record SendShareLinkOptions
{
    public SendShareLinkOptions(
        int expiresInHours,
        int? maxDownloads = null,
        string? recipientEmail = null)
    {
        // The allowed range is 1 to 8,760 hours, which is 365 × 24.
        if (expiresInHours is < 1 or > 8_760)
            throw new ArgumentOutOfRangeException(nameof(expiresInHours));

        // A null cap passes this check, but zero or a negative number throws.
        if (maxDownloads is <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxDownloads));

        ExpiresInHours = expiresInHours;
        MaxDownloads = maxDownloads;
        // A blank email is stored as null, and any other email is trimmed and lower-cased.
        RecipientEmail = string.IsNullOrWhiteSpace(recipientEmail)
            ? null
            : recipientEmail.Trim().ToLowerInvariant();
    }

    public int ExpiresInHours { get; }
    public int? MaxDownloads { get; }
    public string? RecipientEmail { get; }
}

using System.Globalization;
using System.Text.Json;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Display derivation for an inbound offer ‚Äî amount and client-computed remaining-time copy, and the
/// structured receiver refusal codes mapped to no-longer-available wording (never a relay error
/// string). Pure so the truths are unit-testable without the desktop shell.
/// </summary>
internal static class ContactOfferPresentation
{
    public static string FormatOfferSize(long sizeBytes)
    {
        // Zero and negative sizes both show as zero bytes rather than being passed to FormatSize.
        return sizeBytes > 0 ? LauncherHelpers.FormatSize(sizeBytes) : "0 " + LauncherHelpers.ByteUnit(0);
    }

    /// <summary>
    /// Remaining-time copy, client-computed from the offer's fixed absolute expiry ("2 days left",
    /// "in 5 hours").
    /// </summary>
    public static string FormatExpiry(string? expiresAtUtc, DateTimeOffset nowUtc)
    {
        // A null or unparseable expiry gives an empty string, so no remaining-time line is shown.
        if (!DateTimeOffset.TryParse(expiresAtUtc, null, DateTimeStyles.RoundtripKind, out DateTimeOffset expiresAt))
        {
            return string.Empty;
        }

        TimeSpan remaining = expiresAt - nowUtc;
        if (remaining <= TimeSpan.Zero)
        {
            return Loc.T("Transfers_Offers_Expired");
        }

        if (remaining.TotalDays > 2)
        {
            // Days round up: 2.1 days left shows as 3 days. At exactly 2 days or less the hours
            // branch applies, so 47.5 hours shows as 47 hours.
            return Loc.TF("Transfers_Offers_ExpiresDays", (int)Math.Ceiling(remaining.TotalDays));
        }

        if (remaining.TotalHours >= 1)
        {
            return Loc.TF("Transfers_Offers_ExpiresHours", (int)remaining.TotalHours);
        }

        // Anything under a minute still shows 1 minute, so an unexpired offer never reads as 0
        // minutes left.
        return Loc.TF("Transfers_Offers_ExpiresMinutes", Math.Max(1, (int)remaining.TotalMinutes));
    }

    /// <summary>
    /// Accept eligibility from the receive-side key boundary. With a refusal code the offer cannot be
    /// accepted: the warning line describes the refusal and the flag says whether the contact's key
    /// changed. Without one the offer can be accepted and there is no warning.
    /// </summary>
    public static ContactOfferRefusal Refusal(string? e2eRefusal)
    {
        return e2eRefusal is { } refusal
            ? new(false,
               ManualTransferE2eRefusal.DescribeReceive(refusal),
               ManualTransferE2eRefusal.IsContactKeyChanged(refusal))
            : new(true, string.Empty, false);
    }

    /// <summary>
    /// Maps a structured relay 409 on Reject/Claim (28.5.10): the named handling codes map to
    /// offer-already-handled wording; a key-boundary code via the dedicated receive mappings; any
    /// unparsed body keeps the generic no-longer-available summary.
    /// </summary>
    public static string DescribeConflict(string? errorBody)
    {
        string code = string.Empty;
        try
        {
            using JsonDocument document = JsonDocument.Parse(string.IsNullOrWhiteSpace(errorBody) ? "{}" : errorBody);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("code", out JsonElement codeElement)
                && codeElement.ValueKind == JsonValueKind.String)
            {
                code = codeElement.GetString() ?? string.Empty;
            }
        }
        catch (JsonException)
        {
            // Unparsed 409 ‚Äî the offer-unavailable wording below is the right surface.
        }

        // A key-boundary code found in the body takes precedence over any handling code parsed
        // above.
        string? keyCode = ManualTransferE2eRefusal.TryExtractCode(errorBody);
        if (keyCode is not null)
        {
            return ManualTransferE2eRefusal.DescribeReceive(keyCode, ManualTransferE2eRefusal.TryExtractAccountScope(errorBody));
        }

        return code switch
        {
            "offer_already_claimed" => Loc.T("Transfers_Offers_AlreadyClaimed"),
            "offer_declined" => Loc.T("Transfers_Offers_AlreadyDeclined"),
            "offer_withdrawn" => Loc.T("Transfers_Offers_Withdrawn"),
            "offer_expired" => Loc.T("Transfers_Offers_AlreadyExpired"),
            _ => Loc.T("Transfers_Offers_NoLongerAvailable"),
        };
    }
}

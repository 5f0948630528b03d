/*
 * Immutable value pairing an offer with its claim token, attempt ID and Unix-millisecond deadline.
 */
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal sealed record ContactClipboardClaimDto(
    ContactClipboardOfferDto Offer,
    string ClaimToken,
    string ApplyAttemptId,
    ulong ClaimDeadlineUnixMs);

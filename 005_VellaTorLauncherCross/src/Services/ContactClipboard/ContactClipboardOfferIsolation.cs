/*
 * Narrows one decoded relay page to the offers that pass validation for a relay, participant and
 * direction and whose id occurs once on the page and in no rejected entry. Select starts from the
 * rejections the page converter already recorded and walks the items in order. TryReadIdentity is
 * shared with the converter, so both read offer ids the same way.
 */
using System.IO;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal sealed record ContactClipboardRejectedOffer(
    Guid? OfferId,
    ContactClipboardMalformedShape Shape);

/// <summary>
/// The offers of one relay page that passed isolation, the rejected ones, and whether the page
/// listed offers received (true) or sent (false).
/// </summary>
internal sealed record ContactClipboardOfferSelection(
    IReadOnlyList<ContactClipboardOfferDto> Items,
    IReadOnlyList<ContactClipboardRejectedOffer> RejectedItems,
    bool Incoming = false)
{
    /// <summary>The selected offers, under the name the sent-row refresh reads.</summary>
    public IReadOnlyList<ContactClipboardOfferDto> Offers => Items;
}

internal static class ContactClipboardOfferIsolation
{
    public static ContactClipboardOfferSelection Select(
        ContactClipboardOfferPage page,
        string relay,
        Guid participant,
        bool incoming)
    {
        if (page.Items is null || participant == Guid.Empty)
            throw new InvalidDataException("Contact clipboard page context is unavailable.");

        ContactClipboardCanonical.NormalizeRelayOrigin(relay);

        // Converter rejections are kept and their ids are blocked first, so an offer whose id also
        // appears in a malformed item is never selected.
        var rejected = new List<ContactClipboardRejectedOffer>(page.RejectedItems);
        var duplicate = rejected.Where(item => item.OfferId is not null)
            .Select(item => item.OfferId!.Value)
            .ToHashSet();
        var selected = new Dictionary<Guid, ContactClipboardOfferDto>();

        foreach (var offer in page.Items)
        {
            var id = TryReadIdentity(offer?.OfferId);
            if (!ContactClipboardOfferValidator.IsValidOffer(offer, relay, participant, incoming))
            {
                rejected.Add(new ContactClipboardRejectedOffer(
                    id,
                    ContactClipboardMalformedShape.InvalidMetadata));
                // An invalid copy blocks its id and drops any earlier valid copy: for ids A
                // (valid), A (invalid), B the result holds only B.
                if (id is { } invalidId)
                {
                    duplicate.Add(invalidId);
                    selected.Remove(invalidId);
                }
                continue;
            }

            // The non-null assertion relies on a valid offer carrying a readable id. For A, A both
            // copies are dropped, and one DuplicateIdentity entry is recorded, for the second.
            if (duplicate.Contains(id!.Value) || selected.ContainsKey(id.Value))
            {
                rejected.Add(new ContactClipboardRejectedOffer(
                    id,
                    ContactClipboardMalformedShape.DuplicateIdentity));
                duplicate.Add(id.Value);
                selected.Remove(id.Value);
                continue;
            }

            selected.Add(id.Value, offer!);
        }

        return new ContactClipboardOfferSelection(selected.Values.ToArray(), rejected, incoming);
    }

    internal static Guid? TryReadIdentity(string? value)
    {
        // Accepts only the 32-digit form (format N) or the hyphenated 36-character form (format
        // D); null, other lengths and the all-zero Guid give null.
        if (value is not { Length: 32 or 36 } ||
            !Guid.TryParseExact(value, value.Length == 32 ? "N" : "D", out var id) ||
            id == Guid.Empty)
        {
            return null;
        }

        return id;
    }
}

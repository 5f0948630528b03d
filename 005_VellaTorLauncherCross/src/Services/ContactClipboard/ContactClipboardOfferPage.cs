/*
 * Holds one page of offers with the cursor for the next page, and a custom converter handles its
 * JSON form.
 */
namespace VellaTor.Launcher.Cross.Services.ContactClipboard {
using System.Text.Json.Serialization;

[JsonConverter(typeof(ContactClipboardOfferPageConverter))]
internal sealed record ContactClipboardOfferPage(
    System.Collections.Generic.IReadOnlyList<ContactClipboardOfferDto> Items,
    string NextCursor)
{
    /// <summary>
    /// Kept out of JSON and defaults to an empty array when it is not set.
    /// </summary>
    [JsonIgnore]
    public System.Collections.Generic.IReadOnlyList<ContactClipboardRejectedOffer> RejectedItems { get; init; } = System.Array.Empty<ContactClipboardRejectedOffer>();
}
}

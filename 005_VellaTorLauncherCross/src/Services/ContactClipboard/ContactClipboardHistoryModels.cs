using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal sealed record ContactClipboardHistoryRecord(
    string Relay,
    string Account,
    string Device,
    Guid Participant,
    Guid OfferId,
    string Digest,
    long Revision,
    ulong CreatedAtUnixMs,
    uint Format,
    uint Size,
    string SenderLabel,
    string Status,
    string TextKey,
    bool ArchivedOnce,
    long Generation)
{
    /// <summary>
    /// Not serialized; set after loading.
    /// </summary>
    [JsonIgnore]
    public bool HasLocalContent { get; init; }

    /// <summary>
    /// The offer's content reached this device's clipboard: the row was saved as copied, or as
    /// applied but not yet confirmed.
    /// </summary>
    [JsonIgnore]
    public bool PlaintextReleased => Status is "copied" or "unconfirmed";

    /// <summary>The offer's recipient: the participant this history row belongs to.</summary>
    [JsonIgnore]
    public Guid ParsedRecipientId => Participant;

    /// <summary>
    /// Matches only when the owner relay normalizes to a non-empty origin, the participant and
    /// relay agree exactly (ordinal), and the context accepts this account, device and generation.
    /// </summary>
    public bool OwnedBy(TransferOperationContext context, Guid participant) =>
        RelayForContext(context) is { Length: > 0 } relay &&
        Participant == participant &&
        string.Equals(Relay, relay, StringComparison.Ordinal) &&
        context.Owns(Account, context.OwnerRelay, Device, Generation);

    internal static string RelayForContext(TransferOperationContext context)
    {
        try
        {
            return ContactClipboardCanonical.NormalizeRelayOrigin(context.OwnerRelay);
        }
        catch (FormatException)
        {
            // An unparseable owner relay yields empty, so OwnedBy rejects every record instead of
            // throwing.
            return string.Empty;
        }
    }
}

internal sealed record ContactClipboardHistoryLoad(
    bool Available,
    IReadOnlyList<ContactClipboardHistoryRecord> Items)
{
    /// <summary>
    /// The loaded rows as history lifecycle states (their saved status and text), each carrying
    /// its offer id in "D" form.
    /// </summary>
    public IReadOnlyList<ContactClipboardLifecycleProjection> States =>
        Items.Select(row => new ContactClipboardLifecycleProjection(
                ContactClipboardPresentationPhase.History, row.Status, row.TextKey)
            { OfferId = row.OfferId.ToString("D") })
            .ToList();
}

using System.Text.Json.Serialization;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// What the launcher reads off an offer besides its wire fields: the relay state under the name
/// the QA snapshot uses, the contact of a received offer, and this device's local evidence kept in
/// <see cref="ContactClipboardCredentialCache"/> (offer records are rebuilt on every listing, so the
/// evidence is kept there, keyed by relay, offer id and envelope digest).
/// </summary>
internal sealed partial record ContactClipboardOfferDto
{
    /// <summary>The relay's state of the offer (pending, claimed, apply_unknown, ...).</summary>
    [JsonIgnore]
    public string Status => State;

    /// <summary>The contact of a received offer: the participant who sent it.</summary>
    [JsonIgnore]
    public string ContactId => SenderParticipantId;

    /// <summary>When this device copied the offer's content, or null.</summary>
    [JsonIgnore]
    public ulong? CopiedAtUnixMs => ContactClipboardCredentialCache.CopiedAtUnixMs(this);

    /// <summary>The copy time kept for restoring the offer's content, or null.</summary>
    [JsonIgnore]
    public ulong? RecoverableCopiedAtUnixMs => ContactClipboardCredentialCache.RecoverableCopiedAtUnixMs(this);

    /// <summary>
    /// This offer with a format that can be applied: a listing whose format is not one this
    /// launcher supports takes the format of the content kept for it on this device.
    /// </summary>
    public ContactClipboardOfferDto WithKnownFormat() =>
        ContactClipboardOfferHeader.IsSupportedFormat(Format)
            ? this
            : ContactClipboardCredentialCache.KnownFormat(this) is { } known ? this with { Format = known } : this;

    /// <summary>
    /// Keeps the content copied from this offer as the snapshot to restore from when the clipboard
    /// can no longer give it back.
    /// </summary>
    public void RetainClipboardSnapshotIfRestoreUnavailable() => ContactClipboardCredentialCache.RetainSnapshot(this);

    /// <summary>The offer's receipt (applied at <paramref name="appliedAtUnixMs"/>) is kept in local history.</summary>
    public void NoteHistoryProofPersisted(ulong appliedAtUnixMs) =>
        ContactClipboardCredentialCache.NoteHistoryProof(this, appliedAtUnixMs);
}

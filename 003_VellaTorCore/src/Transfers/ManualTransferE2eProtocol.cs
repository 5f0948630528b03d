/*
 * Records describing the state, registration, preflight data and receipts exchanged in the
 * end-to-end manual transfer flow, serialized with System.Text.Json. The receipt record also
 * builds the canonical byte sequence its signature covers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

/// <summary>
/// The optional lifetime profile and owner fields are left out of the JSON when null.
/// </summary>
public sealed record ManualTransferE2eState(
    int ProtocolVersion,
    string Relay,
    ManualTransferRoot Root,
    string DeviceId,
    string DevicePublicKey,
    long DeviceKeyRevision,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? SelectedLifetimeProfile = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? OwnerUserId = null);

public sealed record ManualTransferE2eRegistration(ManualTransferDeviceCertificate Device, ManualTransferAccountCapability Account);

/// <summary>
/// Each optional member after RecipientUserId is omitted from the serialized JSON when null.
/// </summary>
public sealed record ManualTransferE2ePreflight(
    int ProtocolVersion,
    string Relay,
    ManualTransferRoot Sender,
    ManualTransferRoot Recipient,
    ManualTransferDeviceCertificate Device,
    ManualTransferAccountCapability Account,
    string? RecipientUserId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? SelectedLifetimeProfile = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ManualTransferExtendedRegistration? LifetimeRegistration = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ManualTransferAccountLifetimeSupport? AccountLifetimeSupport = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ManualTransferAccountCapability? LegacyAccount = null);

public sealed record ManualTransferE2eReceipt(
    string TransferId,
    string EnvelopeDigest,
    string DeviceId,
    string ParticipantId,
    string KeySetHash,
    long Epoch,
    string Signature)
{
    /// <summary>
    /// Checks every field first, then encodes them in a fixed order; Signature is not part of the
    /// bytes, since it is what gets computed over them.
    /// </summary>
    public byte[] SigningBytes(string relay, string purpose = "receipt")
    {
        // Only the two purposes "receipt" and "claim" are allowed, and the chosen one is passed to
        // Encode.
        ManualTransferE2eProtocol.Require(
            purpose is "receipt" or "claim",
            "manual_e2e_proof_purpose_invalid");
        // The return values of these calls are ignored; they are used only as checks on the
        // identifiers.
        ManualTransferE2eProtocol.Id(TransferId);
        ManualTransferE2eProtocol.Id(DeviceId);
        ManualTransferE2eProtocol.Participant(ParticipantId);
        // A positive epoch keeps the later ulong cast from wrapping, since -1 would become
        // 18446744073709551615.
        ManualTransferE2eProtocol.Require(Epoch > 0, "manual_e2e_receipt_invalid");
        // The relay is signed along with the fields even though the record doesn't store it, and
        // the two digests are encoded as bytes through HashBytes.
        return ManualTransferE2eProtocol.Encode(purpose, new[]
        {
            ContactClipboardCanonical.Text(relay),
            ContactClipboardCanonical.Text(TransferId),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(EnvelopeDigest)),
            ContactClipboardCanonical.Text(DeviceId),
            ContactClipboardCanonical.Text(ParticipantId),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(KeySetHash)),
            ContactClipboardCanonical.U64((ulong)Epoch)
        });
    }
}

/*
 * Immutable records hold contact-batch data: a device-and-account capability pairing, and a
 * preflight with versions, relay, sender and recipient roots, permission generation, eligibility
 * and limits.
 */
namespace VellaTor.Core.Transfers;

public sealed record ManualContactBatchCapabilityRegistration(
    ManualContactBatchDeviceCapability Device,
    ManualContactBatchAccountCapability Account);

/// <summary>
/// Omitted limits take the shown defaults; a null SupportProofInterpretation is skipped when
/// System.Text.Json writes the record.
/// </summary>
public sealed record ManualContactBatchPreflight(
    int ApiVersion,
    int CryptoVersion,
    string Relay,
    string RecipientUserId,
    ManualTransferRoot Sender,
    ManualTransferRoot Recipient,
    ManualContactBatchAccountCapability Account,
    long RelationshipPermissionGeneration,
    bool Eligible,
    int MaxItemsPerBatch = 100,
    long MaxWireBytesPerItem = 1_073_807_360L,
    long MaxWireBytesPerBatch = 2_147_483_648L,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? SupportProofInterpretation = null);

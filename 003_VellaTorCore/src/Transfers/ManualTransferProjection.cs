/*
 * Immutable data shapes for manual transfers: a received payload, a local envelope-and-manifest
 * pair, and a diagnostic recording the binding stage reached and each check's outcome.
 */
namespace VellaTor.Core.Transfers;

/// <summary>
/// Receipt defaults to null, so a payload can be built without one.
/// </summary>
public sealed record ManualTransferReceivedPayload(
    string TransferId,
    ManualTransferKeyEnvelope Envelope,
    ManualTransferEncryptedManifest Logical,
    bool Accepted,
    ManualTransferE2eReceipt? Receipt = null);

public sealed record ManualTransferLocalProjection(ManualTransferKeyEnvelope Envelope, ManualTransferEncryptedManifest Logical);

/// <summary>
/// Each check is a nullable bool left null unless set, so an unrecorded check stays distinct from a
/// failed one.
/// </summary>
public readonly record struct ManualTransferBindingDiagnostic(
    ManualTransferBindingStage Stage,
    bool? OwnerPresent = null,
    bool? OwnerMatched = null,
    bool? LegacyParsed = null,
    bool? LegacyMatched = null,
    bool? DeviceEmpty = null,
    bool? DeviceMatched = null,
    bool? EpochMatched = null)
{
    /// <summary>
    /// The device/epoch check's form: whether the binding names no device, and whether the
    /// device and the epoch matched.
    /// </summary>
    public ManualTransferBindingDiagnostic(ManualTransferBindingStage Stage, bool DeviceExpected,
        bool? DeviceMatches = null, bool? EpochMatches = null)
        : this(Stage, DeviceEmpty: DeviceExpected, DeviceMatched: DeviceMatches, EpochMatched: EpochMatches)
    {
    }
}

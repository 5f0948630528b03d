namespace VellaTor.Server;

/// <summary>Payload for the "publish or clear my E2E public key" endpoint.</summary>
/// <param name="E2ePublicKey">
/// Base64-encoded E2E public key of the device.
/// </param>
/// <param name="ClipboardE2eSupported">
/// Capability flag indicating that the device supports clipboard E2E.
/// </param>
/// <param name="E2eSupported">
/// Aggregate E2E capability flag. Defaults to <c>null</c> when not sent.
/// </param>
/// <param name="KeyedContentHashSupported">
/// Sub-flag advertising keyed content hash support. Defaults to
/// <c>null</c> when not sent.
/// </param>
internal sealed record DeviceE2eKeyRequest(
    string? E2ePublicKey,
    bool? ClipboardE2eSupported,
    bool? E2eSupported = null,
    bool? KeyedContentHashSupported = null);

/// <summary>Per-user clipboard E2E policy decision.</summary>
internal sealed record ClipboardE2ePolicyResult(
    bool ClipboardE2eEnabled,
    bool AllDevicesSupport,
    int KeyVersion);

/// <summary>Body for a device's claim that a clipboard event was applied.</summary>
/// <param name="AppliedFormat">
/// Optional format marker of the applied clipboard content.
/// </param>
internal sealed record ClipboardAppliedRecord(
    long EventId,
    string ReceiverPlatform,
    string ReceiverDeviceId,
    string ContentType,
    DateTimeOffset AppliedAtUtc,
    string? AppliedFormat = null);

/// <summary>Body for a device's skip claim.</summary>
internal sealed record ClipboardSkippedRecord(
    long EventId,
    string ReceiverPlatform,
    string ReceiverDeviceId,
    string Reason,
    DateTimeOffset SkippedAtUtc);

/// <summary>
/// Targeted delivery status attached to a clipboard event.
/// </summary>
internal sealed record TargetedClipboardDeliveryStatus(
    DateTimeOffset? AppliedAtUtc,
    DateTimeOffset? SkippedAtUtc,
    DateTimeOffset? DeliverableUntilUtc = null,
    string? AppliedFormat = null);

/// <summary>
/// Result of saving a clipboard event, including replay and conflict
/// outcomes and an optional rejection reason.
/// </summary>
internal sealed record ClipboardEventSaveResult(
    ClipboardEventRecord? Event,
    bool Replayed = false,
    bool IdempotencyConflict = false,
    string? RejectionReason = null);

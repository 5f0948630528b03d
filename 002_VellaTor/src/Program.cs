/*
 * Declares immutable record types carrying request payloads and results for folder key envelopes,
 * clipboard end-to-end settings, device key registration and clipboard apply events.
 */
using VellaTor.Core;

// -------------------------------------------------------------------------------------------------
// Request / DTO types
// -------------------------------------------------------------------------------------------------
internal sealed record RearmFolderKeyEnvelopeRequest(string FolderId, int KeyVersion);
internal sealed record PutFolderKeyEnvelopesRequest(string FolderId, int KeyVersion, FolderKeyEnvelopeEntry[] Envelopes);
/// <summary>
/// Enabled is nullable, so a missing value stays distinguishable from an explicit false.
/// </summary>
internal sealed record ClipboardE2eToggleRequest(bool? Enabled);

/// <summary>
/// Only the first two parameters are required; the later capability flags default to null when
/// omitted.
/// </summary>
internal sealed record DeviceE2eKeyRequest(
    string E2ePublicKey,
    bool? ClipboardE2eSupported,
    bool? E2eSupported = null,
    bool? KeyedContentHashSupported = null,
    bool? ContactClipboardV2Supported = null,
    bool? ClipboardCommentSupported = null,
    bool? TbeLineageSupported = null);

internal sealed record ClipboardE2ePolicyResult(bool ClipboardE2eEnabled, bool AllDevicesSupport, int KeyVersion);

internal sealed record ClipboardAppliedRecord(long EventId, string ReceiverPlatform, string ReceiverDeviceId, string ContentType, DateTimeOffset AppliedAtUtc, string? AppliedFormat = null);

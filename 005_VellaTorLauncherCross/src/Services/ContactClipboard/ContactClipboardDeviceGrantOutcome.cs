using System.Text.Json;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Only Status is required; the error code and the other details default to null or false.
/// </summary>
internal sealed record ContactClipboardDeviceGrantOutcome(
    ContactClipboardDeviceGrantStatus Status,
    string? ErrorCode = null,
    string? SecurityCode = null,
    bool ConfirmationRecorded = false,
    string? FailureCause = null,
    Guid? JoinRequestId = null,
    bool RequestFinal = false)
{
    /// <summary>Why a failed grant failed, for the log; the same value as <see cref="FailureCause"/>.</summary>
    public string? Cause => FailureCause;

    /// <summary>The device id the inspected grant claims for the joining device.</summary>
    public string? ClaimedDeviceId { get; init; }

    /// <summary>The public key the inspected grant claims for the joining device.</summary>
    public string? ClaimedPeerPublicKeyBase64 { get; init; }

    /// <summary>The inspected grant's canonical bytes, as its signature covers them.</summary>
    public byte[]? GrantCanonicalBytes { get; init; }

    /// <summary>Whether the claimed key matched its device id and the granting device's signature verified.</summary>
    public bool ClaimedKeyIsAuthentic { get; init; }

    /// <summary>
    /// Any status other than Failed counts as success, so newly added statuses succeed by default.
    /// </summary>
    public bool Succeeded => Status != ContactClipboardDeviceGrantStatus.Failed;
}

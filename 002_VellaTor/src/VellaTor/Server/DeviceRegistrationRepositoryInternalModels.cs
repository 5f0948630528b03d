using System.Security.Cryptography;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace VellaTor.Server;

internal sealed record DeviceRegistrationRecord(
    string DeviceId,
    string UserId,
    string DeviceName,
    string Platform,
    DateTimeOffset RegisteredAtUtc,
    DateTimeOffset LastSeenAtUtc,
    DateTimeOffset? RevokedAtUtc)
{
    // Carries the email-binding/session policy decision so callers can
    // enforce RequiresFreshSession after a device upsert. When no decision
    // is attached, RequiresFreshSession is false.
    public EmailDeviceBindingDecision? EmailBinding { get; init; }

    /// <summary>
    /// Delegates to the attached binding decision; with no decision attached this is always false,
    /// so a missing decision never forces a fresh session.
    /// </summary>
    public bool RequiresFreshSession => EmailBinding?.RequiresFreshSession ?? false;

    // Tells callers whether this device id was already in the registry
    // before the upsert and whether the upsert revived a previously
    // revoked device.
    public bool ExistedBeforeUpsert { get; init; }
    public bool RevivedFromRevoked { get; init; }

    // Set by callers once they have confirmed possession of the key for a
    // revived device.
    public bool RevivedKeyPossessionVerified { get; init; }

    // Snapshots from before the upsert ran. Both are null when the upsert
    // created a brand-new row (no previous owner, no previous key).
    public string? PreviousOwnerUserId { get; init; }
    /// <summary>
    /// Null here cannot by itself mark a new row, since an existing device may also have had no
    /// key; check ExistedBeforeUpsert for that.
    /// </summary>
    public string? PreviousE2ePublicKey { get; init; }

    // The key material submitted for this upsert.
    public string? SubmittedE2ePublicKey { get; init; }
}

/// <summary>
/// Defaults keep older constructor calls valid: devices are assumed not E2E-capable, not server
/// agents, and with no browse activity recorded.
/// </summary>
internal sealed record FolderDeviceRecord(
    string DeviceId,
    string DeviceName,
    string Platform,
    DateTimeOffset LastSeenAtUtc,
    bool IsRevoked,
    bool E2eSupported = false,
    bool IsServerAgent = false,
    DateTimeOffset? LastBrowseSeenAtUtc = null);

/// <summary>
/// SessionId defaults to null when the token carries no session.
/// </summary>
internal sealed record AuthAccessValidation(
    string DeviceId,
    string UserId,
    bool DeviceRevoked,
    string? SessionId = null);

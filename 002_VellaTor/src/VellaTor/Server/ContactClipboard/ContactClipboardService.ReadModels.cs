using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Crypto;

namespace VellaTor.Server.ContactClipboard;

/// <summary>
/// Carries an owner's sharing reset; the expected directory revision and grant epoch let the reset
/// apply only to the state the caller last saw.
/// </summary>
internal sealed record ContactClipboardResetCommand(
    string RelayDomain,
    string OwnerUserId,
    string CallerDeviceId,
    Guid ResetId,
    long ExpectedDirectoryRevision,
    long ExpectedGrantEpoch,
    bool ExplicitOwnerIntent);

/// <summary>
/// ComparedCodeConfirmed records that the code comparison was confirmed before the envelope is
/// granted.
/// </summary>
internal sealed record ContactClipboardGrantCommand(
    string OwnerUserId,
    string CallerDeviceId,
    long ExpectedDirectoryRevision,
    ContactClipboardDeviceGrantEnvelope Envelope,
    bool ComparedCodeConfirmed);

/// <summary>
/// EnvelopeDigest is stored alongside the envelope it was taken from.
/// </summary>
internal sealed record ContactClipboardStoredGrant(
    string OwnerUserId,
    ContactClipboardDeviceGrantEnvelope Envelope,
    byte[] EnvelopeDigest,
    DateTimeOffset CreatedAtUtc);

internal sealed record ContactClipboardAccountMergeResult(
    string CanonicalParticipantId,
    bool AccountSetKept = false);

internal sealed record ContactClipboardDeviceKeyUpdateResult(
    bool Updated,
    string? PreviousPublicKey,
    bool KeyChanged);

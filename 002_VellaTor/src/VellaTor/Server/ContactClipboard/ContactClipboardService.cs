/*
 * Immutable records hold contact-clipboard grant data: devices pending an automatic grant and a
 * snapshot of them, the results of saving and fetching automatic grants, the grant command a
 * caller submits, a stored grant with its envelope digest and creation time, and the outcome of an
 * account merge.
 */
using System.Data.Common;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Npgsql;
using VellaTor.Core.Crypto;

namespace VellaTor.Server.ContactClipboard;

internal sealed record ContactClipboardPendingAutoGrantTarget(
    string DeviceId,
    string E2ePublicKey);

internal sealed record ContactClipboardPendingAutoGrantsSnapshot(
    long DirectoryRevision,
    long GrantEpoch,
    string KeySetHash,
    IReadOnlyList<ContactClipboardPendingAutoGrantTarget> Devices)
{
    /// <summary>
    /// One shared instance with revision and epoch zero, an empty key-set hash and no devices.
    /// </summary>
    public static ContactClipboardPendingAutoGrantsSnapshot Empty { get; } =
        new(0, 0, string.Empty, Array.Empty<ContactClipboardPendingAutoGrantTarget>());
}

internal sealed record ContactClipboardAutoGrantsResult(
    ContactClipboardDirectoryMutation Mutation,
    int Saved,
    IReadOnlyList<string>? NewRecipients = null);

internal sealed record ContactClipboardAutoGrantFetchResult(
    ContactClipboardAutoGrantFetchStatus Status,
    ContactClipboardStoredGrant? Grant);

internal sealed record ContactClipboardGrantCommand(
    string OwnerUserId,
    string CallerDeviceId,
    long ExpectedDirectoryRevision,
    ContactClipboardDeviceGrantEnvelope Envelope,
    bool ComparedCodeConfirmed);

internal sealed record ContactClipboardStoredGrant(
    string OwnerUserId,
    ContactClipboardDeviceGrantEnvelope Envelope,
    byte[] EnvelopeDigest,
    DateTimeOffset CreatedAtUtc);

internal sealed record ContactClipboardAccountMergeResult(
    string CanonicalParticipantId,
    bool AccountSetKept = false);

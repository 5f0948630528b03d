/*
 * Immutable records for an owner's clipboard key set under a relay domain, with revision and
 * grant-epoch counters, plus an authorized device and a result pairing a mutation with its record.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Crypto;

namespace VellaTor.Server.ContactClipboard;

internal sealed record ContactClipboardDirectoryRecord(
    string RelayDomain,
    string OwnerUserId,
    ContactClipboardPublicKeySet PublicKeySet,
    long DirectoryRevision,
    long GrantEpoch,
    string State,
    string? PublishedByDeviceId,
    byte[]? PublishedByDevicePublicHash,
    string? LastResetId);

/// <summary>
/// Record equality compares byte arrays such as PublicSpki by reference, not by content, so two
/// devices with equal key bytes are unequal.
/// </summary>
internal sealed record ContactClipboardAuthorizedDevice(Guid ParticipantId, byte[] PublicSpki);

internal sealed record ContactClipboardDirectoryResult(
    ContactClipboardDirectoryMutation Mutation,
    ContactClipboardDirectoryRecord Record);

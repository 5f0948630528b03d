/*
 * Positional records carry the inputs of reset and publish commands and the result of a directory
 * change; they only hold data and compare by value.
 */
using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Crypto;

namespace VellaTor.Server.ContactClipboard;

/// <summary>
/// Only Mutation and Record are required; the other members default to null or false, so callers
/// set just the ones that apply.
/// </summary>
internal sealed record ContactClipboardDirectoryResult(
    ContactClipboardDirectoryMutation Mutation,
    ContactClipboardDirectoryRecord Record,
    string? OrphanRekeyRefusal = null,
    DateTimeOffset? OrphanRekeyAvailableAtUtc = null,
    DateTimeOffset? QuarantineEndsAtUtc = null,
    bool SelfHealReset = false,
    string? ReplacedResetMarker = null);

/// <summary>
/// A readonly record struct, so it is copied by value; AvailableAtUtc may be null.
/// </summary>
internal readonly record struct OrphanRekeyHint(
    bool Available,
    DateTimeOffset? AvailableAtUtc);

internal sealed record ContactClipboardResetCommand(
    string RelayDomain,
    string OwnerUserId,
    string CallerDeviceId,
    Guid ResetId,
    long ExpectedDirectoryRevision,
    long ExpectedGrantEpoch,
    bool ExplicitOwnerIntent,
    bool AllowNoLiveHolderRecovery = false,
    bool ManualContactKeyReset = false);

/// <summary>
/// The trailing flags default to false unless the caller sets them.
/// </summary>
internal sealed record ContactClipboardPublishCommand(
    string OwnerUserId,
    string CallerDeviceId,
    ContactClipboardPublicKeySet Candidate,
    long ExpectedDirectoryRevision,
    long ExpectedGrantEpoch,
    bool ExplicitOwnerIntent,
    bool ReplaceOrphanedKeySet = false,
    bool AllowNoLiveHolderRecovery = false);

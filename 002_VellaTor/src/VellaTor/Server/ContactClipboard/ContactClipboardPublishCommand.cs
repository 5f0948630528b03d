/*
 * Immutable input for publishing a candidate key set from a caller device, carrying the directory
 * revision and grant epoch it expects.
 */
using VellaTor.Core.Crypto;

namespace VellaTor.Server.ContactClipboard;

internal sealed record ContactClipboardPublishCommand(
    string OwnerUserId,
    string CallerDeviceId,
    ContactClipboardPublicKeySet Candidate,
    long ExpectedDirectoryRevision,
    long ExpectedGrantEpoch,
    bool ExplicitOwnerIntent);

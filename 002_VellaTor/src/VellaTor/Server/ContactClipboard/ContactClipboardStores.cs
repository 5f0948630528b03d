using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Npgsql;
using NpgsqlTypes;
using VellaTor.Core.Crypto;

namespace VellaTor.Server.ContactClipboard;

// SECURITY RULE: Contact Clipboard is end-to-end encrypted and the relay NEVER inspects content,
// keys, or content-encryption keys. These records persist only the fields the relay needs: an
// opaque relay-domain key directory entry and the currently authorized device keys.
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

// A device participant's currently authorized public key, as stored in the authorization ledger.
// Invariant 3.6: a device is authorized to a peer's directory only when its ledger public key
// equals the key the peer's directory entry names for that device; compromise removes an entry as
// fast as the authorization write itself.
internal sealed record ContactClipboardAuthorizedDevice(Guid ParticipantId, byte[] PublicSpki);

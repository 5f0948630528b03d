using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using VellaTor.Core.Data;

namespace VellaTor.Server.ContactClipboard;

/// <summary>
/// Whether a device held the account's contact key, and how a device signing itself out stands
/// with it: what the device revoke reports for the contact-key security notices.
/// </summary>
internal static partial class ContactClipboardKeysetStore
{
    // Whether this device is, or was the subject of, a delivery of the family's
    // contact key. The deletion trigger admits the holder's own clear path on
    // this (design paragraphs 3.4 and 11.4); the 5d admission flow must also
    // accept that there is no longer a current key set to rewrap, which a device
    // can establish only through its own standing or former delivery.
    public static async Task<bool> IsContactKeyHolderAsync(
        DbConnection db, DbTransaction tx, string ownerUserId, string deviceId,
        CancellationToken cancellationToken = default)
    {
        // A grant retired by the requester's own disputed code never delivered
        // the key: the family's published code did not match that device's
        // scanned request, the grant was cut and retired unacknowledged, and the
        // retire itself marks the cut for re-verification custody. Counting it
        // here would keep a device that proved nothing of the family holding and
        // so let it bypass that custody proof on its own clear path.
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // There is no state filter and no key binding: any keyset this device ever published, and
        // any grant to it, retired or not, counts. The mismatch retirement is the only exception.
        cmd.CommandText = """
SELECT 1 FROM contact_clipboard_keysets
WHERE owner_user_id=@owner AND published_by_device_id=@device
UNION ALL
SELECT 1 FROM contact_clipboard_device_grants
WHERE owner_user_id=@owner AND target_device_id=@device
  AND (retired_reason IS NULL OR retired_reason<>@mismatch_reason)
LIMIT 1;
""";
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@device", deviceId);
        cmd.AddParam("@mismatch_reason", RequesterCodeMismatchRetiredReason);
        return await cmd.ExecuteScalarAsync(cancellationToken) is not null;
    }

    public static async Task<SelfSignOutProof> ClassifySelfSignOutAsync(
        DbConnection db, DbTransaction tx, string ownerUserId, string deviceId,
        CancellationToken cancellationToken = default)
    {
        // A device still under a hold is reported as such even if its key was also self-lifted.
        if (await DeviceCustodyProof.IsRequiredAsync(
                db, tx, ownerUserId, deviceId, cancellationToken))
            return SelfSignOutProof.NotYetReverified;
        if (await DeviceCustodyProof.IsSelfLiftedAsync(
                db, tx, ownerUserId, deviceId, cancellationToken))
            return SelfSignOutProof.KeyChanged;
        // A device that never held the key has nothing to prove.
        if (!await IsContactKeyHolderAsync(db, tx, ownerUserId, deviceId, cancellationToken))
            return SelfSignOutProof.Proven;
        // A former holder is proven only if its evidence was recorded against the key it has now.
        return await HoldsEvidenceOnItsCurrentKeyAsync(db, tx, ownerUserId, deviceId, cancellationToken)
            ? SelfSignOutProof.Proven
            : SelfSignOutProof.KeyChanged;
    }

    // Whether the device's holding evidence was recorded against the public key
    // it has now, not a key it has since replaced.
    static async Task<bool> HoldsEvidenceOnItsCurrentKeyAsync(
        DbConnection db, DbTransaction tx, string ownerUserId, string deviceId,
        CancellationToken cancellationToken)
    {
        var keyRow = db.CreateCommand();
        keyRow.Transaction = tx;
        keyRow.CommandText = "SELECT e2e_public_key FROM devices WHERE id=@device AND user_id=@owner LIMIT 1;";
        keyRow.AddParam("@device", deviceId);
        keyRow.AddParam("@owner", ownerUserId);
        var publicKey = await keyRow.ExecuteScalarAsync(cancellationToken) as string;
        // A missing device row, or a blank key, means the key is treated as changed.
        if (string.IsNullOrWhiteSpace(publicKey)) return false;
        string publicHash;
        try
        {
            // This must produce the same base64 SHA-256 form that AddKeySetParameters stores, or
            // no evidence row can ever match. A key that is not valid base64 counts as a changed
            // key rather than throwing.
            publicHash = Convert.ToBase64String(
                SHA256.HashData(Convert.FromBase64String(publicKey.Trim())));
        }
        catch (FormatException)
        {
            return false;
        }
        var evidence = db.CreateCommand();
        evidence.Transaction = tx;
        evidence.CommandText = """
SELECT 1 FROM contact_clipboard_keysets
WHERE owner_user_id=@owner AND published_by_device_id=@device
  AND published_by_device_public_hash=@hash
UNION ALL
SELECT 1 FROM contact_clipboard_device_grants
WHERE owner_user_id=@owner AND target_device_id=@device
  AND target_device_public_hash=@hash
  AND (retired_reason IS NULL OR retired_reason<>@mismatch_reason)
LIMIT 1;
""";
        evidence.AddParam("@owner", ownerUserId);
        evidence.AddParam("@device", deviceId);
        evidence.AddParam("@hash", publicHash, DbType.String);
        evidence.AddParam("@mismatch_reason", RequesterCodeMismatchRetiredReason);
        return await evidence.ExecuteScalarAsync(cancellationToken) is not null;
    }
}

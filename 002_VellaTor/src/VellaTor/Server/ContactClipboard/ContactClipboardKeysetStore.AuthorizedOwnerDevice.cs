/*
 * Finds an owner's device that has not been revoked and returns the owner's participant with the
 * device's public key. It returns that pair only if the stored key is base64 SubjectPublicKeyInfo
 * for a P-256 ECDH key that re-encodes to the same bytes, and returns null otherwise.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
namespace VellaTor.Server.ContactClipboard;
internal static partial class ContactClipboardKeysetStore
{
    /// <summary>
    /// Returns null when no active device row matches, the key column is null, the participant text
    /// fails to parse, or the key is rejected.
    /// </summary>
    public static async Task<ContactClipboardAuthorizedDevice> LoadAuthorizedOwnerDeviceAsync(
        DbConnection db, DbTransaction? tx, string ownerUserId, string deviceId, CancellationToken cancellationToken)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT u.participant_id, d.e2e_public_key
            FROM users u
            JOIN devices d ON d.user_id=u.id
            WHERE u.id=@owner AND d.id=@device AND d.revoked_at_utc IS NULL
            LIMIT 1;
            """;
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@device", deviceId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken) || reader.IsDBNull(1) || !TryParseParticipant(reader.GetString(0), out var participant))
            return null!;
        try
        {
            var spki = Convert.FromBase64String(reader.GetString(1));
            using var ecdh = ECDiffieHellman.Create();
            // Checking bytesRead against the full length rejects stored values that carry trailing
            // bytes after the key structure.
            ecdh.ImportSubjectPublicKeyInfo(spki, out var bytesRead);
            if (bytesRead == spki.Length)
            {
                var parameters = ecdh.ExportParameters(false);
                // Re-exporting and comparing bytes accepts only keys stored exactly as the runtime
                // would encode them.
                if (parameters.Curve.Oid.Value == ECCurve.NamedCurves.nistP256.Oid.Value &&
                    ecdh.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(spki))
                    return new(participant, spki);
            }
            return null!;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null!;
        }
    }

}

using VellaTor.Core.Data;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardOfferStore
{
    /// <summary>
    /// A second-generation offer (the seven-day envelope lifetime that
    /// <see cref="VellaTor.Core.Crypto.ContactClipboardOfferHeader.EnvelopeVersion"/> reads as 2)
    /// is delivered to the recipient account as a whole rather than claimed by one device.
    /// </summary>
    internal static bool IsSharedDelivery(ContactClipboardOfferRecord offer) =>
        offer.Header.EnvelopeVersion == 2;

    /// <summary>
    /// Where the calling device stands with its account's contact key set on this relay:
    /// DeviceInactive when the device is revoked or not the account's, NoCurrentKeySet when the
    /// account has no current set, Granted when the device holds the current set on its
    /// registered key, and ApprovalRequired otherwise.
    /// </summary>
    internal static async Task<ContactClipboardCallerCustody> ReadCallerCustodyAsync(
        string dbPath,
        string relayDomain,
        string userId,
        string deviceId,
        CancellationToken cancellationToken)
    {
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        string? publicKey;
        await using (var device = db.CreateCommand())
        {
            device.CommandText = "SELECT e2e_public_key FROM devices\n"
                + "WHERE id=@device AND user_id=@owner AND revoked_at_utc IS NULL\nLIMIT 1;";
            device.AddParam("@device", deviceId);
            device.AddParam("@owner", userId);
            await using var reader = await device.ExecuteReaderAsync(cancellationToken);
            if (!await reader.ReadAsync(cancellationToken))
                return ContactClipboardCallerCustody.DeviceInactive;
            publicKey = reader.IsDBNull(0) ? null : reader.GetString(0);
        }
        if (!await ContactClipboardKeysetStore.HasCurrentKeySetAsync(db, null!, userId, cancellationToken))
            return ContactClipboardCallerCustody.NoCurrentKeySet;
        var holders = await ContactClipboardKeysetStore.GetCustodyAuthorityDeviceIdsAsync(
            db, relayDomain, userId, [(deviceId, publicKey ?? string.Empty)], cancellationToken);
        if (holders is null)
            return ContactClipboardCallerCustody.NoCurrentKeySet;
        return holders.Contains(deviceId)
            ? ContactClipboardCallerCustody.Granted
            : ContactClipboardCallerCustody.ApprovalRequired;
    }
}

namespace VellaTor.Server.Transfers;

using System.Data.Common;
using System.Text.Json;
using VellaTor.Core.Data;
using VellaTor.Core.Transfers;

// The batch as the v2 protocol shows it (manifest identity and revision, every slot with its
// state) and the receiver's acknowledgement of delivered slots.

internal static partial class ManualTransferBatchSlotStore
{
    internal const int ManifestProtocolVersion = 2;

    /// <summary>
    /// The batch's current v2 manifest, or null when it does not exist. Wire fields are given
    /// only where the stored transfer differs from the manifest item; E2E slots carry their key
    /// envelope and digest.
    /// </summary>
    internal static async Task<ManualTransferBatchManifestV2?> ReadAsync(
        DbConnection db,
        DbTransaction? tx,
        string batchId,
        CancellationToken ct = default)
    {
        string clientBatchId, manifestIdentity, ownerAccountId, senderDeviceId, senderDeviceName, receiverDeviceId, createdAt, expiresAt, status;
        long manifestRevision;
        int itemCount;
        await using (var batch = Command(db, tx,
            """
            SELECT b.client_batch_id, COALESCE(b.manifest_identity, ''), b.manifest_revision, b.item_count, b.user_id,
                   b.sender_device_id, COALESCE(d.name, b.sender_device_id), b.receiver_device_id,
                   b.created_at_utc, b.expires_at_utc, b.status
            FROM manual_transfer_batches b
            LEFT JOIN devices d ON d.id = b.sender_device_id
            WHERE b.id = @id;
            """,
            Text("@id", batchId)))
        await using (var reader = await batch.ExecuteReaderAsync(ct))
        {
            if (!await reader.ReadAsync(ct))
            {
                return null;
            }

            clientBatchId = reader.GetString(0);
            manifestIdentity = reader.GetString(1);
            manifestRevision = reader.GetI64(2);
            itemCount = reader.GetI32(3);
            ownerAccountId = reader.GetString(4);
            senderDeviceId = reader.GetString(5);
            senderDeviceName = reader.GetString(6);
            receiverDeviceId = reader.GetString(7);
            createdAt = reader.GetString(8);
            expiresAt = reader.GetString(9);
            status = reader.GetString(10);
        }

        var slots = new List<ManualTransferBatchSlotV2>();
        await using (var query = Command(db, tx,
            """
            SELECT s.batch_index, s.state, s.state_revision, s.transfer_id, s.file_name, s.size_bytes, s.content_hash,
                   (SELECT n.note_text FROM manual_transfer_notes n WHERE n.transfer_id = s.transfer_id),
                   t.original_file_name, t.size_bytes, t.content_hash,
                   COALESCE(s.envelope_digest, e.envelope_digest), e.envelope_json
            FROM manual_transfer_batch_slots s
            LEFT JOIN manual_transfers t ON t.id = s.transfer_id
            LEFT JOIN manual_transfer_e2e e ON e.transfer_id = s.transfer_id
            WHERE s.batch_id = @id
            ORDER BY s.batch_index;
            """,
            Text("@id", batchId)))
        await using (var reader = await query.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                string? fileName = reader.IsDBNull(4) ? null : reader.GetString(4);
                long? size = reader.IsDBNull(5) ? null : reader.GetI64(5);
                string? hash = reader.IsDBNull(6) ? null : reader.GetString(6);
                string? wireName = reader.IsDBNull(8) ? null : reader.GetString(8);
                long? wireSize = reader.IsDBNull(9) ? null : reader.GetI64(9);
                string? wireHash = reader.IsDBNull(10) ? null : reader.GetString(10);
                slots.Add(new ManualTransferBatchSlotV2(
                    reader.GetI32(0),
                    reader.GetString(1),
                    reader.GetI64(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    fileName,
                    size,
                    hash,
                    NoteText: reader.IsDBNull(7) ? null : reader.GetString(7),
                    WireFileName: wireName == fileName ? null : wireName,
                    WireSizeBytes: wireSize == size ? null : wireSize,
                    WireContentHash: string.Equals(wireHash, hash, StringComparison.OrdinalIgnoreCase) ? null : wireHash,
                    E2eDigest: reader.IsDBNull(11) ? null : reader.GetString(11),
                    E2e: reader.IsDBNull(12) ? null : ReadEnvelope(reader.GetString(12))));
            }
        }

        return new ManualTransferBatchManifestV2(
            ManifestProtocolVersion,
            batchId,
            clientBatchId,
            manifestIdentity,
            manifestRevision,
            itemCount,
            slots.Count(slot => slot.State == "available"),
            ownerAccountId,
            senderDeviceId,
            senderDeviceName,
            receiverDeviceId,
            createdAt,
            expiresAt,
            status,
            slots);
    }

    /// <summary>
    /// The receiving device acknowledges the slots it has stored. Null when the batch does not
    /// exist or is not addressed to this account and device. An acknowledgement naming another
    /// manifest identity or revision changes nothing and answers
    /// <c>batch_manifest_revision_mismatch</c> with the current manifest; indices that are not
    /// 1..100 strictly increasing, known, available-or-delivered slots answer
    /// <c>batch_invalid_delivered_indices</c>. Otherwise the named available slots become
    /// "delivered" (evidence: a relay-verified receipt where one was recorded), their transfers are
    /// marked acknowledged and their payloads queued for deletion.
    /// </summary>
    internal static async Task<ManualTransferBatchAckResultV2?> AcknowledgeAsync(
        DbConnection db,
        DbTransaction tx,
        string batchId,
        string userId,
        string deviceId,
        ManualTransferBatchAckV2 acknowledgement,
        DateTimeOffset nowUtc,
        CancellationToken ct = default)
    {
        if (!await LockAsync(db, tx, batchId, ct))
        {
            return null;
        }

        var manifest = await ReadAsync(db, tx, batchId, ct);
        if (manifest is null
            || !string.Equals(manifest.OwnerAccountId, userId, StringComparison.Ordinal)
            || !string.Equals(manifest.ReceiverDeviceId, deviceId, StringComparison.Ordinal))
        {
            return null;
        }

        if (!string.Equals(acknowledgement.ManifestIdentity, manifest.ManifestIdentity, StringComparison.Ordinal)
            || acknowledgement.ManifestRevision != manifest.ManifestRevision)
        {
            return new ManualTransferBatchAckResultV2("batch_manifest_revision_mismatch", manifest, DeliveredIndices(manifest));
        }

        var indices = acknowledgement.DeliveredIndices;
        var valid = indices is { Count: >= 1 and <= MaxSlots }
            && indices.Select((index, position) => (index, position)).All(x =>
                x.index >= 0 && x.index < manifest.Slots.Count
                && (x.position == 0 || x.index > indices[x.position - 1])
                && manifest.Slots[x.index].State is "available" or "delivered");
        if (!valid)
        {
            return new ManualTransferBatchAckResultV2("batch_invalid_delivered_indices", manifest, DeliveredIndices(manifest));
        }

        var now = Stamp(nowUtc);
        var changed = 0;
        foreach (var index in indices!)
        {
            var slot = manifest.Slots[index];
            if (slot.State != "available")
            {
                continue;
            }

            await using (var deliver = Command(db, tx,
                """
                UPDATE manual_transfer_batch_slots
                SET state = 'delivered',
                    state_revision = (SELECT b.manifest_revision + 1 FROM manual_transfer_batches b WHERE b.id = @batch),
                    delivery_evidence = CASE WHEN receipt_verified_at IS NOT NULL THEN 'relay-verified-receipt'
                                             ELSE 'receiver-acknowledged' END,
                    updated_at_utc = @now
                WHERE batch_id = @batch AND batch_index = @index AND state = 'available';
                UPDATE manual_transfers SET status = 'acked'
                WHERE id = @transfer AND status = 'pending';
                INSERT INTO manual_batch_blob_deletions (transfer_id, batch_id, stored_file_name, enqueued_at_utc)
                SELECT t.id, @batch, t.stored_file_name, @now FROM manual_transfers t WHERE t.id = @transfer
                ON CONFLICT(transfer_id) DO NOTHING;
                """,
                Text("@now", now),
                Text("@batch", batchId),
                Number("@index", index),
                Text("@transfer", slot.TransferId)))
            {
                await deliver.ExecuteNonQueryAsync(ct);
            }

            changed++;
        }

        if (changed > 0)
        {
            await BumpManifestRevisionAsync(db, tx, batchId, ct);
            manifest = await ReadAsync(db, tx, batchId, ct) ?? manifest;
        }

        return new ManualTransferBatchAckResultV2("batch_acknowledged", manifest, DeliveredIndices(manifest));
    }

    private static IReadOnlyList<int> DeliveredIndices(ManualTransferBatchManifestV2 manifest) =>
        manifest.Slots.Where(slot => slot.State == "delivered").Select(slot => slot.Index).ToArray();

    private static ManualTransferKeyEnvelope? ReadEnvelope(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<ManualTransferKeyEnvelope>(json, ManualTransferE2eProtocol.Json);
        }
        catch (JsonException)
        {
            // A stored envelope that no longer parses is reported as absent; the receiver then
            // refuses the slot instead of trusting it.
            return null;
        }
    }
}

/*
 * Stores contact batches in SQL tables: one header row per batch, one slot row and one envelope
 * row per item, and a recovery lookup row keyed by owner, sender device and client batch id.
 * Creation writes the header in 'preparing' with reserved slots. An upload binds a blob and makes
 * its slot available. A recipient claim moves an offered batch to accepted. Slots then end as
 * delivered, reachable only through a verified receipt, or in another terminal state that queues
 * their blob for deletion. Slot changes bump the batch revision, and the create, bind, accept and
 * transition paths end by rewriting the recovery snapshot through SyncLookupAsync.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Data;
using VellaTor.Core.Transfers;
using static VellaTor.Server.Transfers.ManualTransferBatchSlotStore;
namespace VellaTor.Server.Transfers;

internal static class ManualContactBatchStore
{
    /// <summary>
    /// Blob name for a slot's payload. HasPendingPayloadsAsync builds the same string in SQL as
    /// 'manual_contact_' || transfer_id, so the two must stay identical.
    /// </summary>
    internal static string BlobName(string transferId) => "manual_contact_" + transferId;
    /// <summary>
    /// Upload reservation scope for a batch. HasPendingPayloadsAsync rebuilds it in SQL with the
    /// same prefix, so changing only one side would hide pending uploads.
    /// </summary>
    internal static string Scope(string batchId) => "manual-contact-batch-item:" + batchId;
    /// <summary>
    /// Operation key within that scope; for example, index 3 and transfer "ab12" give "3:ab12".
    /// </summary>
    internal static string Operation(int index, string transferId) => index + ":" + transferId;

    /// <summary>
    /// One batch row as read back by ReadHeaderAsync. The nullable fields stay null until the batch
    /// is offered, accepted or claimed.
    /// </summary>
    internal sealed record Header(string Id, string SenderOwner, string SenderDevice, string RecipientOwner, ContactBatchSelection Selection,
        ManualContactBatchAdmission Admission, string Identity, long Revision, string Status, string Created, string Expires,
        string? Offered, string? Accepted, string? ClaimId, string? ClaimantDevice, ContactBatchClaim? Claim);

    /// <summary>
    /// Returns null when no row has the id. Column ordinals follow the SELECT list, so adding a
    /// column means shifting every later index.
    /// </summary>
    internal static async Task<Header?> ReadHeaderAsync(System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx, string id, CancellationToken ct = default)
    {
        await using var q = Command(db, tx, "SELECT batch_id,sender_user_id,sender_device_id,recipient_user_id,selection_json,admission_json,\n" +
 "    manifest_identity,revision,status,created_at_utc,expires_at_utc,offered_at_utc,accepted_at_utc,\n" +
 "    claim_id,claimant_device_id,claim_json FROM manual_contact_batches WHERE batch_id=@id;", Text("@id", id));
        await using var r = await q.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        // Selection and admission go through the protocol decoder with a 4194304 limit, while the
        // claim column is deserialized directly with the shared JSON options.
        return new Header(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), ManualContactBatchProtocol.Decode<ContactBatchSelection>(Encoding.UTF8.GetBytes(r.GetString(4)), 4194304),
            ManualContactBatchProtocol.Decode<ManualContactBatchAdmission>(Encoding.UTF8.GetBytes(r.GetString(5)), 4194304),
            r.GetString(6), r.GetI64(7), r.GetString(8), r.GetString(9), r.GetString(10), r.IsDBNull(11) ? null : r.GetString(11),
            r.IsDBNull(12) ? null : r.GetString(12), r.IsDBNull(13) ? null : r.GetString(13), r.IsDBNull(14) ? null : r.GetString(14),
            r.IsDBNull(15) ? null : JsonSerializer.Deserialize<ContactBatchClaim>(r.GetString(15), ManualContactBatchProtocol.Json)!);
    }

    /// <summary>
    /// The self-assignment changes no data but makes the transaction write the batch row before the
    /// caller reads it, taking the write lock. AcceptAsync and RecordReceiptAsync therefore check
    /// and update a row no other writer can change in between. A row count other than 1 is reported
    /// as contact_batch_not_found.
    /// </summary>
    internal static async Task LockAsync(System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx, string id, CancellationToken ct = default)
    {
        await using var update = Command(db, tx, "UPDATE manual_contact_batches SET batch_id=batch_id WHERE batch_id=@id;", Text("@id", id));
        ManualTransferE2eProtocol.Require(await update.ExecuteNonQueryAsync(ct) == 1, "contact_batch_not_found");
    }

    /// <summary>
    /// Searches both the recovery lookup and the live batch table. UNION removes duplicates,
    /// ExecuteScalar takes the first row's batch_id, and no match gives null.
    /// </summary>
    internal static async Task<string?> FindByClientIdAsync(System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx, string owner, string device, string clientId, CancellationToken ct = default)
    {
        await using var q = Command(db, tx, "SELECT batch_id FROM manual_contact_batch_lookup WHERE owner_user_id=@owner AND sender_device_id=@device AND client_batch_id=@client\n" +
 "UNION SELECT batch_id FROM manual_contact_batches WHERE sender_user_id=@owner AND sender_device_id=@device AND client_batch_id=@client;",
            Text("@owner", owner), Text("@device", device), Text("@client", clientId));
        return await q.ExecuteScalarAsync(ct) as string;
    }

    internal static async Task<string> CreateAsync(System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx, string owner, string device, ManualContactBatchCreate payload, CancellationToken ct = default)
    {
        // Format "N" gives 32 hex digits without hyphens.
        var id = Guid.NewGuid().ToString("N");
        var selection = payload.Selection;
        var admission = payload.Admission;
        // The batch starts in 'preparing'. manifest_identity holds the admission digest, which
        // claims and receipts must later repeat. selection_identity holds the selection identity
        // that the recovery snapshot reports.
        await using (var insert = Command(db, tx, "INSERT INTO manual_contact_batches(batch_id,sender_user_id,sender_device_id,recipient_user_id,client_batch_id,relay,\n" +
 "    sender_participant,recipient_participant,sender_root_hash,recipient_root_hash,sender_epoch,recipient_epoch,\n" +
 "    permission_generation,selection_identity,manifest_identity,selection_json,admission_json,item_count,total_wire_bytes,\n" +
 "    status,created_at_utc,expires_at_utc)\n" +
 "VALUES(@id,@owner,@device,@recipient,@client,@relay,@senderParticipant,@recipientParticipant,@senderHash,@recipientHash,\n" +
 "    @senderEpoch,@recipientEpoch,@generation,@selection,@identity,@selectionJson,@admissionJson,@count,@total,'preparing',@created,@expires);",
            Text("@id", id), Text("@owner", owner), Text("@device", device), Text("@recipient", payload.RecipientUserId), Text("@client", payload.ClientBatchId),
            Text("@relay", selection.Relay), Text("@senderParticipant", selection.SenderAccount), Text("@recipientParticipant", selection.ReceiverAccount),
            Text("@senderHash", selection.SenderKeyHash), Text("@recipientHash", selection.ReceiverKeyHash), Number("@senderEpoch", selection.SenderEpoch),
            Number("@recipientEpoch", selection.ReceiverEpoch), Number("@generation", selection.RelationshipPermissionGeneration),
            Text("@selection", selection.Identity()), Text("@identity", admission.Digest()), Text("@selectionJson", JsonSerializer.Serialize(selection, ManualContactBatchProtocol.Json)),
            Text("@admissionJson", JsonSerializer.Serialize(admission, ManualContactBatchProtocol.Json)), Number("@count", selection.ItemCount),
            Number("@total", admission.TotalWireBytes),
            Text("@created", DateTimeOffset.FromUnixTimeSeconds(selection.CreatedAt).UtcDateTime.ToString("O")),
            Text("@expires", DateTimeOffset.FromUnixTimeSeconds(selection.ExpiresAt).UtcDateTime.ToString("O"))))
        {
        await insert.ExecuteNonQueryAsync(ct);
        }
        // Items are matched by position across admission.Items, selection.Items and
        // payload.Envelopes, so each must hold at least ItemCount entries. A shorter array throws
        // IndexOutOfRangeException partway through the inserts.
        for (var i = 0; i < selection.ItemCount; i++)
        {
            var item = admission.Items[i];
            // One command inserts the slot as 'reserved' with a fresh server transfer id and
            // stores its envelope in a separate table. TransitionSlotCoreAsync deletes that
            // envelope row when the slot reaches a terminal state.
            await using var slot = Command(db, tx, "INSERT INTO manual_contact_batch_slots(batch_id,item_index,transfer_id,client_transfer_id,sender_user_id,sender_device_id,file_name,wire_length,wire_hash,envelope_digest,state)\n" +
 "VALUES(@id,@index,@transfer,@client,@owner,@device,@name,@length,@hash,@digest,'reserved');\n" +
 "INSERT INTO manual_contact_batch_envelopes(batch_id,item_index,envelope_json) VALUES(@id,@index,@json);",
                Text("@id", id), Number("@index", i), Text("@transfer", Guid.NewGuid().ToString("N")), Text("@client", item.ClientTransferId),
                Text("@name", selection.Items[i].FileName), Number("@length", item.WireLength), Text("@hash", item.WireHash), Text("@digest", item.EnvelopeDigest),
                Text("@json", JsonSerializer.Serialize(payload.Envelopes[i], ManualContactBatchProtocol.Json)));
            // Owner and device are added separately from the parameter list; both statements in
            // the command share them.
            slot.AddParam("@owner", owner); slot.AddParam("@device", device);
            await slot.ExecuteNonQueryAsync(ct);
        }
        // Writes the first recovery snapshot, so FindByClientIdAsync and LookupAsync see the batch
        // as soon as the transaction holds it.
        await SyncLookupAsync(db, tx, id, ct);
        return id;
    }

    /// <summary>
    /// Only the sender or the recipient gets a manifest. Any other actor, like a missing batch,
    /// gets null.
    /// </summary>
    internal static async Task<ManualContactBatchManifest?> ManifestAsync(System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx, string id, string actorOwner, CancellationToken ct = default)
    {
        var header = await ReadHeaderAsync(db, tx, id, ct);
        if (header is null || (actorOwner != header.SenderOwner && actorOwner != header.RecipientOwner)) return null;
        var slots = new List<ManualContactBatchSlot>();
        // The LEFT JOIN keeps slots whose envelope row was deleted on a terminal transition,
        // giving them a null envelope.
        await using var q = Command(db, tx, "SELECT s.item_index,s.client_transfer_id,s.transfer_id,s.state,s.state_revision,e.envelope_json,s.envelope_digest,\n" +
 "    s.delivery_evidence,s.receipt_verified_at FROM manual_contact_batch_slots s\n" +
 "LEFT JOIN manual_contact_batch_envelopes e ON e.batch_id=s.batch_id AND e.item_index=s.item_index\n" +
 "WHERE s.batch_id=@id ORDER BY s.item_index;", Text("@id", id));
        await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            slots.Add(new ManualContactBatchSlot(r.GetI32(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetI64(4),
                r.IsDBNull(5) ? null : ManualContactBatchProtocol.Decode<ManualContactBatchEnvelope>(Encoding.UTF8.GetBytes(r.GetString(5)), 32768),
                r.GetString(6), r.GetString(7), r.IsDBNull(8) ? null : r.GetString(8)));
        // A missing slot row aborts the call instead of returning a partial manifest.
        if (slots.Count != header.Selection.ItemCount) throw new InvalidOperationException("Every original contact slot is required.");
        // Delivered is derived, not stored: the status is "delivered" only when every slot is
        // delivered with relay-verified evidence, and otherwise the stored status is used. With
        // ItemCount 0 the empty list satisfies All, so such a batch reports delivered.
        var status = slots.All(x => x.State == "delivered" && x.DeliveryEvidence == "relay-verified-receipt")
            ? "delivered" : header.Status;
        // The claim result is shown only to the recipient; the sender sees null even after
        // acceptance.
        return new ManualContactBatchManifest(1, 2, id, header.RecipientOwner, header.Selection,
            header.Admission, header.Identity, header.Revision, status, header.Created, header.Expires,
            actorOwner == header.RecipientOwner && header.Claim is not null ? new ManualContactBatchClaimResult(header.ClaimId!, header.Claim) : null, slots);
    }

    /// <summary>
    /// Increments the revision and reads it back in the same transaction, so a batch at revision 4
    /// returns 5. For a missing id the SELECT yields null, which Convert.ToInt64 turns into 0.
    /// </summary>
    internal static async Task<long> NextRevisionAsync(System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx, string id, CancellationToken ct)
    {
        await using (var update = Command(db, tx, "UPDATE manual_contact_batches SET revision=revision+1 WHERE batch_id=@id;", Text("@id", id))) await update.ExecuteNonQueryAsync(ct);
        await using var q = Command(db, tx, "SELECT revision FROM manual_contact_batches WHERE batch_id=@id;", Text("@id", id));
        return Convert.ToInt64(await q.ExecuteScalarAsync(ct));
    }

    /// <summary>
    /// Takes a non-null transaction, so the slot update, the reservation commit and the snapshot
    /// are written within one transaction.
    /// </summary>
    internal static async Task BindUploadAsync(System.Data.Common.DbConnection db, System.Data.Common.DbTransaction tx,
        string id, int index, string blob, string scope, string operation, string writer, CancellationToken ct)
    {
        // The revision is bumped first so that the slot's state_revision equals the batch revision
        // after this change.
        var revision = await NextRevisionAsync(db, tx, id, ct);
        // The guard requires 'reserved' with no blob. A second bind of the same slot matches no
        // row and fails as contact_batch_item_not_reserved.
        await using var update = Command(db, tx, "UPDATE manual_contact_batch_slots SET state='available',state_revision=@revision,blob_name=@blob\n" +
 "WHERE batch_id=@id AND item_index=@index AND state='reserved' AND blob_name IS NULL;", Number("@revision", revision), Text("@blob", blob), Text("@id", id), Number("@index", index));
        ManualTransferE2eProtocol.Require(await update.ExecuteNonQueryAsync(ct) == 1, "contact_batch_item_not_reserved");
        // Moves the upload reservation for this scope, operation and writer to committed.
        // HasPendingPayloadsAsync counts any reservation that is not released as pending.
        await DurableUploadReservationStore.TransferNamedPayloadToCommittedInTransactionAsync(db, tx, scope, operation, writer, ct);
        await SyncLookupAsync(db, tx, id, ct);
    }

    internal static async Task<bool> AcceptAsync(System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx, string id, string actorDevice,
        ManualTransferE2eEndpoints.ContactDeviceAuthority authority, ContactBatchClaim claim, DateTimeOffset now, CancellationToken ct = default)
    {
        // Locks before reading, so two concurrent accepts cannot both see an unclaimed header.
        await LockAsync(db, tx, id, ct);
        var header = await ReadHeaderAsync(db, tx, id, ct) ?? throw new InvalidOperationException();
        // The claim signature is checked against the receiver root's key set for the batch relay
        // before any field is compared.
        claim.Verify(authority.Root.PublicKeySet(header.Selection.Relay));
        // Binds the claim to this batch, relay and manifest identity, to the calling device, and
        // to the receiver account, key-set hash and epoch fixed at creation. The device public
        // hash must be the hex SHA-256 over the bytes B64 returns for the authority key.
        ManualTransferE2eProtocol.Require(claim.BatchId == id && claim.Relay == header.Selection.Relay && claim.ManifestIdentity == header.Identity && claim.ClaimantDeviceId == actorDevice
            && claim.RecipientParticipant == header.Selection.ReceiverAccount && authority.Root.ParticipantId == header.Selection.ReceiverAccount
            && authority.Root.KeySetHash == header.Selection.ReceiverKeyHash && authority.Root.Epoch == header.Selection.ReceiverEpoch
            && claim.ReceiverEpoch == authority.Root.Epoch && claim.ClaimantDeviceKeyRevision == authority.KeyRevision
            && claim.ClaimantDevicePublicHash == ManualTransferE2eProtocol.Hex(SHA256.HashData(ManualTransferE2eProtocol.B64(authority.PublicKey, 65))),
            "contact_batch_claim_binding_invalid");
        // A repeated claim from the same device that equals the stored claim returns false and
        // changes nothing. Any other claim on a claimed batch fails as batch_already_claimed.
        if (header.Claim is not null)
        {
            ManualTransferE2eProtocol.Require(header.ClaimantDevice == actorDevice && header.Claim == claim, "batch_already_claimed");
            return false;
        }
        // A first claim needs an offered, unexpired batch and must name the revision the offer was
        // made at. Any slot change since then has bumped the revision and makes this check fail.
        ManualTransferE2eProtocol.Require(header.Status == "offered" && DateTimeOffset.Parse(header.Expires) > now
            && claim.OfferedManifestRevision == header.Revision, "batch_manifest_revision_mismatch");
        // The WHERE repeats the offered and unclaimed checks, so the update matches no row if
        // another writer got there first. The revision is bumped in SQL here rather than through
        // NextRevisionAsync.
        await using var update = Command(db, tx, "UPDATE manual_contact_batches SET status='accepted',accepted_at_utc=@now,claim_id=@claim,\n" +
 "    claimant_device_id=@device,claim_attempt_id=@attempt,claim_json=@json,revision=revision+1\n" +
 "WHERE batch_id=@id AND status='offered' AND claim_id IS NULL;", Text("@now", now.UtcDateTime.ToString("O")), Text("@claim", Guid.NewGuid().ToString("N")),
            Text("@device", actorDevice), Text("@attempt", claim.ClaimAttemptId), Text("@json", JsonSerializer.Serialize(claim, ManualContactBatchProtocol.Json)), Text("@id", id));
        ManualTransferE2eProtocol.Require(await update.ExecuteNonQueryAsync(ct) == 1, "batch_already_claimed");
        await SyncLookupAsync(db, tx, id, ct);
        return true;
    }

    internal static async Task<bool> TransitionSlotAsync(System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx, string id, int index, string target, DateTimeOffset now, CancellationToken ct = default)
    {
        // Delivered is reachable only through RecordReceiptAsync, which passes a verified receipt
        // to the core transition.
        if (target == "delivered") throw new InvalidOperationException("Delivery must use the receipt verifier.");
        return await TransitionSlotCoreAsync(db, tx, id, index, target, now, null, ct);
    }

    /// <summary>
    /// The passed header supplies only the id. It is read again after locking so the checks use
    /// current state.
    /// </summary>
    internal static async Task<bool> RecordReceiptAsync(System.Data.Common.DbConnection db, System.Data.Common.DbTransaction tx,
        Header h, ManualTransferE2eEndpoints.ContactDeviceAuthority authority, ContactBatchReceipt receipt, DateTimeOffset now, CancellationToken ct = default)
    {
        await LockAsync(db, tx, h.Id, ct);
        h = await ReadHeaderAsync(db, tx, h.Id, ct) ?? throw new InvalidOperationException();
        // The receipt signature is checked against the receiver key set, as in AcceptAsync.
        receipt.Verify(authority.Root.PublicKeySet(h.Selection.Relay));
        // Requires an accepted, unexpired batch and ties the receipt to the stored claim: same
        // server claim id, claimant device, key revision and device public hash. The batch id,
        // manifest identity, relay, receiver account, key-set hash and epoch must also match.
        ManualTransferE2eProtocol.Require(h.Status == "accepted" && DateTimeOffset.Parse(h.Expires) > now && h.Claim is not null
            && authority.Root.ParticipantId == h.Selection.ReceiverAccount && authority.Root.KeySetHash == h.Selection.ReceiverKeyHash
            && authority.Root.Epoch == h.Selection.ReceiverEpoch && receipt.BatchId == h.Id && receipt.ManifestIdentity == h.Identity
            && receipt.ServerClaimId == h.ClaimId && receipt.Relay == h.Selection.Relay && receipt.ClaimantDeviceId == h.ClaimantDevice
            && receipt.RecipientParticipant == authority.Root.ParticipantId && receipt.ReceiverEpoch == authority.Root.Epoch
            && receipt.ClaimantDeviceKeyRevision == authority.KeyRevision && receipt.ClaimantDeviceKeyRevision == h.Claim!.ClaimantDeviceKeyRevision
            && h.Claim!.ClaimantDevicePublicHash == ManualTransferE2eProtocol.Hex(SHA256.HashData(ManualTransferE2eProtocol.B64(authority.PublicKey, 65))),
            "contact_batch_receipt_binding_invalid");
        // The slot must exist, and its client transfer id, server transfer id and envelope digest
        // must equal the receipt's. A missing slot fails the same binding check.
        await using var q = Command(db, tx, "SELECT client_transfer_id,transfer_id,envelope_digest FROM manual_contact_batch_slots WHERE batch_id=@id AND item_index=@index;",
            Text("@id", h.Id), Number("@index", receipt.Index));
        // The reader is disposed in its own block so it is closed before the transition runs
        // further commands on the connection.
        await using (var reader = await q.ExecuteReaderAsync(ct))
        {
            ManualTransferE2eProtocol.Require(await reader.ReadAsync(ct) && reader.GetString(0) == receipt.ClientTransferId
                && reader.GetString(1) == receipt.RemoteTransferId && reader.GetString(2) == receipt.EnvelopeDigest, "contact_batch_receipt_binding_invalid");
        }
        // The transition returns false for a slot that is already terminal, so a replayed receipt
        // changes nothing.
        return await TransitionSlotCoreAsync(db, tx, h.Id, receipt.Index, "delivered", now, receipt, ct);
    }

    private static async Task<bool> TransitionSlotCoreAsync(System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        string id, int index, string target, DateTimeOffset now, ContactBatchReceipt? verifiedReceipt, CancellationToken ct)
    {
        // Only terminal targets are accepted. The 'reserved' and 'available' states are set only
        // by CreateAsync and BindUploadAsync.
        if (target is not ("delivered" or "withdrawn" or "declined" or "expired" or "storage_lost")) throw new ArgumentOutOfRangeException(nameof(target));
        await using var q = Command(db, tx, "SELECT s.state,s.blob_name,s.wire_length,b.sender_user_id FROM manual_contact_batch_slots s\n" +
 "JOIN manual_contact_batches b ON b.batch_id=s.batch_id WHERE s.batch_id=@id AND s.item_index=@index;", Text("@id", id), Number("@index", index));
        string? state = null, blob = null, owner = null; long length = 0;
        // A missing slot leaves state null.
        await using (var r = await q.ExecuteReaderAsync(ct)) if (await r.ReadAsync(ct)) { state = r.GetString(0); blob = r.IsDBNull(1) ? null : r.GetString(1); length = r.GetI64(2); owner = r.GetString(3); }
        // Missing slots and slots already in a terminal state return false, which makes repeated
        // transitions no-ops.
        if (state is not ("reserved" or "available")) return false;
        // Delivery needs an uploaded ('available') slot plus a receipt, so a slot that is still
        // reserved cannot be delivered.
        if (target == "delivered" && (state != "available" || verifiedReceipt is null)) throw new InvalidOperationException("Delivered requires an independently verified per-slot receipt.");
        var revision = await NextRevisionAsync(db, tx, id, ct);
        var at = now.UtcDateTime.ToString("O");
        // Every terminal state clears blob_name and deletes the envelope row. Receipt time and
        // digest are set only for delivered. Evidence is "relay-verified-receipt" for delivered
        // and "none" otherwise, and ManifestAsync reads it to derive the delivered status.
        await using var update = Command(db, tx, "UPDATE manual_contact_batch_slots SET state=@state,state_revision=@revision,blob_name=NULL,\n" +
 "    receipt_verified_at=@verified,receipt_digest=@digest,delivery_evidence=@evidence\n" +
 "WHERE batch_id=@id AND item_index=@index AND state IN ('reserved','available');\n" +
 "DELETE FROM manual_contact_batch_envelopes WHERE batch_id=@id AND item_index=@index;",
            Text("@state", target), Number("@revision", revision), Text("@id", id), Number("@index", index),
            Text("@verified", target == "delivered" ? at : null),
            Text("@digest", target == "delivered" ? ManualTransferE2eProtocol.Hex(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(verifiedReceipt!, ManualContactBatchProtocol.Json))) : null),
            Text("@evidence", target == "delivered" ? "relay-verified-receipt" : "none"));
        await update.ExecuteNonQueryAsync(ct);
        // A blob that had been bound is queued for deletion, charged to the sender with its wire
        // length. The blob name was read before the update cleared it.
        if (blob is not null) await RelayPayloadDeletionStore.EnqueueAsync(db, tx, blob, owner!, length, now, ct);
        await SyncLookupAsync(db, tx, id, ct);
        return true;
    }

    /// <summary>
    /// Rebuilds the sender's recovery snapshot from the current header and manifest. The manifest
    /// is fetched as the sender, who always passes ManifestAsync's actor check.
    /// </summary>
    internal static async Task SyncLookupAsync(System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx, string id, CancellationToken ct = default)
    {
        var header = await ReadHeaderAsync(db, tx, id, ct) ?? throw new InvalidOperationException();
        var manifest = await ManifestAsync(db, tx, id, header.SenderOwner, ct) ?? throw new InvalidOperationException();
        // File name, wire length and wire hash come from the selection and admission at the slot's
        // index. State, revision and evidence come from the slot row.
        var slots = manifest.Slots.Select(x => new ManualBatchRecoverySlot(x.Index, x.ClientTransferId, x.TransferId, header.Selection.Items[x.Index].FileName,
            header.Admission.Items[x.Index].WireLength, header.Admission.Items[x.Index].WireHash, x.EnvelopeDigest, x.State, x.StateRevision, x.DeliveryEvidence, x.VerifiedAtUtc)).ToArray();
        // The recovery record is kept until 30 days after the batch expiry.
        var until = DateTimeOffset.Parse(header.Expires).AddDays(30).UtcDateTime.ToString("O");
        // Once that point has passed and no deletion or upload is pending, the existing snapshot
        // is left as it is.
        if (DateTimeOffset.Parse(until) <= DateTimeOffset.UtcNow && !await HasPendingPayloadsAsync(db, tx, id, ct)) return;
        var lookup = new ManualBatchRecoveryLookup(1, "found",
            header.Selection.ClientBatchId, "contact-account", null, id, header.Identity, header.Selection.ItemCount,
            header.Created, header.Offered, header.Expires, until, header.Revision, manifest.Status, slots, header.Selection.Identity(), null, null, null);
        // The first call inserts the row, including retain_until. Later calls replace only
        // revision and snapshot, and only for the same batch at an equal or newer revision. For
        // example, a stored revision of 5 is updated by 5 or 6 but not by 4.
        await using var update = Command(db, tx, "INSERT INTO manual_contact_batch_lookup(owner_user_id,sender_device_id,client_batch_id,batch_id,retain_until,revision,snapshot_json)\n" +
 "VALUES(@owner,@device,@client,@id,@until,@revision,@json)\n" +
 "ON CONFLICT(owner_user_id,sender_device_id,client_batch_id) DO UPDATE SET revision=excluded.revision,snapshot_json=excluded.snapshot_json\n" +
 "WHERE manual_contact_batch_lookup.batch_id=excluded.batch_id AND manual_contact_batch_lookup.revision<=excluded.revision;",
            Text("@owner", header.SenderOwner), Text("@device", header.SenderDevice), Text("@client", header.Selection.ClientBatchId), Text("@id", id),
            Text("@until", until), Number("@revision", header.Revision), Text("@json", JsonSerializer.Serialize(lookup, ManualContactBatchProtocol.Json)));
        // Zero changed rows means the key belongs to another batch or the snapshot would go
        // backwards; both cases abort.
        if (await update.ExecuteNonQueryAsync(ct) != 1) throw new InvalidOperationException("Contact recovery identity cannot change.");
    }

    /// <summary>
    /// Answers recovery for one sender device's client batch id. nowUtc replaces the clock in the
    /// retention check.
    /// </summary>
    internal static async Task<ManualBatchRecoveryLookup> LookupAsync(System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx, string owner, string device, string clientId, CancellationToken ct, DateTimeOffset? nowUtc = null)
    {
        await using var q = Command(db, tx, "SELECT snapshot_json,retain_until,batch_id FROM manual_contact_batch_lookup WHERE owner_user_id=@owner AND sender_device_id=@device AND client_batch_id=@client;",
            Text("@owner", owner), Text("@device", device), Text("@client", clientId));
        string? json = null, until = null, batch = null;
        await using (var reader = await q.ExecuteReaderAsync(ct)) if (await reader.ReadAsync(ct)) { json = reader.GetString(0); until = reader.GetString(1); batch = reader.GetString(2); }
        // The stored snapshot is returned while still within retain_until, or while payload
        // cleanup is still pending.
        if (json is not null && (DateTimeOffset.Parse(until!) > (nowUtc ?? DateTimeOffset.UtcNow) || await HasPendingPayloadsAsync(db, tx, batch!, ct)))
            return JsonSerializer.Deserialize<ManualBatchRecoveryLookup>(json, ManualContactBatchProtocol.Json)!;
        // Otherwise the result is "unknown": "no_retained_record" when no row exists, and
        // "lookup_horizon_unknown" when the row is past its retention.
        return new ManualBatchRecoveryLookup(1, "unknown", clientId, "contact-account",
            json is null ? "no_retained_record" : "lookup_horizon_unknown", null, null, null, null, null, null, null, null, null, Array.Empty<ManualBatchRecoverySlot>(), null, null, null, null);
    }

    /// <summary>
    /// A batch counts as pending while a payload blob still awaits deletion or an upload
    /// reservation is not yet released.
    /// </summary>
    internal static async Task<bool> HasPendingPayloadsAsync(System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx, string id, CancellationToken ct)
    {
        // SELECT 1 WHERE EXISTS returns a row only when a condition holds, so ExecuteScalar gives
        // null otherwise. The blob name and scope are rebuilt here with the same prefixes as
        // BlobName and Scope.
        await using var q = Command(db, tx, "SELECT 1 WHERE EXISTS(SELECT 1 FROM manual_contact_batch_slots s JOIN relay_payload_deletion_receipts r\n" +
 "    ON r.stored_file_name='manual_contact_' || s.transfer_id WHERE s.batch_id=@id AND r.completed_at_utc IS NULL)\n" +
 "    OR EXISTS(SELECT 1 FROM durable_upload_reservations WHERE scope='manual-contact-batch-item:' || @id AND status<>'released');", Text("@id", id));
        if (await q.ExecuteScalarAsync(ct) is not null) return true;
        await using var retained = Command(db, tx, "SELECT snapshot_json FROM manual_contact_batch_lookup WHERE batch_id=@id;", Text("@id", id));
        // Without a retained snapshot there is nothing more to check.
        if (await retained.ExecuteScalarAsync(ct) is not string json) return false;
        var lookup = JsonSerializer.Deserialize<ManualBatchRecoveryLookup>(json, ManualContactBatchProtocol.Json)!;
        // Repeats the deletion check for each transfer id recorded in the snapshot, building names
        // with BlobName. Slots with a null transfer id are skipped.
        foreach (var slot in lookup.Slots.Where(x => x.TransferId is not null))
        {
            await using var pending = Command(db, tx, "SELECT 1 FROM relay_payload_deletion_receipts WHERE stored_file_name=@blob AND completed_at_utc IS NULL;", Text("@blob", BlobName(slot.TransferId!)));
            if (await pending.ExecuteScalarAsync(ct) is not null) return true;
        }
        return false;
    }
}

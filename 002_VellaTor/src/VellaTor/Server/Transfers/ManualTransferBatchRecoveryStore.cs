/*
 * Keeps one recovery record for each owner, sender device and client batch id in
 * manual_batch_sender_recovery, built from the live batch and slot tables. SyncAsync reads a batch
 * and its slots and merges them with any stored snapshot to advance revisions and derive a
 * recovery state. It then upserts, guarded by batch id, fingerprint and revision. LookupAsync
 * serves a stored snapshot while retention lasts or payload deletion is pending, and a placeholder
 * otherwise. HistoryAsync pages records by batch_id, re-syncing each batch under lock when given a
 * transaction, and BackfillAsync runs SyncAsync over every batch.
 */
using System.Security.Cryptography;
using VellaTor.Core.Data;
using VellaTor.Core.Transfers;

namespace VellaTor.Server.Transfers;
internal static class ManualTransferBatchRecoveryStore {
 /// <summary>
 /// Snapshots are written, read and compared as JSON text with these same Web-default options, so
 /// the serialized-equality revision check depends on all paths sharing them.
 /// </summary>
 static readonly System.Text.Json.JsonSerializerOptions Json=new(System.Text.Json.JsonSerializerDefaults.Web);
 internal static async Task<ManualBatchRecoveryHistoryPage> HistoryAsync(System.Data.Common.DbConnection db,
 System.Data.Common.DbTransaction? tx,string owner,int limit,string? cursor,CancellationToken ct=default){
  // Out-of-range page sizes are pulled into 1..100, e.g. 0 becomes 1 and 500 becomes 100.
  limit=Math.Clamp(limit,1,100);
  // The query asks for limit+1 rows; the extra row is never returned and only signals that another
  // page exists.
  var scopes=new List<(string device,string client,string id)>();
  await using(var query=ManualTransferBatchSlotStore.Command(db,tx,
   """
   SELECT sender_device_id,client_batch_id,batch_id FROM manual_batch_sender_recovery
   WHERE owner_user_id=@owner AND (@cursor IS NULL OR batch_id>@cursor) ORDER BY batch_id LIMIT @limit;
   """,
   ManualTransferBatchSlotStore.Text("@owner",owner),
   ("@cursor",(object?)cursor,System.Data.DbType.String),
   ManualTransferBatchSlotStore.Number("@limit",limit+(long)1))){
   await using var reader=await query.ExecuteReaderAsync(ct);
   while(await reader.ReadAsync(ct))scopes.Add((reader.GetString(0),reader.GetString(1),reader.GetString(2)));
  }
  var rows=new List<ManualBatchRecoveryLookup>();
  // The running total starts at 1024 bytes as a reserve beyond the items, and items are admitted
  // only while the total stays within 16777216 bytes (16 MiB).
  var responseBytes=1024;
  // Starts at the incoming cursor, so a page whose items are all not found still resumes past the
  // scopes it walked.
  var lastProcessed=cursor;
  var byteLimitReached=false;
  // Example: limit 2 with three rows fetched processes two scopes and returns the second one's
  // batch_id as the next cursor.
  foreach(var scope in scopes.Take(limit)){
   // Only with a transaction, and only when LockAsync returns true, is the batch expired and
   // re-synced before lookup, so the page reflects expiry as of now.
   if(tx is not null&&await ManualTransferBatchSlotStore.LockAsync(db,tx,scope.id,ct)){
    await ManualTransferBatchSlotStore.ExpireBatchAsync(db,tx,scope.id,DateTimeOffset.UtcNow,deleteTransitPayloads:false,ct:ct);
    await SyncAsync(db,tx,scope.id,ct);
   }
   // Lookup goes by device and client id rather than batch id; results that are not "found" are
   // dropped but still count as processed.
   var item=await LookupAsync(db,tx,owner,scope.device,scope.client,ct);
   if(item.Outcome=="found"){
    item=item with{SenderDeviceId=scope.device};
    // Each item costs its serialized UTF-8 length plus one byte.
    var itemBytes=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(item,Json).Length+1;
    // Count the page's exact bytes, including each existing projection, so
    // enough retained batches can never produce an oversized response.
    if(itemBytes>16777216-responseBytes){
     // If even the first item does not fit, the page could never advance its cursor, so this fails
     // instead of returning an empty page.
     if(rows.Count==0)throw new InvalidOperationException("One retained batch exceeds the bounded history projection.");
     byteLimitReached=true;break;
    }
    responseBytes+=itemBytes;
    rows.Add(item);
   }
   lastProcessed=scope.id;
  }
  // A byte-bounded page resumes after the last batch it processed.
  return new(rows,scopes.Count>limit||byteLimitReached?lastProcessed:null);
 }
 /// <summary>
 /// A missing record and an expired record both yield the placeholder; only the reason differs.
 /// nowUtc lets callers fix the clock for the retention check.
 /// </summary>
 internal static async Task<ManualBatchRecoveryLookup> LookupAsync(System.Data.Common.DbConnection db,
 System.Data.Common.DbTransaction? tx,string owner,string device,string clientId,
 CancellationToken ct=default,DateTimeOffset? nowUtc=null){
  string? snapshot=null,until=null,payloads=null;
  await using(var query=ManualTransferBatchSlotStore.Command(db,tx,
   """
   SELECT snapshot_json,retain_until,payload_names_json FROM manual_batch_sender_recovery
   WHERE owner_user_id=@owner AND sender_device_id=@device AND client_batch_id=@client;
   """,
   ManualTransferBatchSlotStore.Text("@owner",owner),
   ManualTransferBatchSlotStore.Text("@device",device),
   ManualTransferBatchSlotStore.Text("@client",clientId))){
   await using var reader=await query.ExecuteReaderAsync(ct);
   if(await reader.ReadAsync(ct)){
    snapshot=reader.GetString(0);
    until=reader.GetString(1);
    payloads=reader.GetString(2);
   }
  }
  // "lookup_horizon_unknown" covers a record that exists but is past retain_until with no pending
  // payload deletion.
  var reason=snapshot is null?"no_retained_record":"lookup_horizon_unknown";
  // The snapshot stays visible past retain_until while any recorded payload still has an
  // incomplete deletion receipt.
  if(snapshot is not null&&(DateTimeOffset.Parse(until!)>(nowUtc??DateTimeOffset.UtcNow)||
   await HasPendingPayloadsAsync(db,tx,payloads!,ct))){
   var retained=System.Text.Json.JsonSerializer.Deserialize<ManualBatchRecoveryLookup>(snapshot,Json)!;
   // A snapshot without a receiver is completed from the live batch row, matched on owner and
   // device as well as id; if that row is gone it stays null.
   if(retained.ReceiverDeviceId is null&&retained.BatchId is not null){
    await using var receiver=ManualTransferBatchSlotStore.Command(db,tx,
     "SELECT receiver_device_id FROM manual_transfer_batches WHERE id=@batch AND user_id=@owner AND sender_device_id=@device;",
     ManualTransferBatchSlotStore.Text("@batch",retained.BatchId),
     ManualTransferBatchSlotStore.Text("@owner",owner),
     ManualTransferBatchSlotStore.Text("@device",device));
    if(await receiver.ExecuteScalarAsync(ct) is string directedDevice)
     retained=retained with{ReceiverDeviceId=directedDevice};
   }
   return retained;
  }
  return new(1,"unknown",clientId,"own-device",reason,null,null,null,null,null,null,null,null,null,
   Array.Empty<ManualBatchRecoverySlot>(),null,null,null,null);
 }
 // Writes the complete persisted recovery snapshot after an authoritative
 // state transition. Payload blobs are recorded from the batch's stored
 // transfer files; the expiry sweeper still owns physical deletion.
 internal static async Task SyncAsync(System.Data.Common.DbConnection db,System.Data.Common.DbTransaction? tx,
 string batchId,CancellationToken ct=default){
  // All batch columns are buffered before the reader closes, since later commands run on the same
  // connection.
  string?sender=null,device=null,clientId=null,manifestJson=null,manifestIdentity=null,createdAt=null,expiresAt=null,state=null,receiverDevice=null;
  string? committedAt=null;
  int count=0;long recoveryRevision=0;
  await using(var query=ManualTransferBatchSlotStore.Command(db,tx,
   """
   SELECT user_id,sender_device_id,client_batch_id,manifest_json,manifest_identity,created_at_utc,
    expires_at_utc,status,committed_at_utc,item_count,manifest_revision,receiver_device_id
   FROM manual_transfer_batches WHERE id=@id;
   """,ManualTransferBatchSlotStore.Text("@id",batchId))){
   await using var reader=await query.ExecuteReaderAsync(ct);
   // A batch id with no row writes nothing.
   if(!await reader.ReadAsync(ct))return;
   sender=reader.GetString(0);device=reader.GetString(1);clientId=reader.GetString(2);manifestJson=reader.GetString(3);
   manifestIdentity=reader.IsDBNull(4)?"":reader.GetString(4);createdAt=reader.GetString(5);
   expiresAt=reader.GetString(6);state=reader.GetString(7);
   committedAt=reader.IsDBNull(8)?null:reader.GetString(8);count=reader.GetI32(9);recoveryRevision=reader.GetI64(10);
   receiverDevice=reader.IsDBNull(11)?null:reader.GetString(11);
  }
  var original=(ManualTransferBatchManifestItem[]?)null;
  // Malformed manifest JSON leaves original null, which removes the manifest fallbacks below and
  // makes the expiry membership check fail.
  try{original=System.Text.Json.JsonSerializer.Deserialize<ManualTransferBatchManifestItem[]>(manifestJson!,Json);}
  catch(System.Text.Json.JsonException){original=null;}
  var slots=new List<ManualBatchRecoverySlot>();
  var payloads=new HashSet<string>(StringComparer.Ordinal);
  await using(var query=ManualTransferBatchSlotStore.Command(db,tx,
   """
   SELECT s.batch_index,s.transfer_id,t.client_transfer_id,s.file_name,s.size_bytes,s.content_hash,
    s.envelope_digest,s.state,s.state_revision,s.delivery_evidence,s.receipt_verified_at,t.stored_file_name
   FROM manual_transfer_batch_slots s LEFT JOIN manual_transfers t ON t.id=s.transfer_id
   WHERE s.batch_id=@id ORDER BY s.batch_index;
   """,
   ManualTransferBatchSlotStore.Text("@id",batchId))){
   await using var reader=await query.ExecuteReaderAsync(ct);
   while(await reader.ReadAsync(ct)){
    var index=reader.GetI32(0);
    // Manifest items are matched by their Index value, not by array position.
    var original_slot=original?.FirstOrDefault(x=>x is not null&&x.Index==index);
    // Client transfer id and envelope digest fall back to the manifest when the joined transfer or
    // slot column is null.
    slots.Add(new ManualBatchRecoverySlot(index,
     reader.IsDBNull(2)?original_slot?.E2e?.Context.OperationId:reader.GetString(2),
     reader.IsDBNull(1)?null:reader.GetString(1),
     reader.IsDBNull(3)?null:reader.GetString(3),
     reader.IsDBNull(4)?null:reader.GetI64(4),
     reader.IsDBNull(5)?null:reader.GetString(5),
     reader.IsDBNull(6)?original_slot?.EnvelopeDigest:reader.GetString(6),
     reader.GetString(7),reader.GetI64(8),reader.GetString(9),
     reader.IsDBNull(10)?null:reader.GetString(10)));
    // Blank or whitespace stored file names are not recorded as payloads.
    if(!reader.IsDBNull(11)&&!string.IsNullOrWhiteSpace(reader.GetString(11)))payloads.Add(reader.GetString(11));
   }
  }
  // Every original slot must still exist; the row count must equal the batch's item_count.
  if(slots.Count!=count)throw new InvalidOperationException("Recovery must retain every original batch slot.");
  ManualBatchRecoveryLookup? prior_body=null;
  string? prior_payloads=null;
  await using(var query=ManualTransferBatchSlotStore.Command(db,tx,
   "SELECT payload_names_json,snapshot_json FROM manual_batch_sender_recovery WHERE owner_user_id=@owner AND sender_device_id=@sender AND client_batch_id=@client;",
   ManualTransferBatchSlotStore.Text("@owner",sender!),ManualTransferBatchSlotStore.Text("@sender",device!),
   ManualTransferBatchSlotStore.Text("@client",clientId!))){
   await using var reader=await query.ExecuteReaderAsync(ct);
   if(await reader.ReadAsync(ct)){
    prior_payloads=reader.GetString(0);
    prior_body=System.Text.Json.JsonSerializer.Deserialize<ManualBatchRecoveryLookup>(reader.GetString(1),Json);
    // Payload names from the prior record are merged in, so a name once recorded stays in the set
    // across syncs.
    foreach(var payload in System.Text.Json.JsonSerializer.Deserialize<string[]>(prior_payloads!,Json)??[])payloads.Add(payload);
   }
  }
  // The fingerprint is the lowercase hex SHA-256 of a JSON array of a fixed tag, device, client id
  // and the raw manifest JSON; a changed manifest yields a new fingerprint, which the upsert guard
  // then rejects.
  var digest=Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
   System.Text.Json.JsonSerializer.Serialize(new[]{"own-batch-recovery-v1",device,clientId,manifestJson},Json)))).ToLowerInvariant();
  // Retention ends 30 days after expires_at, stored as a round-trip ("O") UTC string.
  var retainUntilKey=DateTimeOffset.Parse(expiresAt!).AddDays(30).UtcDateTime.ToString("O");
  // Past the retention horizon a snapshot is only rewritten while payload deletion is still pending.
  if(DateTimeOffset.Parse(retainUntilKey)<=DateTimeOffset.UtcNow
   &&(prior_payloads is null||!await HasPendingPayloadsAsync(db,tx,prior_payloads,ct)))
   return;
  if(prior_body is not null){
   // Compare-and-advance is what makes the last-writer rule actually last-
   // writer: retry/worker tasks may evaluate old snapshots in either order.
   for(int i=0;i<slots.Count;i++){
    // Slots are compared with the revision field masked; an unchanged slot keeps the prior one, a
    // changed slot gets max(current, prior+1), e.g. prior 4 and current 3 gives 5.
    var prior_slot=prior_body.Slots[i];var current=slots[i]with{StateRevision=prior_slot.StateRevision};
    slots[i]=current==prior_slot
     ?prior_slot:current with{StateRevision=Math.Max(slots[i].StateRevision,prior_slot.StateRevision+1)};
   }
   // The batch revision never drops below what was already stored.
   recoveryRevision=Math.Max(recoveryRevision,prior_body.Revision??0);
  }
  // Expiry is claimed only for a preparing or committed batch past expires_at whose slots still
  // match the original manifest, with at least one expired slot and every other slot delivered
  // with a relay-verified receipt.
  var batchState=state is "preparing" or "committed"
   && DateTimeOffset.Parse(expiresAt!)<=DateTimeOffset.UtcNow
   && HasOriginalExpiryMembership(original,slots,count,clientId!)
   && slots.Any(slot=>slot.State=="expired")
   && slots.All(slot=>slot.State=="expired"
    || (slot.State=="delivered"&&slot.DeliveryEvidence=="relay-verified-receipt"));
  // Full relay-verified delivery wins over expiry; otherwise the raw batch status is used.
  var recoveryState=slots.Count>0&&slots.All(x=>x.State=="delivered"&&x.DeliveryEvidence=="relay-verified-receipt")
   ?"delivered":batchState?"expired":state!;
  var snapshot=new ManualBatchRecoveryLookup(1,"found",clientId,"own-device",null,batchId,manifestIdentity,count,createdAt,
   committedAt,expiresAt,retainUntilKey,recoveryRevision,recoveryState,slots,digest,receiverDevice,device,null);
  // Any change in the serialized snapshot bumps the revision past the prior one, e.g. prior 7
  // becomes at least 8.
  if(prior_body is not null && System.Text.Json.JsonSerializer.Serialize(snapshot,Json)
      !=System.Text.Json.JsonSerializer.Serialize(prior_body,Json))
   snapshot=snapshot with{Revision=Math.Max(recoveryRevision,prior_body.Revision!.Value+1)};
  var receiptVersion=snapshot.Revision!.Value;
  // On conflict the update applies only if batch id and fingerprint match and the stored revision
  // is not newer; otherwise no row is affected and this throws. retain_until and original_count
  // are not rewritten on conflict.
  await using(var query=ManualTransferBatchSlotStore.Command(db,tx,
   """
   INSERT INTO manual_batch_sender_recovery(owner_user_id,sender_device_id,client_batch_id,batch_id,
    immutable_fingerprint,original_count,retain_until,revision,snapshot_json,payload_names_json)
   VALUES(@owner,@sender,@client,@id,@fingerprint,@count,@until,@revision,@json,@payloads)
   ON CONFLICT(owner_user_id,sender_device_id,client_batch_id) DO UPDATE SET
    revision=excluded.revision,snapshot_json=excluded.snapshot_json,payload_names_json=excluded.payload_names_json
   WHERE manual_batch_sender_recovery.batch_id=excluded.batch_id
    AND manual_batch_sender_recovery.immutable_fingerprint=excluded.immutable_fingerprint
    AND manual_batch_sender_recovery.revision<=excluded.revision;
   """,
   ManualTransferBatchSlotStore.Text("@owner",sender!),
   ManualTransferBatchSlotStore.Text("@sender",device!),
   ManualTransferBatchSlotStore.Text("@client",clientId!),
   ManualTransferBatchSlotStore.Text("@id",batchId),
   ManualTransferBatchSlotStore.Text("@fingerprint",digest),
   ManualTransferBatchSlotStore.Number("@count",count),
   ManualTransferBatchSlotStore.Text("@until",retainUntilKey),
   ManualTransferBatchSlotStore.Number("@revision",receiptVersion),
   ManualTransferBatchSlotStore.Text("@json",System.Text.Json.JsonSerializer.Serialize(snapshot,Json)),
   ManualTransferBatchSlotStore.Text("@payloads",System.Text.Json.JsonSerializer.Serialize(payloads,Json))))
   if(await query.ExecuteNonQueryAsync(ct)!=1)throw new InvalidOperationException("Recovery identity cannot change.");
 }
 static bool HasOriginalExpiryMembership(ManualTransferBatchManifestItem[]? original,
 IReadOnlyList<ManualBatchRecoverySlot> slots,int count,string clientBatchId){
  // Only batches of 2 to 100 items whose manifest has exactly one entry per slot can qualify.
  if(count<2||count>100||original is null||original.Length!=count||slots.Count!=count)return false;
  try{for(int i=0;i<count;i++){
   var source=original[i];var slot=slots[i];
   // Each manifest entry must sit at its own index, carry a 64-character hex content hash, and
   // agree with its slot on name, size, hash (case-insensitive) and envelope digest.
   if(source is null||source.Index!=i||slot.Index!=i||string.IsNullOrEmpty(source.FileName)
    ||source.SizeBytes<0||string.IsNullOrEmpty(source.ContentHash)||source.ContentHash.Length!=64
    ||source.ContentHash.Any(character=>!Uri.IsHexDigit(character))||slot.FileName!=source.FileName
    ||slot.SizeBytes!=source.SizeBytes||!string.Equals(slot.ContentHash,source.ContentHash,StringComparison.OrdinalIgnoreCase)
    ||slot.EnvelopeDigest!=source.EnvelopeDigest)return false;
   // End-to-end entries must also name this client batch and index, match the slot's transfer id,
   // and reproduce the stored envelope digest.
   if(source.E2e is not null){
    var context=source.E2e.Context;if(context is null||context.ClientBatchId!=clientBatchId||context.BatchIndex!=i
     ||context.FileName!=source.FileName||slot.ClientTransferId!=context.OperationId
     ||source.E2e.WireLength!=source.SizeBytes||!string.Equals(source.E2e.WireHash,source.ContentHash,StringComparison.OrdinalIgnoreCase)
     ||source.E2e.Digest()!=source.EnvelopeDigest)return false;
   }
  }}catch(Exception e)when(e is ManualTransferE2eException or FormatException or ArgumentException or OverflowException){return false;}
  return true;
 }
 // Backfill durable recovery for batches created before this registry existed.
 internal static async Task BackfillAsync(System.Data.Common.DbConnection db,CancellationToken ct=default){
  var ids=new List<string>();
  // Ids are collected first, closing the reader before SyncAsync issues its own commands; no
  // transaction is used.
  await using(var query=ManualTransferBatchSlotStore.Command(db,null,"SELECT id FROM manual_transfer_batches ORDER BY id;"))
  await using(var reader=await query.ExecuteReaderAsync(ct))while(await reader.ReadAsync(ct))ids.Add(reader.GetString(0));
  foreach(var id in ids)await SyncAsync(db,null,id,ct);
 }
 /// <summary>
 /// True at the first payload name with a deletion receipt not yet completed; names with no receipt
 /// row do not count, and an empty list gives false.
 /// </summary>
 static async Task<bool> HasPendingPayloadsAsync(System.Data.Common.DbConnection db,
 System.Data.Common.DbTransaction? tx,string json,CancellationToken ct){
  foreach(var blob in System.Text.Json.JsonSerializer.Deserialize<string[]>(json,Json)??[]){
   await using var query=ManualTransferBatchSlotStore.Command(db,tx,
    "SELECT 1 FROM relay_payload_deletion_receipts WHERE stored_file_name=@blob AND completed_at_utc IS NULL;",
    ManualTransferBatchSlotStore.Text("@blob",blob));
   if(await query.ExecuteScalarAsync(ct)is not null)return true;
  }
  return false;
 }
}

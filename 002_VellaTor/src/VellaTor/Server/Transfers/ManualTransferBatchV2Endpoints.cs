/*
 * Registers the version-2 manual transfer batch routes. They let a device announce batch support,
 * page through incoming or sent batch manifests, and acknowledge delivered slots. Every route
 * resolves a bearer session first, opens its own database connection and, for per-batch work,
 * calls LockAsync inside a transaction before reading the batch. Incoming listing and
 * acknowledgement require a capability announcement from the last ten minutes, so clients must
 * call the capability route before using them and keep calling it while they do. A process-wide
 * set limits revision-mismatch telemetry to one notice per episode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;
using VellaTor.Core.Transfers;

namespace VellaTor.Server.Transfers;
internal static class ManualTransferBatchV2Endpoints{
 /// <summary>
 /// Works as a set keyed by "owner:device:batchId", and the byte value is never read. A key is
 /// added on the first mismatch response and removed by any later acknowledgement with a different
 /// outcome, so repeated mismatches report once. It is static and lives only in memory, so it is
 /// shared across requests and cleared on restart.
 /// </summary>
 static readonly ConcurrentDictionary<string,byte> MismatchEpisodes=new(StringComparer.Ordinal);
 internal static void Map(WebApplication app,ManualTransferEndpoints.Dependencies dependencies){
  // With the flag off, none of the v2 routes are registered.
  if(!dependencies.manualTransferBatchV2Enabled)return;
  // Stamps both the v1 and v2 batch flags, plus last_seen_utc, with one UTC time in the round-trip
  // "O" format. That format is what HasCapabilityAsync compares against. The update matches only a
  // non-revoked device owned by the session user.
  app.MapPut("/manual-transfer-batches/v2/capability",async Task<IResult>(HttpRequest request)=>{var(session,failure)=await dependencies.RequireBearerSessionAsync(request,dependencies.metadataDbPath);if(failure!=null)return failure;await using var db=ServerDb.Create(dependencies.metadataDbPath);await db.OpenAsync(request.HttpContext.RequestAborted);await using var command=ManualTransferBatchSlotStore.Command(db,null,"UPDATE devices SET manual_transfer_batch_supported=1,manual_transfer_batch_seen_at_utc=@now,\n    manual_transfer_batch_v2_supported=1,manual_transfer_batch_v2_seen_at_utc=@now,last_seen_utc=@now\nWHERE id=@device AND user_id=@owner AND revoked_at_utc IS NULL;",ManualTransferBatchSlotStore.Text("@now",DateTimeOffset.UtcNow.UtcDateTime.ToString("O")),ManualTransferBatchSlotStore.Text("@device",session.DeviceId),ManualTransferBatchSlotStore.Text("@owner",session.UserId));
  // One affected row means the session device matched and its capability is now fresh; zero rows
  // gives device_not_found.
  return await command.ExecuteNonQueryAsync(request.HttpContext.RequestAborted)==1?Results.Ok(new{protocol="manual-transfer-batch-v2",minimumWriteVersion=2,maximumSlots=100}):Results.NotFound(new{error="device_not_found"});
 });
 // Incoming listing is gated on fresh capability inside GetPageAsync; the sent listing below is
 // not.
 app.MapGet("/manual-transfer-batches/v2/incoming", (HttpRequest request,int? limit,string? afterBatchId,string? batchId)=>GetPageAsync(request,dependencies,true,limit,afterBatchId,batchId));
 app.MapGet("/manual-transfer-batches/v2/sent", (HttpRequest request,int? limit,string? afterBatchId,string? batchId)=>GetPageAsync(request,dependencies,false,limit,afterBatchId,batchId));
 // Proofs are checked only when the manifest identity and revision match and the delivered indices
 // are valid: 1 to 100 in-range, strictly increasing values (e.g. [0,2,5] passes, while [2,2] or
 // [3,1] fail). Otherwise AcknowledgeAsync decides the outcome. Receipts must pair one-to-one with
 // the delivered slots in state "available", with matching transfer ids and no repeated index.
 // Early returns skip the commit, so disposing the transaction rolls it back.
 app.MapPost("/manual-transfer-batches/v2/{id}/ack",async Task<IResult>(HttpRequest request,string id,ManualTransferBatchAckV2 payload)=>{var(session,failure)=await dependencies.RequireBearerSessionAsync(request,dependencies.metadataDbPath);if(failure!=null)return failure;if(!ManualTransferBatchEndpoints.IsSafeId(id))return Results.BadRequest(new{error="invalid_batch_id"});var ct=request.HttpContext.RequestAborted;await using var db=ServerDb.Create(dependencies.metadataDbPath);DbTransaction? tx=null;try{await db.OpenAsync(ct);await using var txScope=tx=await db.BeginTransactionAsync(ct);await TransferAccountAuthority.RequireActiveSenderAsync(db,tx,session.UserId,session.DeviceId,ct);if(!await HasCapabilityAsync(db,tx,session.UserId,session.DeviceId,ct))return Results.Conflict(new{error="batch_receiver_capability_required"});if(await ManualTransferBatchSlotStore.LockAsync(db,tx,id,ct)){var current=await ManualTransferBatchSlotStore.ReadAsync(db,tx,id,ct);if(current==null||current.OwnerAccountId!=session.UserId||current.ReceiverDeviceId!=session.DeviceId)return Results.NotFound(new{error="batch_not_found"});if(payload.DeliveredIndices!=null&&payload.ManifestIdentity==current.ManifestIdentity&&payload.ManifestRevision==current.ManifestRevision&&payload.DeliveredIndices.Count is>=1 and<=100&&payload.DeliveredIndices.Select((index,position)=>new{index,position}).All(x=>x.index>=0&&x.index<current.Slots.Count&&(x.position==0||x.index>payload.DeliveredIndices[x.position-1]))){if(payload.DeliveredIndices.Any(index=>current.Slots[index].State=="available"&&current.Slots[index].E2e==null&&current.Slots[index].E2eDigest==null))return Results.Conflict(new{error="manual_e2e_batch_envelope_required"});var required=payload.DeliveredIndices.Select(index=>current.Slots[index]).Where(slot=>slot.State=="available").ToDictionary(slot=>slot.Index);var proofs=payload.Receipts??Array.Empty<ManualTransferBatchReceiptV2>();if(proofs.Count!=required.Count||proofs.Any(proof=>proof==null||!required.TryGetValue(proof.Index,out var slot)||proof.Receipt==null||proof.TransferId!=slot.TransferId)||proofs.Select(proof=>proof.Index).Distinct().Count()!=proofs.Count)return Results.BadRequest(new{error="manual_e2e_receipt_required"});try{foreach(var proof in proofs)await ManualTransferE2eEndpoints.VerifyReceiptAsync(db,tx,request,session,proof.TransferId,proof.Receipt,ct);}catch(ManualTransferE2eException exception){return Results.Conflict(new{error=exception.Code});}}}var ack=await ManualTransferBatchSlotStore.AcknowledgeAsync(db,tx,id,session.UserId,session.DeviceId,payload,DateTimeOffset.UtcNow,ct);await tx.CommitAsync(ct);if(ack==null)return Results.NotFound(new{error="batch_not_found"});var episodeKey=session.UserId+":"+session.DeviceId+":"+id;if(ack.Code=="batch_manifest_revision_mismatch"){if(MismatchEpisodes.TryAdd(episodeKey,0))VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Batch acknowledgement required a refreshed manifest.","transfers",["batch-manifest-revision-mismatch"]);return Results.Json(ack,statusCode:409);}MismatchEpisodes.TryRemove(episodeKey,out _);return ack.Code=="batch_invalid_delivered_indices"?Results.BadRequest(ack):Results.Ok(ack);}catch(TransferAccountUnavailableException){return Results.Unauthorized();}
 });
 }
 /// <summary>
 /// The cutoff is now minus ten minutes, compared as "O"-format strings. These sort chronologically
 /// because the capability route writes that same format. Any returned row counts as capable.
 /// </summary>
 internal static async Task<bool> HasCapabilityAsync(DbConnection db,DbTransaction? tx,string owner,string device,CancellationToken ct){await using var command=ManualTransferBatchSlotStore.Command(db,tx,"SELECT 1 FROM devices WHERE id=@device AND user_id=@owner AND revoked_at_utc IS NULL\n    AND manual_transfer_batch_v2_supported=1 AND manual_transfer_batch_v2_seen_at_utc>=@cutoff;",ManualTransferBatchSlotStore.Text("@device",device),ManualTransferBatchSlotStore.Text("@owner",owner),ManualTransferBatchSlotStore.Text("@cutoff",DateTimeOffset.UtcNow.AddMinutes(-10).UtcDateTime.ToString("O")));return await command.ExecuteScalarAsync(ct)!=null;}
 /// <summary>
 /// The limit defaults to 20 and is clamped to 1..100 (e.g. 500 becomes 100, 0 becomes 1). One
 /// extra id is read to detect another page. For each batch, availability is probed outside the
 /// transaction. The batch is then locked, read, filtered by owner and device, expired if due, and
 /// re-read so the manifest reflects the expiry. A pending legacy notice is reported once and
 /// cleared. Filtered-out batches are skipped, so a page can hold fewer than size manifests.
 /// </summary>
 static async Task<IResult> GetPageAsync(HttpRequest request,ManualTransferEndpoints.Dependencies dependencies,bool incoming,int? limit,string? after,string? batchId){var(session,failure)=await dependencies.RequireBearerSessionAsync(request,dependencies.metadataDbPath);if(failure!=null)return failure;if(after!=null&&!ManualTransferBatchEndpoints.IsSafeId(after)||batchId!=null&&!ManualTransferBatchEndpoints.IsSafeId(batchId))return Results.BadRequest(new{error="invalid_batch_id"});var ct=request.HttpContext.RequestAborted;await using var db=ServerDb.Create(dependencies.metadataDbPath);await db.OpenAsync(ct);if(incoming&&!await HasCapabilityAsync(db,null,session.UserId,session.DeviceId,ct))return Results.Conflict(new{error="batch_receiver_capability_required"});var size=Math.Clamp(limit??20,1,100);var ids=await ReadPageIdsAsync(db,session.UserId,session.DeviceId,incoming,size+1,after,batchId,ct);var manifests=new List<ManualTransferBatchManifestV2>();foreach(var id in ids.Take(size)){await ManualTransferBatchSlotStore.ProbeAvailableAsync(dependencies.metadataDbPath,id,dependencies.stagedBlobStorage,ct);try{await using var tx=await db.BeginTransactionAsync(ct);await TransferAccountAuthority.RequireActiveSenderAsync(db,tx,session.UserId,session.DeviceId,ct);await ManualTransferBatchSlotStore.LockAsync(db,tx,id,ct);var manifest=await ManualTransferBatchSlotStore.ReadAsync(db,tx,id,ct);if(manifest==null||manifest.OwnerAccountId!=session.UserId||(incoming?manifest.ReceiverDeviceId:manifest.SenderDeviceId)!=session.DeviceId)continue;await ManualTransferBatchSlotStore.ExpireBatchAsync(db,tx,id,DateTimeOffset.UtcNow,false,ct);manifest=await ManualTransferBatchSlotStore.ReadAsync(db,tx,id,ct);await using var notice=ManualTransferBatchSlotStore.Command(db,tx,"SELECT legacy_notice_pending FROM manual_transfer_batches WHERE id=@id;",ManualTransferBatchSlotStore.Text("@id",id));if(Convert.ToInt64(await notice.ExecuteScalarAsync(ct))==1){VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("A legacy batch index could not be proven from its original manifest.","transfers",["batch-legacy-slot-unproven"]);await using var reported=ManualTransferBatchSlotStore.Command(db,tx,"UPDATE manual_transfer_batches SET legacy_notice_pending=0 WHERE id=@id;",ManualTransferBatchSlotStore.Text("@id",id));await reported.ExecuteNonQueryAsync(ct);}await tx.CommitAsync(ct);manifests.Add(manifest);}catch(TransferAccountUnavailableException){return Results.Unauthorized();}}
  // When size+1 ids came back, the cursor is the last id on this page (size 20 with 21 ids gives
  // ids[19]), and the client sends it back as afterBatchId. Otherwise the cursor is null.
  return Results.Ok(new ManualTransferBatchPageV2(manifests,ids.Count>size?ids[size-1]:null));}
 internal static async Task<List<string>> ReadPageIdsAsync(DbConnection db,string owner,string device,bool incoming,int count,string? after,string? batchId,CancellationToken ct=default){await using var command=ManualTransferBatchSlotStore.Command(db,null,$"SELECT id FROM manual_transfer_batches\nWHERE user_id=@owner AND {(incoming?"receiver_device_id":"sender_device_id")}=@device\n  {(incoming?"AND committed_at_utc IS NOT NULL AND status IN ('committed','expired')":"")}\n  AND expires_at_utc>=@cutoff AND (@after IS NULL OR id>@after) AND (@batch IS NULL OR id=@batch)\nORDER BY id LIMIT @count;",ManualTransferBatchSlotStore.Text("@owner",owner),ManualTransferBatchSlotStore.Text("@device",device),new("@after",after,DbType.String),new("@batch",batchId,DbType.String),ManualTransferBatchSlotStore.Text("@cutoff",DateTimeOffset.UtcNow.AddDays(-30).UtcDateTime.ToString("O")),ManualTransferBatchSlotStore.Number("@count",count));var ids=new List<string>();await using var reader=await command.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct))ids.Add(reader.GetString(0));return ids;}
}

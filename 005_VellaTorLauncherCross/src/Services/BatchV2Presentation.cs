/*
 * Turns a received v2 batch record into the launcher's display forms: an overall status, a
 * one-line label, per-slot detail text and a history row with one child row per manifest slot.
 * Every path looks up local slot state by the manifest slot's Index. Local errors take precedence
 * over relay slot states, and both are mapped to localized resource keys. Row ids come from
 * HistoryId, which hashes owner relay, account, device, route and batch id.
 */
using System;
using System.IO;
using System.Linq;
using VellaTor.Core.Transfers;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;
namespace VellaTor.Launcher.Cross.Services;
internal static class BatchV2Presentation
{
 /// <summary>
 /// Local changes win, then full receipt (Delivered). Without unavailable slots, pending
 /// confirmations give ConfirmationPending, else Waiting. With unavailable slots, any received item
 /// gives PartiallyReceived, else NotDelivered.
 /// </summary>
 internal static TransferActivityStatus Status(ReceivedBatchRecordV2 batch)=>batch.HasLocalChanges?TransferActivityStatus.Unconfirmed:!batch.FullyReceived?!batch.HasUnavailable?batch.ConfirmationPendingCount>0?TransferActivityStatus.ConfirmationPending:TransferActivityStatus.Waiting:batch.ReceivedCount!=0?TransferActivityStatus.PartiallyReceived:TransferActivityStatus.NotDelivered:TransferActivityStatus.Delivered;
 internal static string Label(ReceivedBatchRecordV2 batch)
 {
  var count=Loc.TF("Batch_ReceivedCount",batch.ReceivedCount,batch.Manifest.OriginalItemCount);
  // Only the first matching condition adds a suffix. When nothing was received, the not-delivered
  // text is placed before the count instead.
  return batch.HasLocalChanges?count+" · "+Loc.T("Transfers_BatchLocalCopyChanged_Title"):batch.ServerHistoryUnavailable?count+" · "+Loc.T("Batch_ConfirmationUnavailable"):batch.ConfirmationPendingCount>0?count+" · "+Loc.T("Batch_SavedConfirmationPending"):batch.HasPendingFiles?count+" · "+Loc.T("Batch_Receiving"):batch.ReceivedCount!=0?count:Loc.T("Batch_NotDelivered")+" · "+count;
 }
 /// <summary>
 /// LocalSlots must have an entry at every manifest slot index or the indexer throws. Numbering is
 /// 1-based, so slot 0 prints as "1.".
 /// </summary>
 internal static string Details(ReceivedBatchRecordV2 batch)=>string.Join(Environment.NewLine,batch.Manifest.Slots.Select(slot=>{var local=batch.LocalSlots[slot.Index];return $"{slot.Index+1}. {slot.FileName??Loc.TF("Batch_UnknownFile",slot.Index+1)} — {Loc.T(local.LocalError=="received_batch_item_changed_locally"?"Transfers_BatchLocalCopyChanged_Title":local.LocalError!=null?"Batch_RetryPending":slot.State switch{"withdrawn"=>"Batch_ReasonWithdrawn","expired"=>"Batch_ReasonExpired","storage_lost"=>"Batch_ReasonStorageLost","legacy_unavailable"=>"Batch_ReasonLegacyUnavailable","delivered"=>"Transfers_Outcome_Delivered",_=>local.MaterializedReceipt?.HasMaterializedProof==true?"Batch_SavedConfirmationPending":"Batch_Receiving"})}";}));
 internal static TransferViewModel Row(ReceivedBatchRecordV2 batch)
 {
  // An unparsable CreatedAtUtc makes Parse throw. Legacy final candidates get no proof file name
  // or hash, and only slots with a materialized receipt contribute receipts to the proof.
  var created=DateTimeOffset.Parse(batch.Manifest.CreatedAtUtc);return new()
  {
   Id=HistoryId(new(batch.RelayBaseUrl,batch.OwnerAccountId,batch.OwnerDeviceId,batch.OwnerGeneration),"own-v2",batch.Manifest.BatchId),BatchReceipt=batch,BatchRemoteId=batch.Manifest.BatchId,BatchHistoryIdentity="own-device:"+batch.Manifest.BatchId,Direction=TransferDirection.Received,
   CreatedAtUtc=created,TimeAgo=LauncherHelpers.FormatTimeAgo(created),DeviceName=batch.Manifest.SenderDeviceName,BatchFolderPath=batch.FinalFolder,BatchFolderProof=new(batch.FinalFolder,batch.LegacyFinalCandidate?null:".vellator-"+batch.PublishToken+".proof",batch.LegacyFinalCandidate?null:"v2:"+ReceivedBatchV2Store.Hash(batch.OwnerAccountId+"\n"+batch.RelayBaseUrl+"\n"+batch.OwnerDeviceId+"\n"+batch.PublishToken),batch.LocalSlots.Where(slot=>slot.MaterializedReceipt!=null).Select(slot=>slot.MaterializedReceipt!).ToArray()),
   BatchFolderPublicationProven=batch.Published&&batch.LocalSlots.Any(slot=>slot.MaterializedReceipt?.HasMaterializedProof==true),Children=batch.Manifest.Slots.Select(slot=>
   {
    // A slot without a transfer id falls back to "batch-child:{batchId}:{index}". LocalPath is set
    // only when proof exists and the file is still on disk; a materialized file that has since
    // vanished sets LocalFileMissing. A proven item counts as Delivered only if its ack is
    // Confirmed and the relay slot is "delivered".
    var local=batch.LocalSlots[slot.Index];var receipt=local.MaterializedReceipt;return new TransferViewModel{Id=slot.TransferId??"batch-child:"+batch.Manifest.BatchId+":"+slot.Index,
    Direction=TransferDirection.Received,CreatedAtUtc=created,FileName=slot.FileName??Loc.TF("Batch_UnknownFile",slot.Index+1),SizeBytes=slot.SizeBytes,SizeText=slot.SizeBytes is{} size?LauncherHelpers.FormatSize(size):"",NoteText=receipt?.NoteText??slot.NoteText,LocalPath=receipt?.HasMaterializedProof==true&&File.Exists(receipt.LocalPath)?receipt.LocalPath:null,LocalFileMissing=receipt?.Materialized==true&&!File.Exists(receipt.LocalPath),
    BatchStatus=local.LocalError=="received_batch_item_changed_locally"?TransferActivityStatus.Unconfirmed:receipt?.HasMaterializedProof==true?receipt.Ack==ReceivedTransferAckState.Confirmed&&slot.State=="delivered"?TransferActivityStatus.Delivered:TransferActivityStatus.ConfirmationPending:ManualTransferBatchV2.IsUnavailable(slot.State)?TransferActivityStatus.Cancelled:TransferActivityStatus.Waiting
   };}).ToArray()
  };
 }
 /// <summary>
 /// Relay and account are uppercased but the device id is not. A null relay or account adds an
 /// empty segment, and the fixed "received" segment keeps these ids apart from other directions.
 /// </summary>
 internal static string HistoryId(TransferOperationContext context,string route,string batchId)=>"batch:"+ReceivedBatchV2Store.Hash(context.OwnerRelay?.ToUpperInvariant()+"\n"+context.OwnerAccountId?.ToUpperInvariant()+"\n"+context.DeviceId+"\nreceived\n"+route+"\n"+batchId);
}

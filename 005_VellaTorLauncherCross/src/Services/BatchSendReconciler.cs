/*
 * Reconciles a pending batch send with the relay's recovery lookup and returns an updated copy of
 * the operation, never mutating it in place. Apply checks the lookup's scope and immutable
 * membership first, then merges each item with its slot by index, derives the batch phase and
 * copies timestamps. AdmissionExpiry supplies the expiry, falling back to the stored value. A
 * revision older than the operation's current one leaves the operation unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using VellaTor.Core.Transfers; using VellaTor.Launcher.Cross.State;
namespace VellaTor.Launcher.Cross.Services;
internal static partial class BatchSendReconciler
{
 /// <summary>
 /// Folds a relay recovery lookup into a pending batch send. Any scope or membership mismatch
 /// throws rather than partially updating the operation.
 /// </summary>
 /// <summary>
 /// The relay's admission expiry for the batch when it reports a readable one; otherwise the
 /// expiry the operation already carries.
 /// </summary>
 private static DateTimeOffset? AdmissionExpiry(BatchSendOperationSnapshot operation,ManualBatchRecoveryLookup lookup)
  =>lookup.ExpiresAtUtc is{} expires&&DateTimeOffset.TryParse(expires,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind,out var expiresAt)?expiresAt:operation.AdmissionExpiresAtUtc;

 /// <summary>
 /// All validation happens before any item is rebuilt, so a throw never leaves a half-merged copy;
 /// callers get either the original, a fully merged record, or an exception.
 /// </summary>
 internal static BatchSendOperationSnapshot Apply(BatchSendOperationSnapshot operation,ManualBatchRecoveryLookup lookup)
 {
  if(lookup==null||lookup.Slots==null||lookup.Slots.Any(slot=>slot==null))throw new InvalidDataException("Invalid lookup membership.");
  if(lookup.LookupVersion!=1||lookup.ClientBatchId!=operation.ClientBatchId||lookup.Route!=operation.RouteKind)throw new InvalidDataException("Lookup scope mismatch.");
  // An "unknown" outcome returns before the membership checks, using the relay's reason or
  // "outcome_unknown" as the error code.
  if(lookup.Outcome=="unknown")return operation with{Phase="OutcomeUnknown",LastErrorCode=lookup.Reason??"outcome_unknown"};
  // The identity is lowercased before being compared with and stored on the operation, so later
  // lookups are compared against the same casing.
  var manifestIdentity=lookup.ManifestIdentity?.ToLowerInvariant();
  // The distinct-index check also guarantees that SingleOrDefault below cannot see two slots with
  // one index. A batch id or manifest identity already on the operation must match; an unset one
  // accepts whatever the relay reports.
  if(lookup.Outcome=="found"&&lookup.BatchId!=null&&lookup.OriginalItemCount==operation.Items.Count&&lookup.Slots.Count==operation.Items.Count&&lookup.Slots.Select(slot=>slot.Index).Distinct().Count()==operation.Items.Count&&(operation.RemoteBatchId==null||operation.RemoteBatchId==lookup.BatchId)&&(operation.ManifestIdentity==null||operation.ManifestIdentity==manifestIdentity)){}else throw new InvalidDataException("Lookup immutable membership mismatch.");
  // This is a stale-read guard, applied only when both revisions exist: a fetched revision of 3
  // against a current 5 returns the operation as is.
  if(operation.RemoteRevision is{} current&&lookup.Revision is{} fetched&&fetched<current)return operation;
  var items=new List<BatchSendItem>();
  // Client transfer id, size and hash are compared only when the relay reports them, but the
  // envelope digest must always match, including when both are null.
  foreach(var item in operation.Items){var remote=lookup.Slots.SingleOrDefault(slot=>slot.Index==item.Index)??throw new InvalidDataException("Missing original slot.");if(remote.ClientTransferId!=null&&remote.ClientTransferId!=item.ClientTransferId||remote.EnvelopeDigest!=item.EnvelopeDigest||remote.SizeBytes!=null&&remote.SizeBytes!=item.WireLength||remote.ContentHash!=null&&remote.ContentHash!=item.WireHash)throw new InvalidDataException("Lookup item mismatch.");
    if(remote.StateRevision<item.RemoteStateRevision){items.Add(item);continue;}
    var alreadyDelivered=remote.State=="delivered"&&remote.DeliveryEvidence=="relay-verified-receipt";
    // A locally verified delivery is never downgraded by a later lookup.
    if(item.SlotState=="delivered"&&item.DeliveryEvidence=="relay-verified-receipt"){items.Add(item);continue;}
    // Relay "reserved" gives UploadState "missing" and SlotState "reserved"; relay "delivered"
    // without a verified receipt gives "uploaded" and "confirmation_pending".
    items.Add(item with{RemoteTransferId=remote.TransferId??item.RemoteTransferId,UploadState=remote.State is "reserved" or "missing"?"missing":"uploaded",SlotState=alreadyDelivered?"delivered":remote.State=="delivered"?"confirmation_pending":remote.State,DeliveryEvidence=remote.DeliveryEvidence,RemoteStateRevision=remote.StateRevision});}
  // "Delivered" requires every item to hold a verified receipt, and with zero items All is true.
  // Otherwise the relay batch state is mapped, and unrecognised states become "OutcomeUnknown".
  var phase=items.All(item=>item.SlotState=="delivered"&&item.DeliveryEvidence=="relay-verified-receipt")?"Delivered":lookup.State switch{"preparing"=>"Prepared","committed"=>"WaitingForDevice","offered"=>"WaitingForAccept","receiving" or "accepted"=>"Receiving","cancelled"=>"Cancelled","declined"=>"Declined","withdrawn" or "recalled"=>"Recalled","expired"=>"Expired","revoked" or "invalidated"=>"Revoked",_=>"OutcomeUnknown"};
  // CommitConfirmedAtUtc is kept once set. Unparsable retain dates fall back to the stored value.
  // Any phase other than OutcomeUnknown clears LastErrorCode.
  var updated=operation with{Items=items,Phase=phase,RemoteBatchId=lookup.BatchId,ManifestIdentity=manifestIdentity??operation.ManifestIdentity,RemoteRevision=lookup.Revision,AdmissionExpiresAtUtc=AdmissionExpiry(operation,lookup),CommitConfirmedAtUtc=operation.CommitConfirmedAtUtc??(lookup.CommittedAtUtc is{} committed&&DateTimeOffset.TryParse(committed,out var committedAt)?committedAt:null),LookupRetainUntilUtc=lookup.RetainUntilUtc is{} retain&&DateTimeOffset.TryParse(retain,out var retainUntil)?retainUntil:operation.LookupRetainUntilUtc,LastErrorCode=phase=="OutcomeUnknown"?"outcome_unknown":null,ReceiverKeyStoreBlocked=phase=="WaitingForDevice"&&operation.RouteKind=="own-device"&&lookup.ReceiverKeyStoreBlocked==true};
  // A terminal phase restamps the time on every apply, and a non-terminal one clears it.
  return updated with{TerminalObservedAtUtc=phase is "Delivered" or "Cancelled" or "Declined" or "Recalled" or "Expired" or "Revoked"?DateTimeOffset.UtcNow:null};
 }
}

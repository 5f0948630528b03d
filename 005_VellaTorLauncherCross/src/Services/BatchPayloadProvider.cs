/*
 * Fingerprints, prepares, recovers, rechecks and releases the local wire payloads of a batch send.
 * It works through the own-device client, or through the contact-batch client when one is
 * supplied. Preparation hashes each source file and pins the sender and recipient key sets from a
 * preflight. It then builds and verifies one payload per item and finally produces the create body
 * in phase Prepared. Recovery rebuilds that state from locally stored sent records and must
 * reproduce the stored fingerprint and selection identity. Every step passes the updated snapshot
 * through the caller's checkpoint delegate and continues with the value it returns.
 */
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;
namespace VellaTor.Launcher.Cross.Services;
internal sealed class BatchPayloadProvider : IBatchPayloadProvider
{
  /// <summary>
  /// A null _contact selects own-device mode in every method below; _own is still used in both
  /// modes for CheckCurrent, the relay and the device id.
  /// </summary>
  private readonly ManualTransferE2eClient _own; private readonly ManualContactBatchE2eClient? _contact; private readonly ManualTransferControl _control;
  internal BatchPayloadProvider(ManualTransferE2eClient own, ManualTransferControl control, ManualContactBatchE2eClient? contact = null) { _own=own; _control=control; _contact=contact; }
  // Source links are refused even when their target metadata still matches.
  internal static bool SourceUnchanged(string path,long length,long stamp) => !DesktopFileSelectionValidator.IsLink(path) && SourceUnchanged(new FileInfo(path),length,stamp);
  /// <summary>
  /// Requires an exact match of both byte length and last-write ticks, so a rewrite that keeps the
  /// length but touches the file still counts as changed.
  /// </summary>
  private static bool SourceUnchanged(FileInfo file,long length,long stamp) => file.Length == length && file.LastWriteTimeUtc.Ticks == stamp;
  /// <summary>
  /// Checkpoints in order: after fingerprinting, after pinning the preflight keys, after each
  /// prepared item, and finally in CompletePreparedAsync. Each later step works on the snapshot the
  /// checkpoint returned.
  /// </summary>
  public async Task<BatchSendOperationSnapshot> PrepareAsync(BatchSendOperationSnapshot operation, string? note, BatchSendLimits limits, Func<BatchSendOperationSnapshot,BatchSendOperationSnapshot> checkpoint, CancellationToken ct) {
    var items = new List<BatchSendItem>(); long total=0;
    // Each item is checked for link, length and stamp before its content is read, and the client
    // is rechecked once per item.
    foreach (var planned in operation.Items) { ct.ThrowIfCancellationRequested(); _own.CheckCurrent(ct); if (DesktopFileSelectionValidator.IsLink(planned.SourcePath)) throw new IOException("Source link refused."); var file=new FileInfo(planned.SourcePath); if (!SourceUnchanged(file,planned.LogicalLength,planned.SourceStamp)) throw new IOException("Source changed before preparation.");
      // Streams the file through SHA-256 and stores the digest as lowercase hex, which later
      // becomes the item's LogicalHash.
      await using (var stream = TransferFileAccess.OpenSequentialRead(planned.SourcePath)) { string hash=Convert.ToHexString(await SHA256.HashDataAsync(stream,ct)).ToLowerInvariant();
      // Rechecks after hashing. The stream position must equal the planned length to prove the
      // whole file was read. A fresh FileInfo must still show the planned size and stamp, so a
      // write during hashing fails the item.
      var after=new FileInfo(planned.SourcePath); if (stream.Length!=planned.LogicalLength || stream.Position!=planned.LogicalLength || after.Length!=file.Length || after.LastWriteTimeUtc.Ticks!=planned.SourceStamp) throw new IOException("Source changed during fingerprinting.");
      // Per-item wire size is validated before it is added. The checked addition throws
      // OverflowException rather than wrapping if the total overflows a long.
      ManualTransferBatchLimits.ValidateWire(planned.LogicalLength,limits.MaxItemWireBytes); total=checked(total+ManualTransferBatchLimits.WireLength(planned.LogicalLength)); items.Add(planned with { LogicalHash=hash }); }
    }
    // Limits are applied only after every item is hashed. The effective batch cap is the smaller
    // of the configured limit and 5368709120; with a configured 10000000000 the cap stays
    // 5368709120.
    if (operation.Items.Count>limits.MaxItems || total>Math.Min(limits.MaxBatchWireBytes,5368709120)) throw new ManualTransferE2eException("batch_limit_exceeded");
    // The fingerprint covers the hashed items plus the note. Recovery has no stored note, so it
    // must recompute this value from the notes found in the local records.
    var fingerprint=SendOperationFingerprint.Compute((operation with { Items=items }).TypedOperation(note));
    operation=checkpoint(operation with { Items=items, Phase="Fingerprinted", Fingerprint=fingerprint, WireTotal=total });
    // Outbox references are registered before any payload exists, matching the per-item releases
    // done by ReleaseAsync.
    foreach (var item in operation.Items) if (_contact is null) _own.RegisterBatchOutboxReference(item.ClientTransferId,operation.ClientBatchId); else _contact.RegisterBatchOutboxReference(item.ClientTransferId,operation.ClientBatchId);
    ContactBatchSelection? contactSelection=null;
    if (_contact is not null) {
      // Contact preflight is requested with AdminAdmitted trust and must name the destination as
      // recipient.
      var preflight=await _contact.GetPreflightAsync(_control,operation.Destination.Id,SenderTrust.AdminAdmitted,ct); if (preflight.RecipientUserId!=operation.Destination.Id) throw new ManualTransferE2eException("batch_contact_not_ready");
      // Holds the operation's creation time in Unix seconds. It becomes the selection's created
      // time, and expiry is this plus 604800: created at 1700000000 gives expires 1700604800.
      var expires=operation.CreatedAtUtc.ToUnixTimeSeconds();
      // Selection version 2 binds relay, batch id, both key sets and epochs, a SHA-256 of the
      // decoded recipient receive key, the permission generation, the time window and each item's
      // index, id, name and wire length.
      contactSelection=new(2,_own.Relay,operation.ClientBatchId,preflight.Sender.ParticipantId,preflight.Sender.KeySetId,preflight.Sender.KeySetHash,preflight.Sender.Epoch,preflight.Recipient.ParticipantId,preflight.Recipient.KeySetId,preflight.Recipient.KeySetHash,preflight.Recipient.Epoch,ManualTransferE2eProtocol.Hex(SHA256.HashData(Convert.FromBase64String(preflight.Recipient.ReceivePublicKey))),preflight.RelationshipPermissionGeneration,expires,checked(expires+604800),operation.Items.Count,operation.Items.Select(item=>new ContactBatchSelectionItem(item.Index,item.ClientTransferId,item.LogicalFileName,ManualTransferBatchLimits.WireLength(item.LogicalLength))).ToArray());
      // Pins both root key hashes and epochs and sets the first admission expiry from the
      // selection. Later per-item expiries can only lower it.
      operation=checkpoint(operation with { SelectionIdentity=contactSelection.Identity(),SenderRootHash=preflight.Sender.KeySetHash,SenderRootEpoch=preflight.Sender.Epoch,RecipientRootHash=preflight.Recipient.KeySetHash,RecipientRootEpoch=preflight.Recipient.Epoch,AdmissionExpiresAtUtc=DateTimeOffset.FromUnixTimeSeconds(contactSelection.ExpiresAt) });
    } else {
      var preflight=await _own.GetPreflightAsync(_control,operation.Destination.Id,ct);
      // In own mode the selection identity is SHA-256 over the fingerprint, batch id and every
      // client transfer id joined by newlines. The recipient device key revision, possibly null,
      // is pinned as well.
      operation=checkpoint(operation with { SelectionIdentity=ManualTransferE2eProtocol.Hex(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(operation.Fingerprint+"\n"+operation.ClientBatchId+"\n"+string.Join("\n",operation.Items.Select(item=>item.ClientTransferId))))),SenderRootHash=preflight.Sender.KeySetHash,SenderRootEpoch=preflight.Sender.Epoch,RecipientRootHash=preflight.Recipient.KeySetHash,RecipientRootEpoch=preflight.Recipient.Epoch,RecipientDeviceRevision=preflight.Device?.KeyRevision });
    }
    // Iterates a copy because operation is replaced by each checkpoint inside the loop.
    foreach (var planned in operation.Items.ToArray()) {
      ct.ThrowIfCancellationRequested(); BatchSendItem prepared; DateTimeOffset itemExpires;
      // Each contact item gets its context from the shared selection plus its index and this
      // device's id. The envelope JSON, admission digest, wire length and wire hash are then
      // recorded on the item.
      if (_contact is not null) { var envelope=await _contact.PrepareBatchItemAsync(_control,planned.SourcePath,ManualContactBatchContext.FromSelection(contactSelection!,planned.Index,_own.DeviceId),planned.LogicalLength,planned.LogicalHash!,note,ct); prepared=planned with { PreparedPayloadRef=envelope.WirePath, Envelope=JsonSerializer.SerializeToElement(envelope.Envelope,ManualContactBatchProtocol.Json), EnvelopeDigest=envelope.Envelope.Admission.Digest(), WireLength=envelope.Envelope.Admission.WireLength, WireHash=envelope.Envelope.Admission.WireHash }; itemExpires=DateTimeOffset.FromUnixTimeSeconds(envelope.Envelope.Admission.Context.ExpiresAt); }
      else { var envelope=await _own.PrepareBatchItemAsync(_control,planned.SourcePath,planned.LogicalFileName,planned.ClientTransferId,operation.Destination.Id,note,operation.ClientBatchId,planned.Index,planned.LogicalLength,planned.LogicalHash!,ct); prepared=planned with { PreparedPayloadRef=envelope.WirePath, Envelope=JsonSerializer.SerializeToElement(envelope.Envelope,ManualTransferE2eProtocol.Json), EnvelopeDigest=envelope.Envelope.Admission.Digest(), WireLength=envelope.Envelope.Admission.WireLength, WireHash=envelope.Envelope.Admission.WireHash }; itemExpires=DateTimeOffset.FromUnixTimeSeconds(envelope.Envelope.Admission.Context.ExpiresAt); }
      // The payload file is verified before the item is checkpointed. AdmissionExpiresAtUtc keeps
      // the earliest expiry: current 10:00 and item 09:00 gives 09:00, and item 11:00 keeps 10:00.
      await VerifyWireAsync(prepared,ct); operation=checkpoint(operation with { Items=operation.Items.Select(item=>item.Index==planned.Index?prepared:item).ToArray(), AdmissionExpiresAtUtc=operation.AdmissionExpiresAtUtc is {} current && current<itemExpires ? current : itemExpires });
    }
    return await CompletePreparedAsync(operation,contactSelection,checkpoint,ct);
  }
  /// <summary>
  /// Shared by fresh preparation and recovery; builds the create body, revalidates keys and marks
  /// the snapshot Prepared.
  /// </summary>
  private async Task<BatchSendOperationSnapshot> CompletePreparedAsync(BatchSendOperationSnapshot operation, ContactBatchSelection? selection, Func<BatchSendOperationSnapshot,BatchSendOperationSnapshot> checkpoint, CancellationToken ct) {
    string? manifest=null; JsonElement body;
    if (_contact is not null) {
      // Contact envelopes are read back from the JSON stored on each item, so every item must
      // already carry an Envelope.
      var envelopes=operation.Items.Select(item=>JsonSerializer.Deserialize<ManualContactBatchEnvelope>(item.Envelope!.Value,ManualContactBatchProtocol.Json)!).ToArray();
      // The manifest identity is the digest of the admission created over the selection and all
      // envelopes; validation later compares it with the stored create body.
      var admission=await _contact.CreateAdmissionAsync(selection!,envelopes,ct); var create=new ManualContactBatchCreate(operation.ClientBatchId,operation.Destination.Id,selection!,admission,envelopes); ManualTransferBatchLimits.SerializeCreate(create); body=JsonSerializer.SerializeToElement(create,ManualContactBatchProtocol.Json); manifest=admission.Digest();
    } else {
      // In the own-mode body, sizeBytes and contentHash carry the wire length and wire hash, not
      // the logical ones. The operation id doubles as the idempotency key.
      body=JsonSerializer.SerializeToElement(new { clientBatchId=operation.ClientBatchId,receiverDeviceId=operation.Destination.Id,itemCount=operation.Items.Count,items=operation.Items.Select(item=>new { index=item.Index,fileName=item.LogicalFileName,sizeBytes=item.WireLength,contentHash=item.WireHash,e2e=JsonSerializer.Deserialize<ManualTransferKeyEnvelope>(item.Envelope!.Value,ManualTransferE2eProtocol.Json)!.Admission,envelopeDigest=item.EnvelopeDigest }).ToArray(),senderDeviceId=_own.DeviceId,idempotencyKey=operation.OperationId },ManualTransferE2eProtocol.Json);
      // The serialized own-mode body is limited to 1048576 UTF-8 bytes.
      if (JsonSerializer.SerializeToUtf8Bytes(body).Length>1048576) throw new InvalidDataException("Create metadata limit exceeded.");
    }
    // Keys and permissions are rechecked before the phase changes, so a rotation during
    // preparation stops here.
    await ValidateForMutationAsync(operation,ct);
    // Depends on AdmissionExpiresAtUtc having been set by the item loops; lookup retention runs 30
    // days past the earliest admission expiry.
    return checkpoint(operation with { Phase="Prepared", CreateBody=body, ManifestIdentity=manifest, LookupRetainUntilUtc=operation.AdmissionExpiresAtUtc!.Value.AddDays(30) });
  }
  /// <summary>
  /// Returns null when the snapshot lacks a fingerprint, a selection identity, any logical hash, or
  /// a matching local record. A record that exists but is bound to different values throws instead.
  /// </summary>
  public async Task<BatchSendOperationSnapshot> RecoverPreparedAsync(BatchSendOperationSnapshot operation, Func<BatchSendOperationSnapshot,BatchSendOperationSnapshot> checkpoint, CancellationToken ct) {
    if (operation.Fingerprint is null || operation.SelectionIdentity is null || operation.Items.Any(item=>item.LogicalHash is null)) return null!;
    // note and presenceKnown carry the first item's note so every later item can be compared with
    // it.
    var copies=new List<BatchSendItem>(); string? note=null; var presenceKnown=false; ContactBatchSelection? selection=null;
    foreach (var planned in operation.Items) {
      ct.ThrowIfCancellationRequested(); _own.CheckCurrent(ct); BatchSendItem copy; string? itemNote; long itemExpiresAt;
      if (_contact is null) {
        // The local record must match the planned logical length and hash, otherwise recovery is
        // abandoned with null.
        var prepared=_own.LocalSent(planned.ClientTransferId); if (prepared is null || prepared.Logical.Length!=planned.LogicalLength || prepared.Logical.Hash!=planned.LogicalHash) return null!;
        var admission=prepared.Envelope.Admission.Context;
        // Own-mode records must be bound to this batch, index, transfer id, file name and the
        // pinned root hashes and epochs.
        if (admission.ClientBatchId!=operation.ClientBatchId || admission.BatchIndex!=planned.Index || admission.OperationId!=planned.ClientTransferId || admission.FileName!=planned.LogicalFileName || admission.SenderKeyHash!=operation.SenderRootHash || admission.ReceiverKeyHash!=operation.RecipientRootHash || admission.SenderEpoch!=operation.SenderRootEpoch || admission.ReceiverEpoch!=operation.RecipientRootEpoch) throw new InvalidDataException("Recovered item binding mismatch.");
        var payload=await _own.LoadPreparedBatchItemForResumeAsync(_control,planned.ClientTransferId,planned.LogicalFileName,operation.Destination.Id,prepared.Logical.Note,operation.ClientBatchId,planned.Index,planned.LogicalLength,planned.LogicalHash,ct);
        copy=planned with { PreparedPayloadRef=payload.WirePath, Envelope=JsonSerializer.SerializeToElement(payload.Envelope,ManualTransferE2eProtocol.Json), EnvelopeDigest=payload.Envelope.Admission.Digest(), WireLength=payload.Envelope.Admission.WireLength, WireHash=payload.Envelope.Admission.WireHash }; itemNote=payload.Logical.Note; itemExpiresAt=admission.ExpiresAt;
      }
      else {
        var prepared=_contact.LocalSent(planned.ClientTransferId); if (prepared is null || prepared.Logical.Length!=planned.LogicalLength || prepared.Logical.Hash!=planned.LogicalHash) return null!;
        var admission=prepared.Envelope.Admission.Context;
        // Contact records are also checked for batch count and selection identity.
        if (admission.ClientBatchId!=operation.ClientBatchId || admission.BatchIndex!=planned.Index || admission.BatchCount!=operation.Items.Count || admission.OperationId!=planned.ClientTransferId || admission.FileName!=planned.LogicalFileName || admission.SelectionIdentity!=operation.SelectionIdentity || admission.SenderKeyHash!=operation.SenderRootHash || admission.ReceiverKeyHash!=operation.RecipientRootHash || admission.SenderEpoch!=operation.SenderRootEpoch || admission.ReceiverEpoch!=operation.RecipientRootEpoch) throw new InvalidDataException("Recovered item binding mismatch.");
        // The selection is rebuilt once, from the first item's admission context, and reused for
        // all later items.
        selection ??= new ContactBatchSelection(2,admission.Relay,admission.ClientBatchId,admission.SenderAccount,admission.SenderKeyId,admission.SenderKeyHash,admission.SenderEpoch,admission.ReceiverAccount,admission.ReceiverKeyId,admission.ReceiverKeyHash,admission.ReceiverEpoch,admission.ReceiverPublicHash,admission.RelationshipPermissionGeneration,admission.CreatedAt,admission.ExpiresAt,operation.Items.Count,operation.Items.Select(planned=>new ContactBatchSelectionItem(planned.Index,planned.ClientTransferId,planned.LogicalFileName,ManualTransferBatchLimits.WireLength(planned.LogicalLength))).ToArray());
        // Rebuilding must reproduce the identity pinned during preparation, which guards the
        // created and expiry times taken from the record.
        if (selection.Identity()!=operation.SelectionIdentity) throw new InvalidDataException("Recovered selection mismatch.");
        var payload=await _contact.LoadPreparedBatchItemForResumeAsync(_control,ManualContactBatchContext.FromSelection(selection,planned.Index,_own.DeviceId),planned.LogicalLength,planned.LogicalHash,prepared.Logical.Note,ct);
        copy=planned with { PreparedPayloadRef=payload.WirePath, Envelope=JsonSerializer.SerializeToElement(payload.Envelope,ManualContactBatchProtocol.Json), EnvelopeDigest=payload.Envelope.Admission.Digest(), WireLength=payload.Envelope.Admission.WireLength, WireHash=payload.Envelope.Admission.WireHash }; itemNote=payload.Logical.Note; itemExpiresAt=admission.ExpiresAt;
      }
      // Parsed as (presenceKnown and note differs) or (note presence differs from NotePresence).
      // Every item must carry the same note, and its presence must match the snapshot.
      if (presenceKnown && note!=itemNote || (operation.NotePresence!=(itemNote is not null))) throw new InvalidDataException("Recovered note mismatch."); note=itemNote; presenceKnown=true;
      await VerifyWireAsync(copy,ct); copies.Add(copy); var itemExpires=DateTimeOffset.FromUnixTimeSeconds(itemExpiresAt);
      // Same per-item checkpoint and earliest-expiry rule as in preparation.
      operation=checkpoint(operation with { Items=operation.Items.Select(item=>item.Index==planned.Index?copy:item).ToArray(), AdmissionExpiresAtUtc=operation.AdmissionExpiresAtUtc is {} current && current<itemExpires ? current : itemExpires });
    }
    // With the recovered note the fingerprint must equal the stored one, confirming the batch
    // contents and note are unchanged.
    if (SendOperationFingerprint.Compute(operation.TypedOperation(note))!=operation.Fingerprint) throw new InvalidDataException("Recovered fingerprint mismatch.");
    // WireTotal is recomputed from the recovered items and is saved by the checkpoint in
    // CompletePreparedAsync.
    operation=operation with { WireTotal=copies.Sum(item=>item.WireLength!.Value) };
    return await CompletePreparedAsync(operation,selection,checkpoint,ct);
  }
  public async Task ValidateForMutationAsync(BatchSendOperationSnapshot operation, CancellationToken ct) {
    _own.CheckCurrent(ct);
    // Admission expiring exactly now already counts as expired.
    if (operation.AdmissionExpiresAtUtc is {} expires && expires<=DateTimeOffset.UtcNow) throw new ManualTransferE2eException("batch_admission_expired");
    if (_contact is not null) {
      // An admitted binding is looked up only once a manifest identity exists.
      var admitted=operation.ManifestIdentity is {} manifest ? await _contact.TryGetAdmittedBindingAsync(_control,operation.Destination.Id,operation.ClientBatchId,manifest,ct) : null;
      // Once a remote batch id is known, a missing binding cannot be resolved by preflight, so the
      // call fails.
      if (admitted is null && operation.RemoteBatchId is not null) throw new ManualTransferE2eException("contact_batch_admitted_binding_unknown");
      // An admitted binding requires a stored create body whose admission digest still equals the
      // manifest identity.
      if (admitted is not null && (operation.CreateBody is not {} create || JsonSerializer.Deserialize<ManualContactBatchCreate>(create,ManualContactBatchProtocol.Json) is not {} createModel || createModel.Admission.Digest()!=operation.ManifestIdentity)) throw new ManualTransferE2eException("contact_batch_admitted_binding_invalid");
      if (admitted is not null && operation.RemoteBatchId is not null && admitted.BatchId!=operation.RemoteBatchId) throw new ManualTransferE2eException("contact_batch_admitted_binding_invalid");
      // Preflight runs only without an admitted binding, using the default SenderTrust value.
      var preflight=admitted is null ? await _contact.GetPreflightAsync(_control,operation.Destination.Id,default(SenderTrust),ct) : null;
      var sender=admitted?.Sender ?? preflight!.Sender; var recipient=admitted?.Recipient ?? preflight!.Recipient; var generation=admitted?.RelationshipPermissionGeneration ?? preflight!.RelationshipPermissionGeneration;
      // Recipient, both key hashes and epochs, the selection identity when admitted, and the
      // permission generation of every enveloped item must all equal the pinned values.
      if ((admitted?.RecipientUserId ?? preflight!.RecipientUserId)!=operation.Destination.Id || sender.KeySetHash!=operation.SenderRootHash || sender.Epoch!=operation.SenderRootEpoch || recipient.KeySetHash!=operation.RecipientRootHash || recipient.Epoch!=operation.RecipientRootEpoch || (admitted is not null && admitted.SelectionIdentity!=operation.SelectionIdentity) || operation.Items.Where(item=>item.Envelope is not null).Any(item=>JsonSerializer.Deserialize<ManualContactBatchEnvelope>(item.Envelope!.Value,ManualContactBatchProtocol.Json)!.Admission.Context.RelationshipPermissionGeneration!=generation)) throw new ManualTransferE2eException("batch_key_or_permission_changed");
    } else {
      var lookup=await _own.GetOwnBatchAdmittedBindingAsync(_control,operation.Destination.Id,operation.ClientBatchId,ct);
      var admitted=lookup.Binding;
      // A found own binding either matches everything and returns without preflight, or throws.
      // Matching covers the remote id when known, both key sets, device revision, item count and
      // each item's admission digest at the same index.
      if (admitted is not null) { if ((operation.RemoteBatchId is null || admitted.BatchId==operation.RemoteBatchId) && admitted.Sender.KeySetHash==operation.SenderRootHash && admitted.Sender.Epoch==operation.SenderRootEpoch && admitted.Recipient.KeySetHash==operation.RecipientRootHash && admitted.Recipient.Epoch==operation.RecipientRootEpoch && admitted.ReceiverKeyRevision==operation.RecipientDeviceRevision && admitted.Items.Count==operation.Items.Count && !operation.Items.Any(item=>item.EnvelopeDigest is null || admitted.Items.SingleOrDefault(slot=>slot.Index==item.Index)?.AdmissionDigest!=item.EnvelopeDigest)) return; throw new ManualTransferE2eException("batch_key_or_permission_changed"); }
      // An unknown lookup outcome is tolerated only before a remote batch id exists.
      if (lookup.Outcome=="unknown" && operation.RemoteBatchId is not null) throw new ManualTransferE2eException("own_batch_admitted_binding_unknown");
      var preflight=await _own.GetPreflightAsync(_control,operation.Destination.Id,ct);
      // Without a binding, a fresh preflight must reproduce the pinned keys, epochs and device
      // revision.
      if (preflight.Sender.KeySetHash!=operation.SenderRootHash || preflight.Sender.Epoch!=operation.SenderRootEpoch || preflight.Recipient.KeySetHash!=operation.RecipientRootHash || preflight.Recipient.Epoch!=operation.RecipientRootEpoch || preflight.Device?.KeyRevision!=operation.RecipientDeviceRevision) throw new ManualTransferE2eException("batch_key_or_permission_changed");
    }
  }
  /// <summary>
  /// Reloads the stored payload for one item and requires the same admission digest and wire path
  /// before checking the file itself.
  /// </summary>
  public async Task LoadItemAsync(BatchSendOperationSnapshot operation, BatchSendItem item, CancellationToken ct) {
    if (_contact is not null) {
      var local=_contact.LocalSent(item.ClientTransferId)??throw new IOException("Payload unavailable.");
      // Contact mode reuses the admission context saved in the item's envelope rather than
      // rebuilding a selection.
      var context=JsonSerializer.Deserialize<ManualContactBatchEnvelope>(item.Envelope!.Value,ManualContactBatchProtocol.Json)!.Admission.Context;
      var copy=await _contact.LoadPreparedBatchItemForResumeAsync(_control,context,item.LogicalLength,item.LogicalHash,local.Logical.Note,ct);
      if (copy.Envelope.Admission.Digest()!=item.EnvelopeDigest || copy.WirePath!=item.PreparedPayloadRef) throw new IOException("Payload changed.");
    }
    else { var local=_own.LocalSent(item.ClientTransferId)??throw new IOException("Payload unavailable."); var copy=await _own.LoadPreparedBatchItemForResumeAsync(_control,item.ClientTransferId,item.LogicalFileName,operation.Destination.Id,local.Logical.Note,operation.ClientBatchId,item.Index,item.LogicalLength,item.LogicalHash,ct); if (copy.Envelope.Admission.Digest()!=item.EnvelopeDigest || copy.WirePath!=item.PreparedPayloadRef) throw new IOException("Payload changed."); }
    await VerifyWireAsync(item,ct);
  }
  /// <summary>
  /// Refuses a missing path or a link. The file must have the recorded wire length and hash to the
  /// recorded lowercase hex SHA-256, and every failure reports the same message.
  /// </summary>
  private static async Task VerifyWireAsync(BatchSendItem item, CancellationToken ct) { if (item.PreparedPayloadRef is null || new FileInfo(item.PreparedPayloadRef).LinkTarget is not null) throw new IOException("Payload unavailable."); await using var file=new FileStream(item.PreparedPayloadRef,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.SequentialScan | FileOptions.Asynchronous); if (file.Length!=item.WireLength || ManualTransferE2eProtocol.Hex(await SHA256.HashDataAsync(file,ct))!=item.WireHash) throw new IOException("Payload unavailable."); }
  /// <summary>
  /// Returns true only when every item is releasable; one item that is not stops the scan with
  /// false.
  /// </summary>
  public bool CanReleaseExpired(BatchSendOperationSnapshot operation, DateTimeOffset now) {
    _own.CheckCurrent(CancellationToken.None);
    foreach (var item in operation.Items) { long? expires; string? batchId; string? envelopeDigest;
      if (_contact is null) { var prepared=_own.LocalSent(item.ClientTransferId); expires=prepared?.Envelope.Admission.Context.ExpiresAt; batchId=prepared?.Envelope.Admission.Context.ClientBatchId; envelopeDigest=prepared?.Envelope.Admission.Digest(); }
      else { var prepared=_contact.LocalSent(item.ClientTransferId); expires=prepared?.Envelope.Admission.Context.ExpiresAt; batchId=prepared?.Envelope.Admission.Context.ClientBatchId; envelopeDigest=prepared?.Envelope.Admission.Digest(); }
      // With no local record, an item becomes releasable 604800 seconds plus five minutes after
      // creation.
      if (expires is null) { if (operation.CreatedAtUtc.AddSeconds(604800).AddMinutes(5)<=now) continue; return false; }
      // With a record, it must belong to this batch and have expired at least five minutes ago.
      // Its digest must match the item's, or the item has no digest. Expiry 1000 with now at 1300
      // gives a bound of 1000, so it is releasable.
      if (batchId==operation.ClientBatchId && expires.Value<=now.AddMinutes(-5).ToUnixTimeSeconds() && (item.EnvelopeDigest is null || item.EnvelopeDigest==envelopeDigest)) continue; return false;
    } return true;
  }
  /// <summary>
  /// The own-mode sweep is awaited by the caller; the contact sweep runs synchronously and returns
  /// a completed task.
  /// </summary>
  public Task SweepExpiredAsync(CancellationToken ct) { if (_contact is null) return _own.SweepExpiredBatchPayloadsAsync(ct); _contact.SweepExpiredLocal(ct); return Task.CompletedTask; }
  /// <summary>
  /// Releases each item's outbox reference in turn, mirroring the registration made during
  /// preparation.
  /// </summary>
  public async Task ReleaseAsync(BatchSendOperationSnapshot operation, CancellationToken ct) { foreach (var item in operation.Items) if (_contact is null) await _own.ReleaseBatchOutboxReferenceAsync(item.ClientTransferId,operation.ClientBatchId,ct); else await _contact.ReleaseBatchOutboxReferenceAsync(item.ClientTransferId,operation.ClientBatchId,ct); }
}

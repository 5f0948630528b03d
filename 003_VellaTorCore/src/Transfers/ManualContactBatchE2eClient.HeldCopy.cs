/*
 * Runs the client side of an end-to-end encrypted file batch sent between two contacts through a
 * relay. The sender side stages and encrypts each item into a private local outbox, signs batch
 * admissions and checks them against the relay's preflight or admitted binding. The receiver side
 * fetches manifests, checks that every slot matches the signed selection, claims the batch,
 * downloads and decrypts items, records a local commit marker and signs receipts that depend on
 * that marker. Relay calls go through RequestAsync and CreateRequest with size-bounded JSON, and
 * FailureAsync reduces error bodies to an allow-listed code. Outbox directories are guarded by an
 * in-process semaphore from Gates and then a file lock, taken in that order.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

public sealed partial class ManualContactBatchE2eClient
{
    /// <summary>
    /// One semaphore of count 1 per outbox directory path, shared by every instance in the process.
    /// PrepareAsync waits on it and SweepExpiredLocal skips a directory whose semaphore is taken;
    /// the ".lock" file lease guards against other processes.
    /// </summary>
    private static readonly ConcurrentDictionary<string,SemaphoreSlim> Gates=new(StringComparer.Ordinal);
    /// <summary>
    /// Allow-list for FailureAsync: a relay error body's "code" string is surfaced only if it
    /// appears here, with ordinal matching, so any other text from the relay is dropped.
    /// </summary>
    private static readonly HashSet<string> FailureCodes=new(StringComparer.Ordinal){
        "contact_batch_admitted_binding_invalid","contact_batch_admitted_binding_unavailable",
        "contact_batch_admitted_binding_unknown","batch_already_claimed","batch_already_committed",
        "batch_manifest_revision_mismatch","contact_batch_admission_disabled",
        "contact_batch_authority_changed","contact_batch_cannot_decline",
        "contact_batch_capability_binding_invalid","contact_batch_ciphertext_form_invalid",
        "contact_batch_ciphertext_form_required","contact_batch_ciphertext_form_too_large",
        "contact_batch_claim_binding_invalid","contact_batch_claim_key_changed",
        "contact_batch_claim_required","contact_batch_commit_race","contact_batch_incomplete",
        "contact_batch_index_invalid","contact_batch_invalid_receipt_indices",
        "contact_batch_item_not_reserved","contact_batch_item_unavailable",
        "contact_batch_limit_exceeded","contact_batch_metadata_invalid",
        "contact_batch_metadata_too_large","contact_batch_not_found",
        "contact_batch_not_offered","contact_batch_not_preparing",
        "contact_batch_offer_limit_reached","contact_batch_permission_revoked",
        "contact_batch_receipt_binding_invalid","contact_batch_receiver_capability_required",
        "contact_batch_recipient_invalid","contact_batch_support_proof_upgrade_required",
        "contact_batch_support_proof_interpretation_invalid",
        "contact_batch_recipient_upgrade_required","contact_batch_sender_binding_invalid",
        "contact_batch_storage_lost","contact_batch_upload_in_progress",
        "manual_e2e_account_unavailable","manual_e2e_admission_mismatch",
        "manual_e2e_admission_required","manual_e2e_ciphertext_hash_mismatch",
        "manual_e2e_device_approval_required","manual_e2e_relay_upgrade_required",
        "manual_e2e_recipient_upgrade_required","manual_e2e_recipient_setup_pending",
        "manual_e2e_sender_key_changed","manual_e2e_recipient_key_changed",
        "manual_e2e_review_contact_security_code","manual_e2e_key_changed_review_required",
        "manual_e2e_session_changed","manual_e2e_version_unsupported"};
    /// <summary>
    /// Parent transfer client; identity, registration state, trust lookups, the upload manifest
    /// cache and the verification generation all come from it.
    /// </summary>
    private readonly ManualTransferE2eClient _owner;
    /// <summary>
    /// Storage root under which the "outbox", "native" and "claims" subdirectories are created.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Yields a local key set on each call; every caller here disposes the returned set in a
    /// finally block or a using.
    /// </summary>
    private readonly Func<CancellationToken,Task<ContactClipboardKeySet>> _local;
    /// <summary>
    /// Yields a device key pair; callers here dispose it with using.
    /// </summary>
    private readonly Func<DeviceKeyPair> _device;
    /// <summary>
    /// Per-batch cache of sender key roots. Only clients built by CreateVerifiedOperation have one;
    /// on other clients it stays null and SenderKeyAsync always asks the relay.
    /// </summary>
    private ConcurrentDictionary<string,ManualTransferRoot>? _operationSenderKeys;
    /// <summary>
    /// Current UTC time in Unix seconds; every expiry comparison in this class uses it.
    /// </summary>
    private static long Now=>DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// Keeps the owner, storage root and the local and device key factories for later calls.
    /// </summary>
    internal ManualContactBatchE2eClient(ManualTransferE2eClient owner,string root,
        Func<CancellationToken,Task<ContactClipboardKeySet>> local,
        Func<Guid,CancellationToken,Task<ContactClipboardPublicKeySet>> trusted,
        Func<DeviceKeyPair> device,Func<Guid,ContactClipboardPublicKeySet,bool,CancellationToken,Task<ContactClipboardPublicKeySet>> firstUse){
        _owner=owner;_root=root;_local=local;_device=device;
    }
    /// <summary>
    /// Identity values are read through to the owner on each access, so they follow whatever the
    /// owner currently reports.
    /// </summary>
    public string BaseUrl=>_owner.BaseUrl;public string Relay=>_owner.Relay;
    public string Participant=>_owner.Participant;public string DeviceId=>_owner.DeviceId;
    /// <summary>
    /// Delegates to the owner. This class calls it before and after most awaits and before
    /// persisting state, so a stale client or a cancelled token stops work at those points.
    /// </summary>
    public void CheckCurrent(CancellationToken ct)=>_owner.CheckCurrent(ct);
    /// <summary>
    /// Builds a batch client bound to a verified operation from the owner. It gets a fresh sender
    /// key cache that is emptied when the operation is invalidated. The caller owns the returned
    /// lifetime.
    /// </summary>
    public ManualContactBatchE2eClient CreateVerifiedOperation(out IDisposable lifetime){
        var operation=_owner.CreateVerifiedOperation(out lifetime);
        var result=operation.CreateContactBatchClient();
        // Assigns the new dictionary to the result's field and keeps a local reference for the
        // invalidation callback.
        var keys=result._operationSenderKeys=new(StringComparer.Ordinal);
        // The callback captures the dictionary itself, so invalidation clears exactly this
        // operation's cache and nothing else.
        operation.OperationInvalidated=()=>keys.Clear();
        return result;
    }

    /// <summary>
    /// Returns the owner's cached manifest for this batch when there is one, after only a currency
    /// check. Otherwise it runs full sender validation and hands the result to the owner's cache.
    /// </summary>
    public async Task<ManualContactBatchManifest> ValidateSenderMutationForUploadAsync(
        ManualTransferControl control,string batchId,CancellationToken ct){
        if(_owner.TryGetUploadManifest(batchId,out var cached)){
            CheckCurrent(ct);
            return cached!;
        }
        // Read before the validating await, so the generation stored with the manifest is the one
        // in force when validation began.
        var generation=_owner.UploadManifestGeneration;
        var validated=await ValidateSenderMutationAsync(control,batchId,ct).ConfigureAwait(false);
        _owner.CacheUploadManifest(batchId,validated,generation);
        return validated;
    }

    internal void InvalidateOperationVerification()=>_owner.InvalidateOperationVerification();

    /// <summary>
    /// A cache hit skips the network. A miss requests GET /{batchId}/sender-key with a 32 KiB body
    /// limit. Only ReceiveMetadataAsync adds entries to the cache.
    /// </summary>
    private async Task<ManualTransferRoot> SenderKeyAsync(ManualTransferControl control,
        string batchId,CancellationToken ct){
        if(_operationSenderKeys?.TryGetValue(batchId,out var cached)==true)return cached;
        return await RequestAsync<ManualTransferRoot>(control,HttpMethod.Get,
            "/"+ManualTransferE2eProtocol.Id(batchId)+"/sender-key",null,ct,32*1024)
            .ConfigureAwait(false);
    }
    /// <summary>
    /// Outbox directory for one operation. Id validates the operation id, and sibling paths such as
    /// "&lt;dir&gt;.lock", "&lt;dir&gt;.batch-reference.json" and
    /// "&lt;dir&gt;.preparing-&lt;guid&gt;" are built from it.
    /// </summary>
    private string Outbox(string operation)=>Path.Combine(_root,"outbox",
        ManualTransferBatchStorage.Name(ManualTransferE2eProtocol.Id(operation)));
    /// <summary>
    /// Per-slot marker file, for example "&lt;name&gt;-3.json" for slot index 3 under the "native"
    /// directory.
    /// </summary>
    private string NativePath(string batch,int index)=>Path.Combine(_root,"native",
        ManualTransferBatchStorage.Name(ManualTransferE2eProtocol.Id(batch))+
        "-"+index+".json");
    /// <summary>
    /// Records that an operation belongs to a client batch and is active. A repeat call with the
    /// same pair returns without writing. It uses a non-blocking lock and throws "busy" when
    /// another holder has it.
    /// </summary>
    public void RegisterBatchOutboxReference(string operationId,string clientBatchId){
        CheckCurrent(CancellationToken.None);
        // Validates the batch id format only; the return value is not needed here.
        ManualTransferE2eProtocol.Id(clientBatchId);
        var directory=Outbox(operationId);
        // The outbox parent must exist before the lock file beside the operation directory can be
        // created.
        ManualTransferBatchStorage.DirectoryPrivate(Path.GetDirectoryName(directory)!);
        using var lease=ManualTransferBatchStorage.TryLock(directory+".lock")
            ?? throw new IOException("The prepared operation is busy.");
        var path=directory+".batch-reference.json";
        // An existing reference must name the same pair and still be active. A reference released
        // by ReleaseBatchOutboxReferenceAsync therefore rejects any later registration of that
        // operation.
        if(File.Exists(path)){
            var stored=ManualTransferBatchStorage.Read<Reference>(path);
            ManualContactBatchProtocol.Require(stored.OperationId==operationId &&
                stored.ClientBatchId==clientBatchId && stored.Active,
                "manual_e2e_prepared_operation_changed_or_expired");
            return;
        }
        ManualTransferBatchStorage.Write(path,new Reference(operationId,clientBatchId,true));
    }
    /// <summary>
    /// Marks the reference inactive instead of deleting it. A missing file is a no-op and a
    /// mismatched pair throws. It waits for the lock rather than failing fast.
    /// </summary>
    public async Task ReleaseBatchOutboxReferenceAsync(string operationId,string clientBatchId,
        CancellationToken ct){
        CheckCurrent(ct);
        var directory=Outbox(operationId);
        ManualTransferBatchStorage.DirectoryPrivate(Path.GetDirectoryName(directory)!);
        await using var lease=await ManualTransferBatchStorage.LockAsync(directory+".lock",ct)
            .ConfigureAwait(false);
        var path=directory+".batch-reference.json";
        if(!File.Exists(path))return;
        var stored=ManualTransferBatchStorage.Read<Reference>(path);
        ManualContactBatchProtocol.Require(stored.OperationId==operationId &&
            stored.ClientBatchId==clientBatchId,"manual_e2e_send_binding_invalid");
        // Checked again after the lock wait, which may have taken a long time.
        CheckCurrent(ct);
        // Once the reference is inactive, SweepExpiredLocal may delete this operation's ciphertext
        // after expiry.
        ManualTransferBatchStorage.Write(path,stored with{Active=false});
    }
    /// <summary>
    /// Reads the prepared item state for an operation, or null when none was moved into place. Its
    /// contents are not checked here; ValidateUploadAsync compares its digest.
    /// </summary>
    public ManualContactBatchPreparedPayload? LocalSent(string operationId){
        CheckCurrent(CancellationToken.None);
        var path=Path.Combine(Outbox(operationId),"state.json");
        if(!File.Exists(path))return null;
        return ManualTransferBatchStorage.Read<ManualContactBatchPreparedPayload>(path);
    }
    /// <summary>
    /// Best-effort cleanup of the outbox. Busy directories are skipped rather than waited on.
    /// </summary>
    public void SweepExpiredLocal(CancellationToken ct){
        CheckCurrent(ct);
        var outbox=Path.Combine(_root,"outbox");
        if(!Directory.Exists(outbox))return;
        // Maps each directory name to its operation name by cutting at ".preparing-". For example,
        // "abc" and "abc.preparing-9f1c" both give "abc", so leftover staging directories are
        // found even when no final directory exists.
        var operations=Directory.EnumerateDirectories(outbox)
            .Select(path=>Path.GetFileName(path).Split(".preparing-",StringSplitOptions.None)[0])
            .Distinct(StringComparer.Ordinal).ToArray();
        foreach(var operation in operations){
            var directory=Path.Combine(outbox,operation);
            var gate=Gates.GetOrAdd(directory,_=>new(1,1));
            // A zero timeout means a directory held by PrepareAsync in this process is skipped.
            if(!gate.Wait(0))continue;
            try{
                // A null lease means another process holds the lock. The continue still runs the
                // finally block, which releases the semaphore.
                using var lease=ManualTransferBatchStorage.TryLock(directory+".lock");
                if(lease==null)continue;
                CheckCurrent(ct);
                // PrepareAsync creates staging directories only while holding both the semaphore
                // and the lock. Any that exist now belong to an attempt that has ended.
                foreach(var abandoned in Directory.EnumerateDirectories(outbox,
                    operation+".preparing-*"))Directory.Delete(abandoned,true);
                // Removes any plaintext source copy left in the final directory.
                var source=Path.Combine(directory,"source");
                if(File.Exists(source))File.Delete(source);
                var referencePath=directory+".batch-reference.json";
                // An active reference keeps the ciphertext. A reference that cannot be read is
                // also kept, since the catch skips the operation.
                if(File.Exists(referencePath)){
                    try{if(ManualTransferBatchStorage.Read<Reference>(referencePath).Active)continue;}
                    catch{continue;}
                }
                var statePath=Path.Combine(directory,"state.json");
                if(!File.Exists(statePath))continue;
                var prepared=ManualTransferBatchStorage.Read<ManualContactBatchPreparedPayload>(statePath);
                // The ciphertext is removed only once the admission expired more than 300 seconds
                // ago, and state.json is kept. With ExpiresAt 1000, Now 1301 deletes (1000 < 1001)
                // while Now 1300 keeps it. A later resume then fails in ValidateFileAsync with
                // payload_unavailable.
                if(prepared.Envelope.Admission.Context.ExpiresAt<Now-300){
                    var wire=Path.Combine(directory,"ciphertext");
                    if(File.Exists(wire))File.Delete(wire);
                }
            }finally{gate.Release();}
        }
    }
    /// <summary>
    /// Preflight for a new batch: eligibility is required, and the read is retried through the
    /// owner's verified-read wrapper.
    /// </summary>
    public Task<ManualContactBatchPreflight> GetPreflightAsync(ManualTransferControl control,
        string recipientUserId,SenderTrust trust,CancellationToken ct)=>
        _owner.RetryVerifiedReadAsync(()=>GetPreflightCoreAsync(control,recipientUserId,trust,true,ct));
    /// <summary>
    /// Same lookup as TryGetAdmittedBindingAsync, but an absent binding throws
    /// contact_batch_admitted_binding_unknown instead of returning null.
    /// </summary>
    public async Task<ManualContactBatchAdmittedBinding> GetPreflightForExistingBatchAsync(
        ManualTransferControl control,string recipientUserId,string clientBatchId,
        string manifestIdentity,CancellationToken ct){
        var binding=await TryGetAdmittedBindingAsync(control,recipientUserId,clientBatchId,
            manifestIdentity,ct).ConfigureAwait(false);
        if(binding==null)
            throw new ManualTransferE2eException("contact_batch_admitted_binding_unknown");
        return binding;
    }
    /// <summary>
    /// Wraps the admitted-binding read in the owner's verified-read retry; it can return null.
    /// </summary>
    public Task<ManualContactBatchAdmittedBinding?> TryGetAdmittedBindingAsync(
        ManualTransferControl control,string recipientUserId,string clientBatchId,
        string manifestIdentity,CancellationToken ct)=>
        _owner.RetryVerifiedReadAsync(()=>GetAdmittedBindingCoreAsync(
            control,recipientUserId,clientBatchId,manifestIdentity,ct));

    /// <summary>
    /// Fetches the relay's preflight for a recipient and checks it against local keys and the
    /// trusted recipient. On newAdmission it also requires eligibility and passes that mode to the
    /// support proof check.
    /// </summary>
    private async Task<ManualContactBatchPreflight>GetPreflightCoreAsync(ManualTransferControl control,
        string recipientUserId,SenderTrust trust,bool newAdmission,CancellationToken ct)
    {
        CheckCurrent(ct);
        ManualTransferE2eProtocol.Id(recipientUserId);
        // Registration is ensured before the sweep and the request, so the relay knows this device
        // when the preflight is read.
        await _owner.EnsureRegisteredAsync(control,ct).ConfigureAwait(false);
        // Every preflight also prunes the local outbox.
        SweepExpiredLocal(ct);
        var value=await RequestAsync<ManualContactBatchPreflight>(control,HttpMethod.Get,
            "/preflight?recipientUserId="+Uri.EscapeDataString(recipientUserId),
            null,ct,32*1024).ConfigureAwait(false);
        // Rejects any response for another relay, another recipient, other protocol versions (API
        // 1, crypto 2) or a permission generation of zero or less.
        ManualContactBatchProtocol.Require(value.ApiVersion==1 && value.CryptoVersion==2 &&
            value.Relay==Relay && value.RecipientUserId==recipientUserId &&
            value.RelationshipPermissionGeneration>0,"manual_e2e_recipient_binding_invalid");
        // When checking an existing batch, an ineligible recipient does not fail here.
        ManualContactBatchProtocol.Require(!newAdmission || value.Eligible,
            "contact_batch_not_eligible");
        var local=await _local(ct).ConfigureAwait(false);
        try{
            _owner.RequireLocal(local);
            // Ties the relay's reported sender key set to the local public keys before anything
            // about the recipient is trusted.
            ManualContactBatchProtocol.Root(local.ExportPublic(),Relay,value.Sender.ParticipantId,
                value.Sender.KeySetId,value.Sender.KeySetHash);
            ManualContactBatchProtocol.Require(value.Sender.ParticipantId==Participant &&
                value.Recipient.ParticipantId!=Participant && value.Recipient.Epoch>0,
                "manual_e2e_recipient_invalid");
            // The relay-supplied recipient root goes to the owner's trust check under the caller's
            // trust mode. The result is then required to match that same root.
            var recipient=await _owner.TrustedAsync(
                value.Recipient.ParticipantId,ct,value.Recipient,trust).ConfigureAwait(false);
            _owner.RequireRoot(value.Recipient,recipient);
            // Checked with the current time and the newAdmission flag.
            ManualContactBatchSupportProof.Verify(value,recipient,Now,true,newAdmission);
            // Epochs are recorded with the owner only after every check above has passed.
            _owner.ObserveEpoch(value.Sender);
            _owner.ObserveEpoch(value.Recipient);
            CheckCurrent(ct);
            return value;
        }finally{local?.Dispose();}
    }

    /// <summary>
    /// Publishes device and account capabilities signed by the local keys. Both use the same issued
    /// timestamp and the current root epoch. A response lacking integer apiVersion 1 and
    /// cryptoVersion 2 is reported as relay_upgrade_required.
    /// </summary>
    public async Task RegisterCapabilityAsync(ManualTransferControl control,
        CancellationToken ct){
        var state=await _owner.GetRegisteredStateAsync(control,ct).ConfigureAwait(false);
        var local=await _local(ct).ConfigureAwait(false);
        try{
            _owner.RequireLocal(local);
            using var device=_device();
            var issued=Now;
            var payload=new ManualContactBatchCapabilityRegistration(
                ManualContactBatchDeviceCapability.Create(local,DeviceId,
                    ManualTransferE2eProtocol.DevicePublic(device),
                    state.Root.Epoch,state.DeviceKeyRevision,issued),
                ManualContactBatchAccountCapability.Create(local,state.Root.Epoch,issued));
            var response=await RequestAsync<JsonElement>(control,HttpMethod.Put,
                "/capability",payload,ct).ConfigureAwait(false);
            // Reads the response as a raw JsonElement, because only these two version fields are
            // checked.
            ManualContactBatchProtocol.Require(response.ValueKind==JsonValueKind.Object &&
                response.TryGetProperty("apiVersion",out var api) &&
                api.ValueKind==JsonValueKind.Number &&
                api.TryGetInt32(out var apiValue) && apiValue==1 &&
                response.TryGetProperty("cryptoVersion",out var crypto) &&
                crypto.ValueKind==JsonValueKind.Number &&
                crypto.TryGetInt32(out var cryptoValue) && cryptoValue==2,
                "manual_e2e_relay_upgrade_required");
        }finally{local?.Dispose();}
    }

    /// <summary>
    /// First-time preparation from a source file, retried through the owner's verified-read
    /// wrapper.
    /// </summary>
    public Task<ManualContactBatchPreparedPayload> PrepareBatchItemAsync(
        ManualTransferControl control,string sourcePath,ManualContactBatchContext context,
        long expectedLength,string expectedHash,string note,CancellationToken ct)=>
        _owner.RetryVerifiedReadAsync(()=>PrepareAsync(
            control,sourcePath,context,expectedLength,expectedHash,note,ct));
    /// <summary>
    /// Resume path with no source file: it succeeds only if a matching prepared state already
    /// exists; otherwise it throws payload_unavailable.
    /// </summary>
    public Task<ManualContactBatchPreparedPayload> LoadPreparedBatchItemForResumeAsync(
        ManualTransferControl control,ManualContactBatchContext context,long expectedLength,
        string expectedHash,string note,CancellationToken ct)=>PrepareAsync(control,null,context,
        expectedLength,expectedHash,note,ct);

    /// <summary>
    /// Encrypts one batch item into the outbox, or returns the existing prepared state when it
    /// matches every expected value. It validates inputs and bindings, registers the outbox
    /// reference, checks keys, then works under the semaphore and the file lock.
    /// </summary>
    private async Task<ManualContactBatchPreparedPayload> PrepareAsync(
        ManualTransferControl control,string? sourcePath,ManualContactBatchContext context,
        long expectedLength,string expectedHash,string note,CancellationToken ct)
    {
        CheckCurrent(ct);
        context.Validate();
        // Validates the hash format before any disk or network work.
        ManualTransferE2eProtocol.HashBytes(expectedHash);
        // The expected plaintext length must fit the wire size limit that applies to this relay
        // URL.
        ManualTransferBatchLimits.ValidateWire(expectedLength,
            RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer(BaseUrl));
        // The normalized note text replaces the argument, so comparison and encryption both use
        // that form.
        var noteResult=TransferNoteText.Validate(note);
        ManualContactBatchProtocol.Require(noteResult.CanSubmit,"manual_e2e_note_invalid");
        note=noteResult.Text;
        // The context must name this relay, this account and this device's binding for the
        // operation, and must not have expired.
        ManualContactBatchProtocol.Require(context.Relay==Relay && context.SenderAccount==Participant &&
            context.SenderDeviceBinding==ManualContactBatchProtocol.DeviceBinding(Relay,Participant,
                DeviceId,context.OperationId) && context.ExpiresAt>Now,
            "manual_e2e_send_binding_invalid");
        // Throws when another caller holds this operation's lock, or when the operation is already
        // tied to another batch or released.
        RegisterBatchOutboxReference(context.OperationId,context.ClientBatchId);
        await _owner.EnsureRegisteredAsync(control,ct).ConfigureAwait(false);
        var local=await _local(ct).ConfigureAwait(false);
        try{
            _owner.RequireLocal(local);
            ManualContactBatchProtocol.Root(
                local.ExportPublic(),Relay,Participant,context.SenderKeyId,context.SenderKeyHash);
            // The sender root epoch must still equal the one the context was built for.
            ManualContactBatchProtocol.Require((await _owner.GetRegisteredStateAsync(control,ct)
                .ConfigureAwait(false)).Root.Epoch==context.SenderEpoch,
                "manual_e2e_sender_key_changed");
            // PinnedOnly: the recipient must already be trusted locally.
            var recipient=await _owner.TrustedAsync(
                context.ReceiverAccount,ct,null,SenderTrust.PinnedOnly).ConfigureAwait(false);
            ManualContactBatchProtocol.Root(
                recipient,Relay,context.ReceiverAccount,context.ReceiverKeyId,
                context.ReceiverKeyHash);
            // The SHA-256 hex of the recipient's receive key must match the context. This binds
            // the ciphertext to the exact key it is encrypted for.
            ManualContactBatchProtocol.Require(ManualTransferE2eProtocol.Hex(
                SHA256.HashData(recipient.ReceivePublicKey))==context.ReceiverPublicHash,
                "manual_e2e_wrong_recipient");
            var directory=Outbox(context.OperationId);
            // The in-process semaphore is taken before the file lock. SweepExpiredLocal takes them
            // in the same order, but without waiting.
            var gate=Gates.GetOrAdd(directory,_=>new(1,1));
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try{
                await using var lease=await ManualTransferBatchStorage.LockAsync(
                    directory+".lock",ct).ConfigureAwait(false);
                CheckCurrent(ct);
                var statePath=Path.Combine(directory,"state.json");
                // Resume case: the stored state must match the context, expected length, hash,
                // note and derived wire length. The ciphertext on disk must also still match its
                // admission.
                if(File.Exists(statePath)){
                    var cached=ManualTransferBatchStorage.Read<ManualContactBatchPreparedPayload>(statePath);
                    cached.Envelope.ValidateManifest();
                    // The stored admission's signature must verify against the current local
                    // public keys.
                    cached.Envelope.Admission.Verify(local.ExportPublic());
                    ManualContactBatchProtocol.Require(
                        cached.WirePath==Path.Combine(directory,"ciphertext") &&
                        cached.Envelope.Admission.Context==context &&
                        cached.Logical.Length==expectedLength && cached.Logical.Hash==expectedHash &&
                        cached.Logical.Note==note &&
                        cached.Envelope.Admission.WireLength==
                            ManualTransferBatchLimits.WireLength(expectedLength),
                        "manual_e2e_prepared_operation_changed_or_expired");
                    // A ciphertext that was deleted, for example by the sweep after expiry,
                    // becomes payload_unavailable rather than a raw file error.
                    try{await ManualTransferE2eClient.ValidateFileAsync(cached.WirePath,
                        cached.Envelope.Admission.WireLength,
                        cached.Envelope.Admission.WireHash,ct).ConfigureAwait(false);}
                    catch(FileNotFoundException){
                        throw new ManualTransferE2eException("manual_e2e_payload_unavailable");
                    }
                    CheckCurrent(ct);
                    return cached;
                }
                // With no prepared state, only a call that supplies a source can continue.
                ManualContactBatchProtocol.Require(sourcePath!=null,
                    "manual_e2e_payload_unavailable");
                // A unique staging directory per attempt; a crash leaves it for SweepExpiredLocal
                // to delete.
                var preparing=directory+".preparing-"+Guid.NewGuid().ToString("N");
                ManualTransferBatchStorage.DirectoryPrivate(preparing);
                try{
                    var sourcePathPrivate=Path.Combine(preparing,"source");
                    // The source is copied into private staging first, and encryption reads only
                    // that copy. The copy's length and hash must still equal what the caller
                    // selected.
                    var source=await ManualTransferE2eClient.StageSourceAsync(
                        sourcePath!,sourcePathPrivate,expectedLength,ct).ConfigureAwait(false);
                    ManualContactBatchProtocol.Require(source.Length==expectedLength &&
                        source.Hash==expectedHash,"manual_e2e_source_changed");
                    ManualContactBatchEnvelope envelope;
                    await using(var sourceStream=new FileStream(sourcePathPrivate,FileMode.Open,
                        FileAccess.Read,FileShare.Read,
                        64*1024,FileOptions.SequentialScan|FileOptions.Asynchronous)){
                        await using var wire=ManualTransferBatchStorage.CreatePrivate(
                            Path.Combine(preparing,"ciphertext"));
                        // Streams the plaintext through encryption into the private ciphertext
                        // file; the returned envelope holds the signed admission.
                        envelope=await ManualContactBatchCipher.EncryptAsync(sourceStream,
                            expectedLength,expectedHash,note,wire,context,
                            recipient.ReceivePublicKey,local,ct)
                            .ConfigureAwait(false);
                        // The ciphertext is flushed to disk before any state refers to it.
                        wire.Flush(true);
                    }
                    // The plaintext copy is removed before the directory is published.
                    File.Delete(sourcePathPrivate);
                    // WirePath already names the final directory, because the staging directory is
                    // moved there next.
                    var prepared=new ManualContactBatchPreparedPayload(
                        Path.Combine(directory,"ciphertext"),envelope,
                        new ManualTransferEncryptedManifest(expectedLength,expectedHash,note),Now);
                    ManualTransferBatchStorage.Write(Path.Combine(preparing,"state.json"),prepared);
                    CheckCurrent(ct);
                    // The move publishes ciphertext and state.json together, so readers never see
                    // one without the other.
                    ManualTransferBatchStorage.Move(preparing,directory);
                    // On non-Windows systems the parent directory is flushed as well, to persist
                    // the rename.
                    if(!OperatingSystem.IsWindows())
                        ManualTransferBatchStorage.FlushDirectory(Path.GetDirectoryName(directory)!);
                    return prepared;
                }finally{
                    // After a successful move the staging path no longer exists; on any failure
                    // the partial staging directory is removed.
                    if(Directory.Exists(preparing))Directory.Delete(preparing,true);
                }
            }finally{gate.Release();}
        }finally{local?.Dispose();}
    }
    /// <summary>
    /// Signs a batch admission over the selection and item envelopes with the local keys, bound to
    /// this device.
    /// </summary>
    public async Task<ManualContactBatchAdmission> CreateAdmissionAsync(
        ContactBatchSelection selection,IReadOnlyList<ManualContactBatchEnvelope> envelopes,
        CancellationToken ct){
        CheckCurrent(ct);
        using var local=await _local(ct).ConfigureAwait(false);
        _owner.RequireLocal(local);
        var admission=ManualContactBatchAdmission.Create(
            selection,envelopes,DeviceId,local);
        CheckCurrent(ct);
        return admission;
    }
    public Task ValidateUploadAsync(ManualTransferControl control,
        ManualContactBatchEnvelope envelope,CancellationToken ct)=>
        ValidateUploadAsync(control,envelope.Admission,ct);

    /// <summary>
    /// Checks a signed item admission before upload. The signature must verify locally, and the
    /// context must bind this relay, account and device and not have expired. A prepared state with
    /// the same admission digest must exist, and its ciphertext file must match the length and
    /// hash.
    /// </summary>
    public async Task ValidateUploadAsync(ManualTransferControl control,
        ManualContactBatchItemAdmission admission,CancellationToken ct){
        CheckCurrent(ct);
        var local=await _local(ct).ConfigureAwait(false);
        try{
            _owner.RequireLocal(local);
            admission.Verify(local.ExportPublic());
            var context=admission.Context;
            ManualContactBatchProtocol.Require(context.Relay==Relay && context.SenderAccount==Participant &&
                context.ExpiresAt>Now && context.SenderDeviceBinding==ManualContactBatchProtocol.DeviceBinding(
                    Relay,Participant,DeviceId,context.OperationId),
                "manual_e2e_send_binding_invalid");
            var prepared=LocalSent(context.OperationId);
            if(prepared==null)throw new ManualTransferE2eException(
                "manual_e2e_payload_unavailable");
            ManualContactBatchProtocol.Require(
                prepared.Envelope.Admission.Digest()==admission.Digest(),
                "manual_e2e_prepared_payload_changed");
            await ManualTransferE2eClient.ValidateFileAsync(prepared.WirePath,
                admission.WireLength,admission.WireHash,ct).ConfigureAwait(false);
            // The epoch is checked last, after the file hash, which can take a long time on large
            // items.
            ManualContactBatchProtocol.Require((await _owner.GetRegisteredStateAsync(
                control,ct).ConfigureAwait(false)).Root.Epoch==context.SenderEpoch,
                "manual_e2e_sender_key_changed");
            CheckCurrent(ct);
        }finally{local?.Dispose();}
    }
    /// <summary>
    /// Checks a full batch creation request. Membership and device binding come first. Then the
    /// check is either against an admission the relay already holds, or against a fresh pinned-only
    /// preflight and its limits. Last, the admission and every item are verified.
    /// </summary>
    public async Task ValidateCreateAsync(ManualTransferControl control,
        ManualContactBatchCreate create,CancellationToken ct)
    {
        CheckCurrent(ct);
        ManualTransferE2eProtocol.Id(create.RecipientUserId);
        ManualTransferE2eProtocol.Id(create.ClientBatchId);
        var selection=create.Selection;
        create.Admission.ValidateMembership(selection,create.Envelopes);
        ManualContactBatchProtocol.Require(create.ClientBatchId==selection.ClientBatchId &&
            selection.SenderAccount==Participant && selection.Relay==Relay &&
            selection.ExpiresAt>Now && create.Admission.SenderDeviceBinding==
                ManualContactBatchProtocol.BatchDeviceBinding(Relay,Participant,
                    DeviceId,selection.ClientBatchId),
            "manual_e2e_send_binding_invalid");
        // A binding already admitted for this admission digest takes priority; a fresh preflight
        // is only used when none exists.
        var admitted=await TryGetAdmittedBindingAsync(control,create.RecipientUserId,
            create.ClientBatchId,create.Admission.Digest(),ct).ConfigureAwait(false);
        if(admitted!=null)RequireAdmittedSelection(admitted,selection);
        else{
        var preflight=await GetPreflightAsync(control,create.RecipientUserId,
            SenderTrust.PinnedOnly,ct).ConfigureAwait(false);
        // Without an admitted binding, the preflight keys, epochs and permission generation must
        // equal the selection, and the relay's limits apply.
        ManualContactBatchProtocol.Require(
            preflight.Sender.KeySetId==selection.SenderKeyId &&
            preflight.Sender.KeySetHash==selection.SenderKeyHash &&
            preflight.Sender.Epoch==selection.SenderEpoch &&
            preflight.Recipient.ParticipantId==selection.ReceiverAccount &&
            preflight.Recipient.KeySetId==selection.ReceiverKeyId &&
            preflight.Recipient.KeySetHash==selection.ReceiverKeyHash &&
            preflight.Recipient.Epoch==selection.ReceiverEpoch &&
            preflight.RelationshipPermissionGeneration==
                selection.RelationshipPermissionGeneration &&
            selection.ItemCount<=preflight.MaxItemsPerBatch &&
            create.Admission.TotalWireBytes<=Math.Min(2147483648L,
                preflight.MaxWireBytesPerBatch) &&
            create.Envelopes.All(item=>item.Admission.WireLength<=
                preflight.MaxWireBytesPerItem),"manual_e2e_recipient_binding_invalid");
        }
        var local=await _local(ct).ConfigureAwait(false);
        try{
            _owner.RequireLocal(local);
            create.Admission.Verify(local.ExportPublic());
            // Each item runs the full upload check, which loads its own local key set.
            foreach(var envelope in create.Envelopes)
                await ValidateUploadAsync(control,envelope.Admission,ct).ConfigureAwait(false);
        }finally{local?.Dispose();}
    }
    /// <summary>
    /// Checks a claim against the current manifest and this device's registered state. The offered
    /// revision must equal the manifest's current one, unless the manifest already holds this exact
    /// claim.
    /// </summary>
    public async Task ValidateClaimAsync(ManualTransferControl control,
        ContactBatchClaim claim,CancellationToken ct){
        var manifest=await GetManifestAsync(control,claim.BatchId,ct).ConfigureAwait(false);
        // Sender trust and metadata decryption must succeed before the claim is looked at.
        await ReceiveMetadataAsync(control,manifest,SenderTrust.PinnedOnly,ct)
            .ConfigureAwait(false);
        var state=await _owner.GetRegisteredStateAsync(control,ct).ConfigureAwait(false);
        ManualContactBatchProtocol.Require(claim.Relay==Relay &&
            claim.ManifestIdentity==manifest.ManifestIdentity &&
            (claim.OfferedManifestRevision==manifest.ManifestRevision ||
             manifest.Claim?.Claim==claim) && claim.RecipientParticipant==Participant &&
            claim.ClaimantDeviceId==DeviceId && claim.ReceiverEpoch==state.Root.Epoch &&
            claim.ClaimantDeviceKeyRevision==state.DeviceKeyRevision &&
            claim.ClaimantDevicePublicHash==ManualTransferE2eProtocol.Hex(
                SHA256.HashData(ManualTransferE2eProtocol.B64(state.DevicePublicKey,65))),
            "manual_e2e_claim_binding_invalid");
        // The claim signature must verify under the registered root's public key set for this
        // relay.
        claim.Verify(state.Root.PublicKeySet(Relay));
        CheckCurrent(ct);
    }
    /// <summary>
    /// Checks a batch acknowledgement. It must have 1 to 100 receipts with strictly increasing
    /// in-range indices, each byte-identical to the receipt this device would sign, and each
    /// signature must verify.
    /// </summary>
    public async Task ValidateAckAsync(ManualTransferControl control,string batchId,
        ManualContactBatchAck ack,CancellationToken ct){
        var manifest=await GetManifestAsync(control,batchId,ct).ConfigureAwait(false);
        ManualContactBatchProtocol.Require(ack.ManifestIdentity==manifest.ManifestIdentity &&
            ack.ManifestRevision==manifest.ManifestRevision && ack.Receipts!=null &&
            ack.Receipts.Count>0 && ack.Receipts.Count<=100,"manual_e2e_batch_ack_invalid");
        // Starts at -1 so index 0 is allowed. Indices [0,2,5] pass, while [2,2] or [3,1] fail on
        // the ordering check.
        var previous=-1;
        foreach(var receipt in ack.Receipts){
            ManualContactBatchProtocol.Require(receipt!=null && receipt.Index>previous &&
                receipt.Index<manifest.Slots.Count,"manual_e2e_batch_ack_invalid");
            previous=receipt.Index;
            // Rebuilding the receipt requires the local native commit marker, so acks are accepted
            // only for slots this device committed.
            var expected=await CreateReceiptAsync(control,manifest,manifest.Slots[receipt.Index],
                ct).ConfigureAwait(false);
            ManualContactBatchProtocol.Require(expected.SigningBytes().AsSpan().
                SequenceEqual(receipt.SigningBytes()),"manual_e2e_receipt_binding_invalid");
            // Registered state is re-read for each receipt.
            var state=await _owner.GetRegisteredStateAsync(control,ct).ConfigureAwait(false);
            receipt.Verify(state.Root.PublicKeySet(Relay));
        }
    }
    /// <summary>
    /// Fetches a batch and checks that it is this device's own, unexpired send. The relay's
    /// admitted binding must point to the same batch and selection, and the admission must verify
    /// under local keys.
    /// </summary>
    public async Task<ManualContactBatchManifest>ValidateSenderMutationAsync(
        ManualTransferControl control,string batchId,CancellationToken ct){
        var manifest=await GetManifestAsync(control,batchId,ct).ConfigureAwait(false);
        ValidateProjection(manifest);
        var selection=manifest.Selection;
        ManualContactBatchProtocol.Require(selection.Relay==Relay && selection.SenderAccount==Participant &&
            selection.ExpiresAt>Now && manifest.Admission.SenderDeviceBinding==
                ManualContactBatchProtocol.BatchDeviceBinding(Relay,Participant,
                    DeviceId,selection.ClientBatchId),"manual_e2e_send_binding_invalid");
        var admitted=await GetPreflightForExistingBatchAsync(control,manifest.RecipientUserId,
            selection.ClientBatchId,manifest.ManifestIdentity,ct).ConfigureAwait(false);
        ManualContactBatchProtocol.Require(admitted.BatchId==batchId,
            "contact_batch_admitted_binding_invalid");
        RequireAdmittedSelection(admitted,selection);
        var local=await _local(ct).ConfigureAwait(false);
        try{
            _owner.RequireLocal(local);
            manifest.Admission.Verify(local.ExportPublic());
            CheckCurrent(ct);
            return manifest;
        }finally{local?.Dispose();}
    }
    /// <summary>
    /// Every key, epoch, identity and permission field of the admitted binding must equal the
    /// selection; any difference reports recipient_binding_invalid.
    /// </summary>
    public static void RequireAdmittedSelection(
        ManualContactBatchAdmittedBinding current,ContactBatchSelection selection)
    {
        ManualContactBatchProtocol.Require(current.SelectionIdentity==selection.Identity() &&
            current.ClientBatchId==selection.ClientBatchId &&
            current.Sender.KeySetId==selection.SenderKeyId &&
            current.Sender.KeySetHash==selection.SenderKeyHash &&
            current.Sender.Epoch==selection.SenderEpoch &&
            current.Recipient.ParticipantId==selection.ReceiverAccount &&
            current.Recipient.KeySetId==selection.ReceiverKeyId &&
            current.Recipient.KeySetHash==selection.ReceiverKeyHash &&
            current.Recipient.Epoch==selection.ReceiverEpoch &&
            current.RelationshipPermissionGeneration==
                selection.RelationshipPermissionGeneration,
            "manual_e2e_recipient_binding_invalid");
    }

    /// <summary>
    /// Fetches a manifest with a 4 MiB limit and checks its structure. It also requires the batch
    /// id and relay to match and this participant to be the sender or the receiver.
    /// </summary>
    public async Task<ManualContactBatchManifest> GetManifestAsync(ManualTransferControl control,
        string batchId,CancellationToken ct){
        ManualTransferE2eProtocol.Id(batchId);
        var manifest=await RequestAsync<ManualContactBatchManifest>(control,HttpMethod.Get,
            "/"+batchId,null,ct,4*1024*1024).ConfigureAwait(false);
        ValidateProjection(manifest);
        ManualContactBatchProtocol.Require(manifest.BatchId==batchId &&
            manifest.Selection.Relay==Relay && (manifest.Selection.SenderAccount==Participant ||
                manifest.Selection.ReceiverAccount==Participant),
            "manual_e2e_batch_request_binding_invalid");
        CheckCurrent(ct);
        return manifest;
    }
    /// <summary>
    /// Verifies the sender and decrypts each item's metadata for this receiver. It returns the
    /// manifest plus one entry per slot that still carries an envelope; a manifest with no
    /// envelopes gives an empty list.
    /// </summary>
    public async Task<ManualContactBatchReceivedBatch> ReceiveMetadataAsync(
        ManualTransferControl control,ManualContactBatchManifest manifest,SenderTrust trust,
        CancellationToken ct,bool poll=false)
    {
        CheckCurrent(ct);
        ValidateProjection(manifest);
        // Captured before the sender key await, so the cache write below only happens if the
        // owner's verification generation is still the same.
        var keyGeneration=_owner.UploadManifestGeneration;
        var keyRoot=await SenderKeyAsync(control,manifest.BatchId,ct).ConfigureAwait(false);
        var selection=manifest.Selection;
        // The sender key root, from cache or relay, must match the selection's sender id, key set
        // and epoch.
        ManualContactBatchProtocol.Require(keyRoot.ParticipantId==selection.SenderAccount &&
            keyRoot.KeySetId==selection.SenderKeyId && keyRoot.KeySetHash==selection.SenderKeyHash &&
            keyRoot.Epoch==selection.SenderEpoch,"manual_e2e_sender_key_changed");
        var sender=await _owner.TrustedAsync(
            keyRoot.ParticipantId,ct,keyRoot,trust).ConfigureAwait(false);
        _owner.ObserveEpoch(keyRoot);
        _owner.RequireRoot(keyRoot,sender);
        manifest.Admission.Verify(sender);
        // Copied to a local so the closure uses the dictionary present now.
        var senderKeys=_operationSenderKeys;
        if(senderKeys!=null)_owner.RunIfVerificationGeneration(keyGeneration,()=>
            senderKeys.TryAdd(manifest.BatchId,keyRoot));
        // Local keys are loaded by the owner with the poll flag, which is also passed to the
        // registered state read below.
        var local=await _owner.LoadLocalForMetadataAsync(ct,poll).ConfigureAwait(false);
        try{
            _owner.RequireLocal(local);
            ManualContactBatchProtocol.Root(
                local.ExportPublic(),Relay,selection.ReceiverAccount,selection.ReceiverKeyId,
                selection.ReceiverKeyHash);
            // This device must be the selection's receiver, and its receive public key hash must
            // match the one the sender encrypted to.
            ManualContactBatchProtocol.Require(selection.ReceiverAccount==Participant &&
                ManualTransferE2eProtocol.Hex(SHA256.HashData(
                    local.ExportPublic().ReceivePublicKey))==selection.ReceiverPublicHash,
                "manual_e2e_wrong_recipient");
            ManualContactBatchProtocol.Require((await _owner.GetRegisteredStateAsync(
                control,ct,poll).ConfigureAwait(false)).Root.Epoch==selection.ReceiverEpoch,
                "manual_e2e_recipient_key_changed");
            var items=new List<ManualContactBatchReceivedItem>();
            string? batchNote=null;var firstNote=true;
            // Slots without an envelope (terminal states) are skipped.
            foreach(var slot in manifest.Slots)if(slot.Envelope!=null)
            {
                slot.Envelope.Admission.Verify(sender);
                using var key=ManualContactBatchCipher.UnwrapForContact(slot.Envelope,local);
                var logical=ManualContactBatchCipher.OpenManifest(slot.Envelope,key);
                // The wire length recorded in the signed admission must equal the length derived
                // from the decrypted plaintext length.
                ManualContactBatchProtocol.Require(
                    ManualTransferBatchLimits.WireLength(logical.Length)==slot.Envelope.Admission.WireLength,
                    "manual_e2e_wire_length_invalid");
                var note=TransferNoteText.Validate(logical.Note);
                // The note must already be in normalized form, so text that normalization would
                // change is rejected.
                ManualContactBatchProtocol.Require(note.CanSubmit && note.Text==logical.Note,
                    "manual_e2e_note_invalid");
                // The first item's note becomes the batch note; every later item must carry the
                // identical note.
                if(firstNote){batchNote=logical.Note;firstNote=false;}
                else ManualContactBatchProtocol.Require(logical.Note==batchNote,
                    "manual_e2e_batch_note_mismatch");
                items.Add(new ManualContactBatchReceivedItem(slot,logical));
            }
            CheckCurrent(ct);
            return new ManualContactBatchReceivedBatch(manifest,items);
        }finally{local?.Dispose();}
    }
    /// <summary>
    /// Structural check of a manifest with no network or key use. It covers versions, positive
    /// revision, the identity digest, selection and admission agreement, and a field-by-field match
    /// between each slot, selection item and admission item by index.
    /// </summary>
    public static void ValidateProjection(ManualContactBatchManifest? manifest){
        ManualContactBatchProtocol.Require(manifest!=null && manifest.ApiVersion==1 &&
            manifest.CryptoVersion==2 && manifest.ManifestRevision>0 &&
            manifest.Selection!=null && manifest.Admission!=null && manifest.Slots!=null,
            "manual_e2e_batch_invalid");
        ManualTransferE2eProtocol.Id(manifest.BatchId);
        ManualTransferE2eProtocol.Id(manifest.RecipientUserId);
        manifest.Selection.Validate();
        manifest.Admission.SigningBytes();
        // The manifest identity is the admission digest, and the slot count must equal the
        // selection's item count.
        ManualContactBatchProtocol.Require(
            manifest.ManifestIdentity==manifest.Admission.Digest() &&
            manifest.Admission.SelectionIdentity==manifest.Selection.Identity() &&
            manifest.Admission.ClientBatchId==manifest.Selection.ClientBatchId &&
            manifest.Admission.ItemCount==manifest.Selection.ItemCount &&
            manifest.Slots.Count==manifest.Selection.ItemCount,
            "manual_e2e_batch_membership_invalid");
        for(var i=0;i<manifest.Slots.Count;++i){
            var slot=manifest.Slots[i];var item=manifest.Selection.Items[i];
            var admission=manifest.Admission.Items[i];
            // A slot must sit at its own index, have a positive state revision, and carry the
            // admission's envelope digest.
            ManualContactBatchProtocol.Require(slot!=null && slot.Index==i &&
                slot.ClientTransferId==item.ClientTransferId && slot.StateRevision>0 &&
                slot.EnvelopeDigest==admission.EnvelopeDigest &&
                admission.ClientTransferId==item.ClientTransferId &&
                admission.WireLength==item.WireLength,"manual_e2e_batch_membership_invalid");
            if(slot.TransferId!=null)ManualTransferE2eProtocol.Id(slot.TransferId);
            // Only these seven slot states are accepted.
            ManualContactBatchProtocol.Require(slot.State is
                "reserved" or "declined" or "available" or "delivered" or
                "withdrawn" or "expired" or "storage_lost","manual_e2e_batch_invalid");
            // A slot may lack an envelope only in a terminal state; "reserved" and "available"
            // slots must have one.
            if(slot.Envelope==null){
                ManualContactBatchProtocol.Require(slot.State is
                    "delivered" or "withdrawn" or "declined" or "expired" or
                    "storage_lost","manual_e2e_batch_membership_invalid");
                continue;
            }
            slot.Envelope.ValidateManifest();
            var item_admission=slot.Envelope.Admission;
            var context=item_admission.Context;
            var selection=manifest.Selection;
            // Each envelope's context must repeat the selection's fields and the item's position,
            // and its admission digest, length and hash must equal the batch admission's entry.
            ManualContactBatchProtocol.Require(
                context.OperationId==item.ClientTransferId && context.BatchIndex==i &&
                context.BatchCount==selection.ItemCount &&
                context.SelectionIdentity==selection.Identity() &&
                context.ClientBatchId==selection.ClientBatchId &&
                context.FileName==item.FileName && context.Relay==selection.Relay &&
                context.SenderAccount==selection.SenderAccount &&
                context.ReceiverAccount==selection.ReceiverAccount &&
                context.SenderKeyId==selection.SenderKeyId &&
                context.SenderKeyHash==selection.SenderKeyHash &&
                context.SenderEpoch==selection.SenderEpoch &&
                context.ReceiverKeyId==selection.ReceiverKeyId &&
                context.ReceiverKeyHash==selection.ReceiverKeyHash &&
                context.ReceiverEpoch==selection.ReceiverEpoch &&
                context.ReceiverPublicHash==selection.ReceiverPublicHash &&
                context.RelationshipPermissionGeneration==
                    selection.RelationshipPermissionGeneration &&
                context.CreatedAt==selection.CreatedAt &&
                context.ExpiresAt==selection.ExpiresAt && item_admission.Digest()==
                admission.EnvelopeDigest && item_admission.WireLength==admission.WireLength &&
                item_admission.WireHash==admission.WireHash,
                "manual_e2e_batch_membership_invalid");
        }
    }
    /// <summary>
    /// Builds and signs a claim for this device, or returns the one persisted earlier for the same
    /// batch and attempt id. Retries therefore reuse one signature. A new claim is refused when the
    /// manifest already carries a claim.
    /// </summary>
    public async Task<ContactBatchClaim>CreateClaimAsync(ManualTransferControl control,
        ManualContactBatchManifest manifest,string claimAttemptId,CancellationToken ct){
        // FirstUsePin lets the sender's key be pinned on first sight before claiming.
        await ReceiveMetadataAsync(control,manifest,SenderTrust.FirstUsePin,ct)
            .ConfigureAwait(false);
        ManualContactBatchProtocol.Require(manifest.Status is "offered" or "accepted" &&
            manifest.Selection.ExpiresAt>Now,"manual_e2e_batch_claim_unavailable");
        var state=await _owner.GetRegisteredStateAsync(control,ct).ConfigureAwait(false);
        var local=await _local(ct).ConfigureAwait(false);
        try{
            _owner.RequireLocal(local);using var device=_device();
            // Built with an empty signature so it can be compared with a stored claim, then signed
            // below.
            var claim=new ContactBatchClaim(2,Relay,manifest.BatchId,
                manifest.ManifestIdentity,manifest.ManifestRevision,
                ManualTransferE2eProtocol.Id(claimAttemptId),Participant,DeviceId,
                state.Root.KeySetId,state.Root.KeySetHash,state.Root.Epoch,state.DeviceKeyRevision,
                ManualTransferE2eProtocol.Hex(SHA256.HashData(
                    ManualTransferE2eProtocol.DevicePublic(device))),"");
            ManualContactBatchProtocol.Root(local.ExportPublic(),Relay,Participant,
                state.Root.KeySetId,state.Root.KeySetHash);
            // The file is keyed by batch id and attempt id, so different attempts never share a
            // stored claim.
            var path=Path.Combine(_root,"claims",ManualTransferBatchStorage.Name(
                manifest.BatchId+":"+claimAttemptId)+".json");
            ManualTransferBatchStorage.DirectoryPrivate(Path.GetDirectoryName(path)!);
            await using var lease=await ManualTransferBatchStorage.LockAsync(
                path+".lock",ct).ConfigureAwait(false);
            if(File.Exists(path)){
                var prior=ManualTransferBatchStorage.Read<ContactBatchClaim>(path,32*1024);
                // Only the offered revision and the signature may differ from the stored claim. A
                // retry after the revision moved from 3 to 4 still returns the stored claim with
                // revision 3.
                ManualContactBatchProtocol.Require(prior with{
                    OfferedManifestRevision=claim.OfferedManifestRevision,Signature=""}==claim &&
                    (manifest.Claim==null || manifest.Claim.Claim==prior),
                    "manual_e2e_claim_binding_invalid");
                prior.Verify(local.ExportPublic());CheckCurrent(ct);return prior;
            }
            // With no stored claim, the manifest must not already hold one.
            ManualContactBatchProtocol.Require(manifest.Claim==null,
                "manual_e2e_claim_required");
            claim=claim with{Signature=Convert.ToBase64String(
                local.Sign(claim.SigningBytes()))};CheckCurrent(ct);
            ManualTransferBatchStorage.Write(path,claim);return claim;
        }finally{local?.Dispose();}
    }
    /// <summary>
    /// Sends the claim to POST /{batchId}/accept. The returned manifest must hold that exact claim
    /// and a well-formed server claim id.
    /// </summary>
    public async Task<ManualContactBatchClaimResult>ClaimAsync(ManualTransferControl control,
        ManualContactBatchManifest manifest,string claimAttemptId,CancellationToken ct){
        var claim=await CreateClaimAsync(control,manifest,claimAttemptId,ct).ConfigureAwait(false);
        var response=await RequestAsync<ManualContactBatchManifest>(control,HttpMethod.Post,
            "/"+ManualTransferE2eProtocol.Id(manifest.BatchId)+"/accept",claim,ct,
            4*1024*1024).ConfigureAwait(false);
        ValidateProjection(response);
        ManualContactBatchProtocol.Require(response.BatchId==manifest.BatchId &&
            response.ManifestIdentity==manifest.ManifestIdentity &&
            response.Claim!=null && response.Claim.Claim==claim,"manual_e2e_claim_binding_invalid");
        ManualTransferE2eProtocol.Id(response.Claim!.ServerClaimId);return response.Claim;
    }
    /// <summary>
    /// The manifest must hold a claim made by this device under its current registered root, epoch
    /// and device key revision, and the claim's signature must verify.
    /// </summary>
    private void RequireClaim(ManualContactBatchManifest manifest,ManualTransferE2eState state){
        ManualContactBatchProtocol.Require(manifest.Claim!=null,"manual_e2e_claim_required");
        var claim=manifest.Claim!.Claim;
        ManualTransferE2eProtocol.Id(manifest.Claim.ServerClaimId);
        ManualContactBatchProtocol.Require(claim.Relay==Relay && claim.BatchId==manifest.BatchId &&
            claim.ManifestIdentity==manifest.ManifestIdentity && claim.RecipientParticipant==Participant &&
            claim.ClaimantDeviceId==DeviceId && claim.ReceiverRootKeyId==state.Root.KeySetId &&
            claim.ReceiverRootKeyHash==state.Root.KeySetHash && claim.ReceiverEpoch==state.Root.Epoch &&
            claim.ClaimantDeviceKeyRevision==state.DeviceKeyRevision &&
            claim.ClaimantDevicePublicHash==ManualTransferE2eProtocol.Hex(
                SHA256.HashData(ManualTransferE2eProtocol.B64(state.DevicePublicKey,65))),
            "manual_e2e_claim_binding_invalid");
        claim.Verify(state.Root.PublicKeySet(Relay));
    }
    /// <summary>
    /// The slot must equal, by ==, the slot stored at its own index in a structurally valid
    /// manifest.
    /// </summary>
    private static ManualContactBatchSlot ExactSlot(ManualContactBatchManifest manifest,
        ManualContactBatchSlot slot){
        ValidateProjection(manifest);
        ManualContactBatchProtocol.Require(slot.Index>=0 && slot.Index<manifest.Slots.Count &&
            manifest.Slots[slot.Index]==slot,"manual_e2e_batch_membership_invalid");
        return slot;
    }
    /// <summary>
    /// Downloads and decrypts one available slot into the caller's stream. It requires trusted
    /// metadata and this device's claim. The response must carry exactly one matching protocol
    /// header and envelope header, plus a length equal to the wire length when a length is given.
    /// </summary>
    public async Task DownloadAsync(ManualTransferControl control,
        ManualContactBatchManifest manifest,ManualContactBatchSlot slot,Stream privatePlain,
        CancellationToken ct){
        ExactSlot(manifest,slot);
        ManualContactBatchProtocol.Require(slot.Envelope!=null && slot.TransferId!=null &&
            slot.State=="available" && manifest.Selection.ExpiresAt>Now,
            "manual_e2e_payload_unavailable");
        await ReceiveMetadataAsync(control,manifest,SenderTrust.PinnedOnly,ct)
            .ConfigureAwait(false);
        var state=await _owner.GetRegisteredStateAsync(control,ct).ConfigureAwait(false);
        RequireClaim(manifest,state);
        var local=await _local(ct).ConfigureAwait(false);
        try{
            _owner.RequireLocal(local);
            // The content key is unwrapped before the request, so a key failure costs no download.
            using var key=ManualContactBatchCipher.UnwrapForContact(slot.Envelope!,local);
            // control receives a request factory, so it can build a fresh request whenever it
            // calls it.
            using var response=await control(()=>CreateRequest(
                HttpMethod.Get,"/"+ManualTransferE2eProtocol.Id(manifest.BatchId)+
                "/items/"+slot.Index+"/download",null,ct),ct).ConfigureAwait(false);
            if(!response.IsSuccessStatusCode)throw await FailureAsync(response,ct)
                .ConfigureAwait(false);
            ManualContactBatchProtocol.Require(
                OneHeader(response,"X-VellaTor-Manual-E2E")=="2" &&
                OneHeader(response,"X-VellaTor-Manual-Envelope")==slot.EnvelopeDigest &&
                (response.Content.Headers.ContentLength==null ||
                    response.Content.Headers.ContentLength==slot.Envelope!.Admission.WireLength),
                "manual_e2e_download_binding_invalid");
            await using var wire=await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // Decryption writes into the caller's stream; what the caller does with partial output
            // on failure is up to it.
            await ManualContactBatchCipher.DecryptAsync(wire,privatePlain,slot.Envelope!,key,ct)
                .ConfigureAwait(false);CheckCurrent(ct);
        }finally{local?.Dispose();}
    }
    /// <summary>
    /// Records, once per slot, that a decrypted file was committed locally. The file must match the
    /// decrypted length and hash and is flushed to disk first. A second call must produce an
    /// identical marker.
    /// </summary>
    public async Task RecordNativeCommitAsync(ManualTransferControl control,
        ManualContactBatchManifest manifest,ManualContactBatchSlot slot,string committedPath,
        CancellationToken ct){
        ExactSlot(manifest,slot);
        var metadata=await ReceiveMetadataAsync(control,manifest,SenderTrust.PinnedOnly,ct)
            .ConfigureAwait(false);
        // Single throws when the slot has no decrypted entry, for example because it has no
        // envelope.
        var logical=metadata.Items.Single(item=>item.Slot.Index==slot.Index).Logical;
        var state=await _owner.GetRegisteredStateAsync(control,ct).ConfigureAwait(false);
        RequireClaim(manifest,state);
        await ManualTransferE2eClient.ValidateFileAsync(committedPath,logical.Length,
            logical.Hash,ct).ConfigureAwait(false);
        // Opened for write only to force the file's data to disk.
        using(var flush=new FileStream(committedPath,FileMode.Open,FileAccess.ReadWrite,FileShare.Read))
            flush.Flush(true);
        var marker=new NativeCommit(manifest.BatchId,manifest.ManifestIdentity,slot.Index,
            slot.EnvelopeDigest,manifest.Claim!.ServerClaimId,DeviceId,state.Root.KeySetHash,
            state.Root.Epoch,state.DeviceKeyRevision,logical.Length,logical.Hash);
        var path=NativePath(manifest.BatchId,slot.Index);
        ManualTransferBatchStorage.DirectoryPrivate(Path.GetDirectoryName(path)!);
        await using var lease=await ManualTransferBatchStorage.LockAsync(path+".lock",ct)
            .ConfigureAwait(false);
        // Repeat calls are idempotent only for an identical marker; any other field value fails as
        // native_commit_changed.
        if(File.Exists(path)){
            ManualContactBatchProtocol.Require(
                ManualTransferBatchStorage.Read<NativeCommit>(path)==marker,
                "manual_e2e_native_commit_changed");
            return;
        }
        CheckCurrent(ct);
        ManualTransferBatchStorage.Write(path,marker);
    }
    /// <summary>
    /// Signs a receipt for one slot. It requires the claim and a native commit marker whose fields
    /// match this manifest, slot, claim and this device's current state.
    /// </summary>
    public async Task<ContactBatchReceipt>CreateReceiptAsync(ManualTransferControl control,
        ManualContactBatchManifest manifest,ManualContactBatchSlot slot,CancellationToken ct){
        ExactSlot(manifest,slot);
        ManualContactBatchProtocol.Require(slot.TransferId!=null,
            "manual_e2e_receipt_invalid");
        var state=await _owner.GetRegisteredStateAsync(control,ct).ConfigureAwait(false);
        RequireClaim(manifest,state);
        var path=NativePath(manifest.BatchId,slot.Index);
        ManualContactBatchProtocol.Require(File.Exists(path),
            "manual_e2e_native_commit_required");
        var marker=ManualTransferBatchStorage.Read<NativeCommit>(path);
        ManualContactBatchProtocol.Require(marker.BatchId==manifest.BatchId &&
            marker.ManifestIdentity==manifest.ManifestIdentity &&
            marker.Index==slot.Index && marker.EnvelopeDigest==slot.EnvelopeDigest &&
            marker.ServerClaimId==manifest.Claim!.ServerClaimId &&
            marker.ClaimantDeviceId==DeviceId && marker.ReceiverKeyHash==state.Root.KeySetHash &&
            marker.ReceiverEpoch==state.Root.Epoch && marker.DeviceRevision==state.DeviceKeyRevision,
            "manual_e2e_native_commit_required");
        var local=await _local(ct).ConfigureAwait(false);
        try{
            _owner.RequireLocal(local);
            var payload=new ContactBatchReceipt(2,Relay,manifest.BatchId,
                manifest.ManifestIdentity,slot.Index,slot.ClientTransferId,
                slot.TransferId,slot.EnvelopeDigest,marker.ServerClaimId,Participant,
                DeviceId,state.Root.KeySetId,state.Root.KeySetHash,state.Root.Epoch,
                state.DeviceKeyRevision,"");
            ManualContactBatchProtocol.Root(local.ExportPublic(),Relay,Participant,
                state.Root.KeySetId,state.Root.KeySetHash);
            CheckCurrent(ct);
            return payload with{Signature=Convert.ToBase64String(
                local.Sign(payload.SigningBytes()))};
        }finally{local?.Dispose();}
    }
    /// <summary>
    /// Builds a request to the contact-batch v1 path with the protocol header and the support proof
    /// interpretation header; a body is sent as JSON.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method,string suffix,byte[]? body,
        CancellationToken ct){
        CheckCurrent(ct);
        var request=new HttpRequestMessage(method,
            BaseUrl+"/manual-transfer-contact-batches/v1"+suffix);
        request.Headers.Add("X-VellaTor-Manual-E2E","2");
        request.Headers.Add("X-VellaTor-Support-Proof-Interpretation","registered-support-v1");
        if(body!=null){request.Content=new ByteArrayContent(body);
            request.Content.Headers.ContentType=new("application/json");}
        return request;
    }
    /// <summary>
    /// Serializes the body and enforces the byte limit on both request and response. Non-success
    /// statuses become FailureAsync exceptions, and the response is then decoded to T.
    /// </summary>
    private async Task<T>RequestAsync<T>(ManualTransferControl control,HttpMethod method,
        string suffix,object? body,CancellationToken ct,int limit=32*1024){
        CheckCurrent(ct);
        byte[]? bytes=body==null?null:JsonSerializer.SerializeToUtf8Bytes(
            body,ManualContactBatchProtocol.Json);
        ManualContactBatchProtocol.Require(bytes==null || bytes.Length<=limit,
            "manual_e2e_metadata_too_large");
        using var response=await control(()=>CreateRequest(method,suffix,bytes,ct),ct)
            .ConfigureAwait(false);
        if(!response.IsSuccessStatusCode)throw await FailureAsync(response,ct)
            .ConfigureAwait(false);
        var responseBytes=await ReadBoundedAsync(response.Content,limit,ct).ConfigureAwait(false);
        CheckCurrent(ct);
        // Only for preflight responses: a repeated supportProofInterpretation key is rejected by
        // scanning the raw JSON, since the typed decode does not reveal duplicates.
        if(typeof(T)==typeof(ManualContactBatchPreflight)){
            using var raw=JsonDocument.Parse(responseBytes);
            ManualContactBatchProtocol.Require(raw.RootElement.EnumerateObject().Count(x=>
                x.NameEquals("supportProofInterpretation"))<=1,
                "contact_batch_support_proof_interpretation_invalid");
        }
        return ManualContactBatchProtocol.Decode<T>(responseBytes,limit);
    }
    /// <summary>
    /// Reads a body of at most limit bytes. A declared Content-Length is checked first, then the
    /// running total as chunks arrive.
    /// </summary>
    internal static async Task<byte[]> ReadBoundedAsync(HttpContent content,int limit,
        CancellationToken ct){
        ManualContactBatchProtocol.Require(content.Headers.ContentLength==null ||
            content.Headers.ContentLength<=limit,"manual_e2e_metadata_too_large");
        await using var stream=await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var output=new MemoryStream();var buffer=new byte[8192];int count;
        while((count=await stream.ReadAsync(buffer,ct).ConfigureAwait(false))!=0){
            // Written as length <= limit - count to keep the sum from overflowing. With limit
            // 32768, 30000 bytes held and a 3000-byte chunk, 30000 <= 29768 fails.
            ManualContactBatchProtocol.Require(output.Length<=limit-count,
                "manual_e2e_metadata_too_large");
            output.Write(buffer,0,count);
        }
        return output.ToArray();
    }
    /// <summary>
    /// Turns a failed response into an HTTP exception with its status. The code is taken from the
    /// body only if it is allow-listed; otherwise the owner's backpressure reader may supply one. A
    /// body that is not JSON leaves the code null.
    /// </summary>
    private static async Task<ManualTransferE2eHttpException>FailureAsync(
        HttpResponseMessage response,CancellationToken ct){
        string? code=null;
        try{
            using var document=JsonDocument.Parse(await ReadBoundedAsync(
                response.Content,32*1024,ct).ConfigureAwait(false));
            if(document.RootElement.ValueKind==JsonValueKind.Object && document.RootElement.
                TryGetProperty("code",out var value) && value.ValueKind==JsonValueKind.String &&
                value.GetString() is {} parsed && FailureCodes.Contains(parsed))code=parsed;
            code ??= ManualTransferE2eHttpException.ReadRelayBackpressureCode(
                response.StatusCode,document.RootElement);
        }catch(JsonException){}
        return new((HttpStatusCode)response.StatusCode,code);
    }
    /// <summary>
    /// Null when the header is absent or repeated, so a duplicated header fails the equality checks
    /// that use it.
    /// </summary>
    private static string? OneHeader(HttpResponseMessage response,string name)=>
        response.Headers.TryGetValues(name,out var values) &&
        values.Count()==1?values.Single():null;
    /// <summary>
    /// Local proof that a slot's plaintext was committed. CreateReceiptAsync compares every binding
    /// field with the current claim and state.
    /// </summary>
    private sealed record NativeCommit(string BatchId,string ManifestIdentity,int Index,
        string EnvelopeDigest,string ServerClaimId,string ClaimantDeviceId,
        string ReceiverKeyHash,long ReceiverEpoch,long DeviceRevision,long LogicalLength,
        string LogicalHash);
    /// <summary>
    /// Persisted beside an outbox directory. Active false marks a released operation, whose
    /// ciphertext the sweep may remove after expiry.
    /// </summary>
    private sealed record Reference(string OperationId,string ClientBatchId,bool Active);
}

/*
 * Runs both ends of end-to-end encrypted contact batch transfers against the relay's contact-batch
 * endpoints. On the sender side, each item is encrypted into a private outbox directory under the
 * root. The outbox is bound to a durable operation reference and checked again against preflight
 * or the relay's first admitted binding before create, upload or mutation. On the receiver side, a
 * manifest is fetched and checked for structure, the per-slot metadata is opened, a signed claim
 * is made, and each item is downloaded and decrypted. A native-commit marker is written, and that
 * marker must exist before a signed receipt can be built. Identity, registration, trust and
 * verification generation come from the owning client. Outbox work is serialized by a
 * per-directory in-process semaphore plus a file lock, and CheckCurrent runs around awaits so a
 * result is not used after the owner stops being current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Crypto;
using VellaTor.Core.NetworkFallback;
using AndroidRequest = System.Net.Http.HttpRequestMessage;

namespace VellaTor.Core.Transfers;

#pragma warning disable CA1031

/// <summary>Contact batch transport for end-to-end encrypted manual transfers.</summary>
public sealed partial class ManualContactBatchE2eClient
{
    /// <summary>
    /// Owning transfer client. It supplies relay, participant and device identity, registered key
    /// state, trust resolution and retrying verified reads.
    /// </summary>
    private readonly ManualTransferE2eClient _owner;
    /// <summary>
    /// Root directory for the private local state: outbox, native, claims and private-downloads.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Loads the local contact key set. Every caller disposes the result with using and passes it
    /// to RequireLocal before use.
    /// </summary>
    private readonly Func<CancellationToken, Task<ContactClipboardKeySet?>> _local;
    private readonly Func<DeviceKeyPair?> _device;
    /// <summary>
    /// Per-operation cache of sender-key roots keyed by batch id. It is non-null only on clients
    /// made by CreateVerifiedOperation, and it is emptied when that operation is invalidated.
    /// </summary>
    private ConcurrentDictionary<string, ManualTransferRoot>? _operationSenderKeys;
    /// <summary>
    /// Process-wide semaphores keyed by outbox directory path. They are taken before the matching
    /// file lock, so work inside one process is serialized before other processes are excluded.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);
    /// <summary>
    /// Allowlist of relay error codes. FailureAsync passes a relay "code" through only if it
    /// appears here; any other code is dropped.
    /// </summary>
    private static readonly HashSet<string> FailureCodes = new(StringComparer.Ordinal)
    {"contact_batch_admitted_binding_invalid","contact_batch_admitted_binding_unavailable","contact_batch_admitted_binding_unknown","batch_already_claimed","batch_already_committed","batch_manifest_revision_mismatch","contact_batch_admission_disabled","contact_batch_authority_changed","contact_batch_cannot_decline","contact_batch_capability_binding_invalid","contact_batch_ciphertext_form_invalid","contact_batch_ciphertext_form_required","contact_batch_ciphertext_form_too_large","contact_batch_claim_binding_invalid","contact_batch_claim_key_changed","contact_batch_claim_required","contact_batch_commit_race","contact_batch_incomplete","contact_batch_index_invalid","contact_batch_invalid_receipt_indices","contact_batch_item_not_reserved","contact_batch_item_unavailable","contact_batch_limit_exceeded","contact_batch_metadata_invalid","contact_batch_metadata_too_large","contact_batch_not_found","contact_batch_not_offered","contact_batch_not_preparing","contact_batch_offer_limit_reached","contact_batch_permission_revoked","contact_batch_receipt_binding_invalid","contact_batch_receiver_capability_required","contact_batch_recipient_invalid","contact_batch_support_proof_upgrade_required","contact_batch_support_proof_interpretation_invalid","contact_batch_recipient_upgrade_required","contact_batch_sender_binding_invalid","contact_batch_storage_lost","contact_batch_upload_in_progress","manual_e2e_account_unavailable","manual_e2e_admission_mismatch","manual_e2e_admission_required","manual_e2e_ciphertext_hash_mismatch","manual_e2e_device_approval_required","manual_e2e_relay_upgrade_required","manual_e2e_recipient_upgrade_required","manual_e2e_recipient_setup_pending","manual_e2e_sender_key_changed","manual_e2e_recipient_key_changed","manual_e2e_review_contact_security_code","manual_e2e_key_changed_review_required","manual_e2e_session_changed","manual_e2e_version_unsupported"};
    /// <summary>
    /// Durable link between an outbox and a caller operation. While Active is true, the sweep keeps
    /// the outbox's ciphertext.
    /// </summary>
    private sealed record Reference(string OperationId, string ClientBatchId, bool Active);
    /// <summary>
    /// Record of a receiver-side commit of one slot. It is compared by record value equality, both
    /// when the same commit is repeated and when a receipt is built.
    /// </summary>
    private sealed record NativeCommit(string BatchId, string ManifestIdentity, int Index, string EnvelopeDigest, string ServerClaimId, string ClaimantDeviceId, string ReceiverKeyHash, long ReceiverEpoch, long DeviceRevision, long LogicalLength, string LogicalHash);
    /// <summary>Stall bound for small single-response downloads.</summary>
    internal TimeSpan SmallDownloadIdleTimeout { get; set; } = TspuTransportBudget.DefaultStreamIdleTimeout;
    /// <summary>
    /// The trusted and firstUse delegates are accepted here but not kept; only the owner, root,
    /// local-key loader and device loader are stored.
    /// </summary>
    internal ManualContactBatchE2eClient(ManualTransferE2eClient owner,string root,
        Func<CancellationToken,Task<ContactClipboardKeySet?>> local,
        Func<Guid,CancellationToken,Task<ContactClipboardPublicKeySet?>>trusted,
        Func<DeviceKeyPair?> device,
        Func<Guid,ContactClipboardPublicKeySet,bool,CancellationToken,Task<ContactClipboardPublicKeySet?>>firstUse)
    { _owner=owner; _root=root; _local=local; _device=device; }
    /// <summary>
    /// These identity members forward to the owner, so every binding check below compares against
    /// the owner's current values.
    /// </summary>
    public string BaseUrl => _owner.BaseUrl;
    public string Relay => _owner.Relay;
    public string Participant => _owner.Participant;
    public string DeviceId => _owner.DeviceId;
    internal TimeSpan BodyIdleTimeout => _owner.ContactBodyIdleTimeout;
    /// <summary>
    /// Called at entry and again before a result is returned or written. A change in the owner's
    /// state during an await is therefore caught before that result is used.
    /// </summary>
    public void CheckCurrent(CancellationToken ct) => _owner.CheckCurrent(ct);
    /// <summary>
    /// Opens a verified operation scope on the owner and builds its contact-batch client with a
    /// fresh sender-key cache. Wiring OperationInvalidated to keys.Clear drops cached keys as soon
    /// as the owner invalidates the operation.
    /// </summary>
    public ManualContactBatchE2eClient CreateVerifiedOperation(out IDisposable lifetime)
    {
        var owner = _owner.CreateVerifiedOperation(out lifetime);
        var client = owner.CreateContactBatchClient();
        var keys = client._operationSenderKeys = new(StringComparer.Ordinal);
        owner.OperationInvalidated = keys.Clear;
        return client;
    }

    /// <summary>
    /// Returns the owner's cached upload manifest when one exists. Otherwise it validates the
    /// mutation and caches the result together with the generation read before validation. The
    /// owner can then tell whether verification was invalidated while the await was running.
    /// </summary>
    public async Task<ManualContactBatchManifest> ValidateSenderMutationForUploadAsync(ManualTransferControl control,
        string batchId,CancellationToken ct)
    {
        if(_owner.TryGetUploadManifest(batchId,out var cached)){CheckCurrent(ct);return cached;}
        var generation=_owner.UploadManifestGeneration;var manifest=await ValidateSenderMutationAsync(control,batchId,ct);
        _owner.CacheUploadManifest(batchId,manifest,generation);return manifest;
    }
    internal void InvalidateOperationVerification()=>_owner.InvalidateOperationVerification();

    /// <summary>
    /// Uses the operation cache first. On a miss it asks the relay for the batch's sender key; the
    /// value is cached only by ReceiveMetadataAsync.
    /// </summary>
    async Task<ManualTransferRoot> SenderKeyAsync(ManualTransferControl control,string batchId,CancellationToken ct)
    {
        if(_operationSenderKeys?.TryGetValue(batchId,out var cached)==true)return cached;
        return await RequestAsync<ManualTransferRoot>(control,HttpMethod.Get,
            "/"+ManualTransferE2eProtocol.Id(batchId)+"/sender-key",null,ct);
    }

    /// <summary>
    /// Current time in Unix seconds, the unit used by every ExpiresAt comparison in this class.
    /// </summary>
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// The operation id passes through Id before it becomes a file name, so only an id that passes
    /// that check becomes an outbox path.
    /// </summary>
    string Outbox(string operation) => Path.Combine(_root,"outbox",ManualTransferBatchStorage.Name(ManualTransferE2eProtocol.Id(operation)));
    /// <summary>
    /// One marker file per batch slot, for example "&lt;name&gt;-3.json" for slot 3.
    /// </summary>
    string NativePath(string batch,int index) => Path.Combine(_root,"native",ManualTransferBatchStorage.Name(ManualTransferE2eProtocol.Id(batch))+"-"+index.ToString()+".json");

    /// <summary>Binds the public client batch identity to the durable operation reference before local admission.</summary>
    public void RegisterBatchOutboxReference(string operationId,string clientBatchId)
    {
        // Must still be current before any file is touched.
        CheckCurrent(CancellationToken.None);
        // The result of Id is discarded; the call only checks the client batch id before it is
        // bound.
        ManualTransferE2eProtocol.Id(clientBatchId);var outbox=Outbox(operationId);
        ManualTransferBatchStorage.DirectoryPrivate(Path.GetDirectoryName(outbox));
        // Non-blocking lock. If another holder owns the outbox, the call fails with "busy" instead
        // of waiting.
        using var _=ManualTransferBatchStorage.TryLock(outbox+".lock")??throw new IOException("The prepared operation is busy.");
        var path=outbox+".batch-reference.json";
        // Re-registering is idempotent only for the same operation, the same client batch, and a
        // reference that is still active. A released (inactive) reference is reported as changed
        // or expired.
        if(File.Exists(path))
        {
            var existing=ManualTransferBatchStorage.Read<Reference>(path,65_536);
            ManualContactBatchProtocol.Require(existing.OperationId==operationId&&
                existing.ClientBatchId==clientBatchId&&existing.Active,
                "manual_e2e_prepared_operation_changed_or_expired");return;
        }
        // A new reference starts active, which protects the outbox from SweepExpiredLocal.
        ManualTransferBatchStorage.Write(path,new Reference(operationId,clientBatchId,true));
    }

    /// <summary>
    /// Releases the binding by marking it inactive rather than deleting it. If no reference exists,
    /// the call does nothing.
    /// </summary>
    public async Task ReleaseBatchOutboxReferenceAsync(string operationId,string clientBatchId,
        CancellationToken ct)
    {
        CheckCurrent(ct);var directory=Outbox(operationId);
        ManualTransferBatchStorage.DirectoryPrivate(Path.GetDirectoryName(directory));
        // Unlike registration, release waits for the lock instead of failing when the outbox is
        // busy.
        await using var _=await ManualTransferBatchStorage.LockAsync(directory+".lock",ct);
        var path=directory+".batch-reference.json";
        if(!File.Exists(path))return;
        var existing=ManualTransferBatchStorage.Read<Reference>(path,65_536);
        // Active is not required here, so releasing an already released reference succeeds and
        // rewrites it as inactive.
        ManualContactBatchProtocol.Require(existing.OperationId==operationId&&
            existing.ClientBatchId==clientBatchId,"manual_e2e_send_binding_invalid");
        // Checked again after the lock wait, because waiting may have taken arbitrarily long.
        CheckCurrent(ct);ManualTransferBatchStorage.Write(path,existing with {Active=false});
    }

    /// <summary>
    /// Returns the prepared payload recorded in the outbox's state.json, or null if the item was
    /// never prepared. The read is capped at 65,536 bytes.
    /// </summary>
    public ManualContactBatchPreparedPayload? LocalSent(string operationId)
    {
        CheckCurrent(CancellationToken.None);
        var state=Path.Combine(Outbox(operationId),"state.json");
        return File.Exists(state)?ManualTransferBatchStorage.Read<ManualContactBatchPreparedPayload>(state,65_536):null;
    }

    /// <summary>
    /// Removes abandoned and expired local outbox data. Outboxes that are busy, actively
    /// referenced, or unreadable are left alone.
    /// </summary>
    public void SweepExpiredLocal(CancellationToken ct)
    {
        CheckCurrent(ct);var outbox=Path.Combine(_root,"outbox");
        if(!Directory.Exists(outbox))return;
        // Folds each directory name to its key by cutting at ".preparing-". For example, "abc" and
        // "abc.preparing-9f0e" both map to "abc", so one pass handles a committed outbox and its
        // leftovers.
        foreach(var key in Directory.EnumerateDirectories(outbox).Select(path=>Path.GetFileName(path).Split(".preparing-",
            StringSplitOptions.None)[0]).Distinct(StringComparer.Ordinal).ToArray())
        {
            var directory=Path.Combine(outbox,key);var gate=Gates.GetOrAdd(directory,_=>new SemaphoreSlim(1,1));
            // Skips, without waiting, a directory that another task in this process is using.
            if(!gate.Wait(0))continue;
            try
            {
                // Skips a directory whose file lock another holder currently owns.
                using var lease=ManualTransferBatchStorage.TryLock(directory+".lock");if(lease is null)continue;
                CheckCurrent(ct);
                // Because PrepareAsync holds both the gate and the lock while a preparing
                // directory exists, any preparing directory seen here belongs to an interrupted
                // attempt.
                foreach(var preparing in Directory.EnumerateDirectories(outbox,key+".preparing-*"))
                    Directory.Delete(preparing,true);
                // Removes any plaintext staged copy left inside the committed directory.
                var source=Path.Combine(directory,"source");if(File.Exists(source))File.Delete(source);
                var reference=directory+".batch-reference.json";
                // An active reference means the caller's operation still needs this ciphertext, so
                // the directory is skipped.
                if(File.Exists(reference))
                {
                    try
                    {
                        if(ManualTransferBatchStorage.Read<Reference>(reference,65_536).Active)continue;
                    }catch
                    {
                        // Preserve an unreadable durable protection rather than
                        // treating corruption as proof that the bound operation
                        // can tolerate deletion.
                        continue;
                    }
                }
                // Without state.json there is no expiry to judge, so the directory is kept.
                var state=Path.Combine(directory,"state.json");if(!File.Exists(state))continue;
                var payload=ManualTransferBatchStorage.Read<ManualContactBatchPreparedPayload>(state,65_536);
                // Ciphertext is deleted only after a 300-second grace period past expiry, and
                // state.json stays. For example, with ExpiresAt 1,000 the file goes at Now 1,301
                // (1,000 < 1,001) but stays at Now 1,300. A later resume then fails with
                // payload_unavailable.
                if(payload.Envelope.Admission.Context.ExpiresAt<Now-300&&
                    File.Exists(Path.Combine(directory,"ciphertext")))
                    File.Delete(Path.Combine(directory,"ciphertext"));
            }finally{gate.Release();}
        }
    }

    /// <summary>
    /// Preflight for a new admission, so the core call requires the recipient to be eligible. The
    /// whole read runs under the owner's verified-read retry.
    /// </summary>
    public Task<ManualContactBatchPreflight> GetPreflightAsync(ManualTransferControl control,string recipientUserId,
        SenderTrust trust,CancellationToken ct)=>_owner.RetryVerifiedReadAsync(()=>
        GetPreflightCoreAsync(control,recipientUserId,trust,true,ct));
    /// <summary>
    /// Same lookup as TryGetAdmittedBindingAsync, but a missing binding becomes
    /// contact_batch_admitted_binding_unknown.
    /// </summary>
    public async Task<ManualContactBatchAdmittedBinding>GetPreflightForExistingBatchAsync(
        ManualTransferControl control,string recipientUserId,string clientBatchId,string manifestIdentity,
        CancellationToken ct)
        => await TryGetAdmittedBindingAsync(control,recipientUserId,clientBatchId,manifestIdentity,ct)
            ?? throw new ManualTransferE2eException("contact_batch_admitted_binding_unknown");

    /// <summary>
    /// A null result is passed through unchanged, which lets ValidateCreateAsync fall back to a
    /// fresh preflight.
    /// </summary>
    public Task<ManualContactBatchAdmittedBinding?>TryGetAdmittedBindingAsync(ManualTransferControl control,
        string recipientUserId,string clientBatchId,string manifestIdentity,CancellationToken ct)
        =>_owner.RetryVerifiedReadAsync<ManualContactBatchAdmittedBinding?>(()=>
            GetAdmittedBindingCoreAsync(control,recipientUserId,clientBatchId,manifestIdentity,ct));

    /// <summary>
    /// Fetches and checks a recipient preflight. The relay-declared versions, relay and recipient
    /// are checked first. Then the sender identity is checked against the local keys, and the
    /// recipient keys against the trust store and support proof. Epochs are recorded only after all
    /// checks pass.
    /// </summary>
    async Task<ManualContactBatchPreflight> GetPreflightCoreAsync(
        ManualTransferControl control,string recipientUserId,
        SenderTrust trust,bool newAdmission,CancellationToken ct)
    {
        CheckCurrent(ct);
        ManualTransferE2eProtocol.Id(recipientUserId);
        await _owner.EnsureRegisteredAsync(control,ct);
        // Each preflight also sweeps expired local outbox data.
        SweepExpiredLocal(ct);
        var value=await RequestAsync<ManualContactBatchPreflight>(control,HttpMethod.Get,
            "/preflight?recipientUserId="+Uri.EscapeDataString(recipientUserId),null,ct);
        // Only API version 1, crypto version 2, this relay, the requested recipient, and a
        // positive permission generation are accepted.
        ManualContactBatchProtocol.Require(value.ApiVersion==1&&value.CryptoVersion==2&&value.Relay==Relay&&
            value.RecipientUserId==recipientUserId&&
            value.RelationshipPermissionGeneration>0,"manual_e2e_recipient_binding_invalid");
        // Existing batches may be checked against a recipient who is no longer eligible; only a
        // new admission requires Eligible.
        ManualContactBatchProtocol.Require(!newAdmission||value.Eligible,"contact_batch_not_eligible");
        using var local=await _local(ct);_owner.RequireLocal(local);
        // The sender key set the relay reports must be the one whose public keys this device holds
        // locally.
        ManualContactBatchProtocol.Root(local!.ExportPublic(),Relay,value.Sender.ParticipantId,
            value.Sender.KeySetId,value.Sender.KeySetHash);
        // Rejects a preflight whose sender is not this participant, whose recipient is this
        // participant, or whose recipient epoch is not positive.
        ManualContactBatchProtocol.Require(value.Sender.ParticipantId==Participant&&
            value.Recipient.ParticipantId!=Participant&&value.Recipient.Epoch>0,"manual_e2e_recipient_invalid");
        // Resolves the recipient's keys under the caller's trust mode. RequireRoot then ties the
        // relay-reported root to the resolved key set.
        var recipient=await _owner.TrustedAsync(value.Recipient.ParticipantId,ct,value.Recipient,trust);
        _owner.RequireRoot(value.Recipient,recipient);
        // The support proof is checked against the current time, with the new-admission flag
        // passed through.
        ManualContactBatchSupportProof.Verify(value,recipient,Now,true,newAdmission);
        _owner.ObserveEpoch(value.Sender);
        _owner.ObserveEpoch(value.Recipient);
        CheckCurrent(ct);return value;
    }

    /// <summary>
    /// Publishes this device's and account's batch capability. Both capabilities are created from
    /// the same local keys, registered root epoch and attestation timestamp.
    /// </summary>
    public async Task RegisterCapabilityAsync(ManualTransferControl control,CancellationToken ct)
    {
        var state=await _owner.GetRegisteredStateAsync(control,ct);
        using var local=await _local(ct);_owner.RequireLocal(local);
        using var device=_device();
        var attested=Now;
        var registration=new ManualContactBatchCapabilityRegistration(
            ManualContactBatchDeviceCapability.Create(local!,DeviceId,
                ManualTransferE2eProtocol.DevicePublic(device),state.Root.Epoch,state.DeviceKeyRevision,attested),
            ManualContactBatchAccountCapability.Create(local!,state.Root.Epoch,attested));
        // The response is read as raw JSON because only its version fields are checked.
        var response=await RequestAsync<JsonElement>(control,HttpMethod.Put,"/capability",
            registration,ct);
        // Anything other than an object with integer apiVersion 1 and cryptoVersion 2 is treated
        // as a relay that needs an upgrade.
        ManualContactBatchProtocol.Require(response.ValueKind==JsonValueKind.Object&&
            response.TryGetProperty("apiVersion",out var api)&&api.ValueKind==JsonValueKind.Number&&
            api.TryGetInt32(out var apiVersion)&&apiVersion==1&&
            response.TryGetProperty("cryptoVersion",out var crypto)&&crypto.ValueKind==JsonValueKind.Number&&
            crypto.TryGetInt32(out var cryptoVersion)&&cryptoVersion==2,"manual_e2e_relay_upgrade_required");
    }

    /// <summary>
    /// Prepares or resumes one item under the owner's verified-read retry.
    /// </summary>
    public Task<ManualContactBatchPreparedPayload> PrepareBatchItemAsync(ManualTransferControl control,string sourcePath,
        ManualContactBatchContext context,long expectedLength,string expectedHash,string note,CancellationToken ct)
        =>_owner.RetryVerifiedReadAsync(()=>PrepareAsync(control,sourcePath,context,expectedLength,expectedHash,note,ct));

    /// <summary>Resume already-prepared ciphertext without a source file.</summary>
    public Task<ManualContactBatchPreparedPayload> LoadPreparedBatchItemForResumeAsync(
        ManualTransferControl control,ManualContactBatchContext context,long expectedLength,string expectedHash,
        string note,CancellationToken ct)=>
        PrepareAsync(control,null,context,expectedLength,expectedHash,note,ct);

    /// <summary>
    /// Encrypts one item into its outbox, or returns the existing prepared payload if the same
    /// context was prepared before. Bindings and keys are checked before the directory gate is
    /// taken. All file work happens under the gate and the file lock.
    /// </summary>
    async Task<ManualContactBatchPreparedPayload> PrepareAsync(ManualTransferControl control,string? sourcePath,
        ManualContactBatchContext context,long expectedLength,string expectedHash,string note,CancellationToken ct)
    {
        CheckCurrent(ct);context.Validate();
        // Only the hash format is checked here; the source content is compared with it after
        // staging.
        ManualTransferE2eProtocol.HashBytes(expectedHash);
        ManualTransferBatchLimits.ValidateWire(expectedLength,RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer(BaseUrl));
        // The pattern assigns the canonical note text to note inside the condition. The comparison
        // after it holds for any value, so only CanSubmit decides, and every later step uses the
        // canonical form.
        ManualContactBatchProtocol.Require(TransferNoteText.Validate(note) is {CanSubmit:true,Text:var canonical}&&(note=canonical)==canonical,"manual_e2e_note_invalid");
        // The context must name this relay and sender, carry the device binding derived for this
        // device and operation, and not yet be expired.
        ManualContactBatchProtocol.Require(context.Relay==Relay&&context.SenderAccount==Participant&&
            context.SenderDeviceBinding==ManualContactBatchProtocol.DeviceBinding(Relay,Participant,DeviceId,
                context.OperationId)&&context.ExpiresAt>Now,"manual_e2e_send_binding_invalid");
        // Bind the caller-owned operation reference before preparing, so a
        // restart cannot sweep its source between prepare and upload.
        RegisterBatchOutboxReference(context.OperationId,context.ClientBatchId);
        await _owner.EnsureRegisteredAsync(control,ct);
        using var local=await _local(ct);_owner.RequireLocal(local);
        ManualContactBatchProtocol.Root(local!.ExportPublic(),Relay,Participant,
            context.SenderKeyId,context.SenderKeyHash);
        // The sender epoch in the context must still be the registered root epoch.
        ManualContactBatchProtocol.Require(
            (await _owner.GetRegisteredStateAsync(control,ct)).Root.Epoch==context.SenderEpoch,
            "manual_e2e_sender_key_changed");
        // Only an already pinned recipient is accepted; no root is supplied, so nothing new can be
        // pinned here.
        var recipient=await _owner.TrustedAsync(context.ReceiverAccount,ct,null,SenderTrust.PinnedOnly);
        ManualContactBatchProtocol.Root(recipient,Relay,context.ReceiverAccount,
            context.ReceiverKeyId,context.ReceiverKeyHash);
        // The context carries the SHA-256 of the recipient's receive key. A mismatch means the
        // pinned key is not the one the context was built for.
        ManualContactBatchProtocol.Require(ManualTransferE2eProtocol.Hex(SHA256.HashData(recipient.ReceivePublicKey))==context.ReceiverPublicHash,"manual_e2e_wrong_recipient");
        var directory=Outbox(context.OperationId);
        // Same gate-then-lock order as the sweep. The sweep only tries and never waits, so the two
        // cannot block each other.
        var gate=Gates.GetOrAdd(directory,_=>new SemaphoreSlim(1,1));await gate.WaitAsync(ct);
        try
        {
            await using var lease=await ManualTransferBatchStorage.LockAsync(directory+".lock",ct);
            CheckCurrent(ct);
            var state=Path.Combine(directory,"state.json");
            // Resume path. A cached payload is reused only if its manifest and admission still
            // verify and its context, length, hash, note and wire length all match the current
            // request.
            if(File.Exists(state))
            {
                var cached=ManualTransferBatchStorage.Read<ManualContactBatchPreparedPayload>(state,65_536);
                cached.Envelope.ValidateManifest();
                cached.Envelope.Admission.Verify(local.ExportPublic());
                ManualContactBatchProtocol.Require(cached.WirePath==Path.Combine(directory,"ciphertext")&&
                    cached.Envelope.Admission.Context==context&&cached.Logical.Length==expectedLength&&
                    cached.Logical.Hash==expectedHash&&cached.Logical.Note==note&&
                    cached.Envelope.Admission.WireLength==ManualTransferBatchLimits.WireLength(expectedLength),
                    "manual_e2e_prepared_operation_changed_or_expired");
                // A missing ciphertext, for example one deleted by the sweep after expiry, is
                // reported as payload_unavailable rather than as an I/O error.
                try{
                    await ManualTransferE2eClient.ValidateFileAsync(cached.WirePath,
                        cached.Envelope.Admission.WireLength,cached.Envelope.Admission.WireHash,ct);
                }catch(FileNotFoundException){
                    throw new ManualTransferE2eException("manual_e2e_payload_unavailable");
                }
                CheckCurrent(ct);return cached;
            }
            // A fresh preparation needs the source file.
            ManualContactBatchProtocol.Require(sourcePath is not null,"manual_e2e_payload_unavailable");
            // A uniquely named sibling directory. Its name matches the sweep's ".preparing-"
            // pattern, so an interrupted attempt is cleaned up later.
            var preparing=directory+".preparing-"+Guid.NewGuid().ToString("N");
            ManualTransferBatchStorage.DirectoryPrivate(preparing);
            try
            {
                var sourcePathPrivate=Path.Combine(preparing,"source");
                // Copies the source into the private directory first. Encryption then reads a copy
                // that later changes to the original cannot affect, and the copy must match the
                // expected length and hash.
                var source=await ManualTransferE2eClient.StageSourceAsync(
                    sourcePath!,sourcePathPrivate,expectedLength,ct);
                ManualContactBatchProtocol.Require(source.Length==expectedLength&&
                    source.Hash==expectedHash,"manual_e2e_source_changed");
                ManualContactBatchEnvelope envelope;
                await using(var sourceStream=new FileStream(sourcePathPrivate,FileMode.Open,FileAccess.Read,
                    FileShare.Read,65_536,
                    FileOptions.SequentialScan|FileOptions.Asynchronous))
                await using(var wire=ManualTransferBatchStorage.CreatePrivate(Path.Combine(preparing,"ciphertext")))
                {
                    // Encrypts into the ciphertext file for the recipient's receive key, signing
                    // with the local keys. Flush(true) forces the bytes to disk before state.json
                    // is written.
                    envelope=await ManualContactBatchCipher.EncryptAsync(sourceStream,expectedLength,expectedHash,note,
                        wire,context,recipient.ReceivePublicKey,local,ct);
                    wire.Flush(true);
                }
                // The plaintext copy is removed before the directory is published.
                File.Delete(sourcePathPrivate);
                // WirePath names the final directory, not the preparing one, because the
                // ciphertext lives there after the move.
                var value=new ManualContactBatchPreparedPayload(Path.Combine(directory,"ciphertext"),envelope,
                    new ManualTransferEncryptedManifest(expectedLength,expectedHash,note),Now);
                // state.json is written inside the preparing directory. Until the move, the final
                // path has no state.json, so a crash leaves only a preparing directory.
                ManualTransferBatchStorage.Write(Path.Combine(preparing,"state.json"),value);
                CheckCurrent(ct);
                ManualTransferBatchStorage.Move(preparing,directory);
                // Return success only after the committed directory entry is
                // durable too, so a restart cannot lose this new outbox.
                if(!OperatingSystem.IsWindows())
                    ManualTransferBatchStorage.FlushDirectory(Path.GetDirectoryName(directory));
                return value;
            }
            finally{if(Directory.Exists(preparing))Directory.Delete(preparing,true);}
        }
        finally{gate.Release();}
    }

    /// <summary>
    /// Builds and signs a batch admission over the selection and item envelopes, using this device
    /// id and the local keys.
    /// </summary>
    public async Task<ManualContactBatchAdmission>
        CreateAdmissionAsync(ContactBatchSelection selection,
            IReadOnlyList<ManualContactBatchEnvelope> envelopes,CancellationToken ct)
    {
        CheckCurrent(ct);
        using var local=await _local(ct);_owner.RequireLocal(local);
        var admission=ManualContactBatchAdmission.Create(selection,envelopes,DeviceId,
            local!);
        CheckCurrent(ct);return admission;
    }

    /// <summary>
    /// Validates an envelope by its admission.
    /// </summary>
    public Task ValidateUploadAsync(ManualTransferControl control,ManualContactBatchEnvelope envelope,
        CancellationToken ct)=>ValidateUploadAsync(control,envelope.Admission,ct);

    /// <summary>Validates an item admission against its locally prepared ciphertext
    /// and the current sender epoch.</summary>
    public async Task ValidateUploadAsync(ManualTransferControl control,
        ManualContactBatchItemAdmission admission,CancellationToken ct)
    {
        CheckCurrent(ct);
        using var local=await _local(ct);_owner.RequireLocal(local);
        admission.Verify(local!.ExportPublic());
        var context=admission.Context;
        ManualContactBatchProtocol.Require(context.Relay==Relay&&
            context.SenderAccount==Participant&&context.ExpiresAt>Now&&
            context.SenderDeviceBinding==ManualContactBatchProtocol.DeviceBinding(
                Relay,Participant,DeviceId,context.OperationId),"manual_e2e_send_binding_invalid");
        var prepared=LocalSent(context.OperationId)??
            throw new ManualTransferE2eException("manual_e2e_payload_unavailable");
        // Comparing digests guarantees that the stored prepared payload, and not some other item,
        // is the one being uploaded.
        ManualContactBatchProtocol.Require(prepared.Envelope.Admission.Digest()==admission.Digest(),"manual_e2e_prepared_payload_changed");
        await ManualTransferE2eClient.ValidateFileAsync(prepared.WirePath,admission.WireLength,
            admission.WireHash,ct);
        ManualContactBatchProtocol.Require(
            (await _owner.GetRegisteredStateAsync(control,ct)).Root.Epoch==context.SenderEpoch,
            "manual_e2e_sender_key_changed");
        CheckCurrent(ct);
    }

    /// <summary>
    /// Re-checks a batch create request before it is sent.
    /// </summary>
    public async Task ValidateCreateAsync(ManualTransferControl control,
        ManualContactBatchCreate create,CancellationToken ct)
    {
        CheckCurrent(ct);
        // Handler-local inputs may take arbitrarily long between preflight and
        // serialization, so admission re-verifies current recipient relation,
        // remaining batch window, each serialized item, and its authority.
        ManualTransferE2eProtocol.Id(create.RecipientUserId);ManualTransferE2eProtocol.Id(create.ClientBatchId);
        var selection=create.Selection;
        // The admission must cover exactly this selection and these envelopes.
        create.Admission.ValidateMembership(selection,create.Envelopes);
        ManualContactBatchProtocol.Require(
            create.ClientBatchId==selection.ClientBatchId&&
            selection.SenderAccount==Participant&&selection.Relay==Relay&&
            selection.ExpiresAt>Now&&
            create.Admission.SenderDeviceBinding==
                ManualContactBatchProtocol.BatchDeviceBinding(Relay,Participant,
                    DeviceId,selection.ClientBatchId),
            "manual_e2e_send_binding_invalid");
        // A retry may target a batch the relay already admitted with an older
        // generation. Its exact server binding, not current recipient policy,
        // is the durable contract for that idempotent request.
        var admitted=await TryGetAdmittedBindingAsync(control,create.RecipientUserId,
            create.ClientBatchId,create.Admission.Digest(),ct);
        if(admitted is not null)RequireAdmittedSelection(admitted,selection);
        else
        {
            // No earlier admission exists, so the selection must match a fresh pinned-only
            // preflight field by field, and within its limits.
            var preflight=await GetPreflightAsync(control,create.RecipientUserId,
                SenderTrust.PinnedOnly,ct);
            // The total wire cap is the smaller of 2 GiB (2,147,483,648 bytes) and the relay's
            // limit. For example, a relay limit of 5 GiB still caps the batch at 2 GiB. Each item
            // must also fit the per-item limit.
            ManualContactBatchProtocol.Require(
                preflight.Sender.KeySetId==selection.SenderKeyId&&
                preflight.Sender.KeySetHash==selection.SenderKeyHash&&
                preflight.Sender.Epoch==selection.SenderEpoch&&
                preflight.Recipient.ParticipantId==selection.ReceiverAccount&&
                preflight.Recipient.KeySetId==selection.ReceiverKeyId&&
                preflight.Recipient.KeySetHash==selection.ReceiverKeyHash&&
                preflight.Recipient.Epoch==selection.ReceiverEpoch&&
                preflight.RelationshipPermissionGeneration==
                    selection.RelationshipPermissionGeneration&&
                selection.ItemCount<=preflight.MaxItemsPerBatch&&
                create.Admission.TotalWireBytes<=
                    Math.Min(2L*1024*1024*1024,preflight.MaxWireBytesPerBatch)&&
                create.Envelopes.All(item=>item.Admission.WireLength<=
                    preflight.MaxWireBytesPerItem),
                "manual_e2e_recipient_binding_invalid");
        }
        // Whichever path was taken, the batch admission must verify with the local public keys.
        using var local=await _local(ct);_owner.RequireLocal(local);
        create.Admission.Verify(local!.ExportPublic());
        // Every envelope is then checked against its own prepared ciphertext and the current
        // epoch.
        foreach(var envelope in create.Envelopes)
            await ValidateUploadAsync(control,envelope.Admission,ct);
    }

    /// <summary>
    /// Checks that a claim matches the current manifest, this device and the registered state, then
    /// verifies its signature with the registered root.
    /// </summary>
    public async Task ValidateClaimAsync(ManualTransferControl control,ContactBatchClaim claim,CancellationToken ct)
    {
        var manifest=await GetManifestAsync(control,claim.BatchId,ct);
        await ReceiveMetadataAsync(control,manifest,SenderTrust.PinnedOnly,ct);
        var state=await _owner.GetRegisteredStateAsync(control,ct);
        // The offered revision must match the current manifest, unless the manifest already
        // records this exact claim, as it does after the relay has accepted it.
        ManualContactBatchProtocol.Require(
            claim.Relay==Relay&&claim.ManifestIdentity==manifest.ManifestIdentity&&
            (claim.OfferedManifestRevision==manifest.ManifestRevision||
             manifest.Claim?.Claim==claim)&&
            claim.RecipientParticipant==Participant&&
            claim.ClaimantDeviceId==DeviceId&&claim.ReceiverEpoch==state.Root.Epoch&&
            claim.ClaimantDeviceKeyRevision==state.DeviceKeyRevision&&
            claim.ClaimantDevicePublicHash==ManualTransferE2eProtocol.Hex(
                SHA256.HashData(ManualTransferE2eProtocol.B64(state.DevicePublicKey,65))),
            "manual_e2e_claim_binding_invalid");
        claim.Verify(state.Root.PublicKeySet(Relay));CheckCurrent(ct);
    }

    /// <summary>
    /// Checks a batch acknowledgement before it is sent. It must hold 1 to 100 receipts for the
    /// current manifest revision. Each receipt must equal, byte for byte, the receipt this device
    /// would build from its native-commit marker, and must carry a valid signature.
    /// </summary>
    public async Task ValidateAckAsync(ManualTransferControl control,string batchId,
        ManualContactBatchAck ack,CancellationToken ct)
    {
        var manifest=await GetManifestAsync(control,batchId,ct);
        ManualContactBatchProtocol.Require(ack.ManifestIdentity==manifest.ManifestIdentity&&
            ack.ManifestRevision==manifest.ManifestRevision&&ack.Receipts is {Count:> 0 and <= 100},
            "manual_e2e_batch_ack_invalid");
        var previous=-1;
        foreach(var receipt in ack.Receipts!)
        {
            // Indices must strictly increase and stay inside the slot list. For example, 0, 2, 5
            // passes, while 2, 2 or a repeat of any earlier index fails.
            ManualContactBatchProtocol.Require(receipt is not null&&receipt.Index>previous&&receipt.Index<manifest.Slots!.Count,
                "manual_e2e_batch_ack_invalid");
            previous=receipt.Index;
            // Rebuilding the receipt requires this slot's local native-commit marker and a valid
            // claim, so a slot this device has not committed cannot be acknowledged.
            ManualContactBatchProtocol.Require((await CreateReceiptAsync(control,manifest,manifest.Slots![receipt.Index],ct))
                .SigningBytes().SequenceEqual(receipt.SigningBytes()),"manual_e2e_receipt_binding_invalid");
            var state=await _owner.GetRegisteredStateAsync(control,ct);receipt.Verify(state.Root.PublicKeySet(Relay));
        }
    }

    /// <summary>Validates that this device may mutate a batch it sent. The manifest
    /// must still match the binding the relay first admitted for this batch.</summary>
    public async Task<ManualContactBatchManifest>ValidateSenderMutationAsync(
        ManualTransferControl control,string batchId,CancellationToken ct)
    {
        // Besides the projection check, GetManifestAsync has already required this participant to
        // be the sender or the receiver; the selection check below narrows it to the sender.
        var manifest=await GetManifestAsync(control,batchId,ct);ValidateProjection(manifest);
        var selection=manifest.Selection!;
        // Only the sending account, on the device bound into the batch admission, may mutate an
        // unexpired batch.
        ManualContactBatchProtocol.Require(
            selection.Relay==Relay&&selection.SenderAccount==Participant&&
            selection.ExpiresAt>Now&&
            manifest.Admission!.SenderDeviceBinding==
                ManualContactBatchProtocol.BatchDeviceBinding(Relay,Participant,
                    DeviceId,selection.ClientBatchId),"manual_e2e_send_binding_invalid");
        // Mutation is not allowed to rewrite its own proof. The recipient-visible
        // binding first admitted for this durable batch must still be the exact
        // same contract.
        var admitted=await GetPreflightForExistingBatchAsync(control,manifest.RecipientUserId!,
            selection.ClientBatchId,manifest.ManifestIdentity,ct);
        ManualContactBatchProtocol.Require(
            admitted.BatchId==batchId,"contact_batch_admitted_binding_invalid");
        RequireAdmittedSelection(admitted,selection);
        // No claim, ciphertext, or session key is required. The durable sender
        // identity is proved by the immutable admission that the manifest binds.
        using var local=await _local(ct);_owner.RequireLocal(local);
        // The admission stored in the manifest must verify with this device's local public keys.
        manifest.Admission!.Verify(local!.ExportPublic());
        CheckCurrent(ct);return manifest;
    }

    /// <summary>
    /// The admitted binding and the selection must agree on the selection identity, client batch,
    /// both key sets and epochs, and the permission generation.
    /// </summary>
    public static void RequireAdmittedSelection(
        ManualContactBatchAdmittedBinding current,ContactBatchSelection selection)
        => ManualContactBatchProtocol.Require(
            current.SelectionIdentity==selection.Identity()&&
            current.ClientBatchId==selection.ClientBatchId&&
            current.Sender.KeySetId==selection.SenderKeyId&&
            current.Sender.KeySetHash==selection.SenderKeyHash&&
            current.Sender.Epoch==selection.SenderEpoch&&
            current.Recipient.ParticipantId==selection.ReceiverAccount&&
            current.Recipient.KeySetId==selection.ReceiverKeyId&&
            current.Recipient.KeySetHash==selection.ReceiverKeyHash&&
            current.Recipient.Epoch==selection.ReceiverEpoch&&
            current.RelationshipPermissionGeneration==
                selection.RelationshipPermissionGeneration,
            "manual_e2e_recipient_binding_invalid");

    /// <summary>
    /// Fetches a manifest with a 4 MiB response limit and checks its structure. It also requires
    /// the returned batch id to match the request and this participant to be the sender or the
    /// receiver.
    /// </summary>
    public async Task<ManualContactBatchManifest> GetManifestAsync(ManualTransferControl control,string batchId,CancellationToken ct)
    {
        ManualTransferE2eProtocol.Id(batchId);
        var manifest=await RequestAsync<ManualContactBatchManifest>(control,HttpMethod.Get,"/"+batchId,null,ct,
            4*1024*1024);
        ValidateProjection(manifest);
        ManualContactBatchProtocol.Require(manifest.BatchId==batchId&&manifest.Selection!.Relay==Relay&&
            (manifest.Selection.SenderAccount==Participant||manifest.Selection.ReceiverAccount==Participant),"manual_e2e_batch_request_binding_invalid");CheckCurrent(ct);
        return manifest;
    }

    /// <summary>
    /// Verifies the sender and opens each slot's encrypted logical manifest for this receiver.
    /// Every present item must carry the same valid note.
    /// </summary>
    public async Task<ManualContactBatchReceivedBatch> ReceiveMetadataAsync(
        ManualTransferControl control,ManualContactBatchManifest manifest,SenderTrust trust,CancellationToken ct,
        bool poll=false)
    {
        CheckCurrent(ct);ValidateProjection(manifest);
        // The generation is read before the key fetch. The cache below is filled only if
        // verification was not invalidated in between.
        var keyGeneration=_owner.UploadManifestGeneration;
        var keyRoot=await SenderKeyAsync(control,manifest.BatchId,ct);
        var selection=manifest.Selection!;
        // The relay's sender-key root must match the key set and epoch that the selection was
        // admitted with.
        ManualContactBatchProtocol.Require(keyRoot.ParticipantId==selection.SenderAccount&&
            keyRoot.KeySetId==selection.SenderKeyId&&keyRoot.KeySetHash==selection.SenderKeyHash&&
            keyRoot.Epoch==selection.SenderEpoch,"manual_e2e_sender_key_changed");
        // Resolves the sender under the caller's trust mode and records the epoch. RequireRoot
        // then ties the root to the resolved keys, and the batch admission must verify under them.
        var sender=await _owner.TrustedAsync(keyRoot.ParticipantId,ct,keyRoot,trust);
        _owner.ObserveEpoch(keyRoot);_owner.RequireRoot(keyRoot,sender);
        manifest.Admission!.Verify(sender);
        var senderKeys=_operationSenderKeys;
        if(senderKeys!=null)_owner.RunIfVerificationGeneration(keyGeneration,
            ()=>senderKeys.TryAdd(manifest.BatchId,keyRoot));
        // Local keys for metadata come from the owner's loader, which also receives the poll flag.
        using var local=await _owner.LoadLocalForMetadataAsync(ct,poll);
        _owner.RequireLocal(local);
        ManualContactBatchProtocol.Root(local!.ExportPublic(),Relay,selection.ReceiverAccount!,
            selection.ReceiverKeyId!,selection.ReceiverKeyHash!);
        // The selection must target this participant and the SHA-256 of this device's receive key.
        ManualContactBatchProtocol.Require(selection.ReceiverAccount==Participant&&
            ManualTransferE2eProtocol.Hex(SHA256.HashData(local.ExportPublic().ReceivePublicKey))==
                selection.ReceiverPublicHash,"manual_e2e_wrong_recipient");
        ManualContactBatchProtocol.Require((await _owner.GetRegisteredStateAsync(control,ct,poll)).Root.Epoch==
            selection.ReceiverEpoch,"manual_e2e_recipient_key_changed");
        // Slots without an envelope are skipped. If no slot has one, the batch note stays null.
        var items=new List<ManualContactBatchReceivedItem>();string? batchNote=null;var firstNote=true;
        foreach(var slot in manifest.Slots!)
        {
            if(slot.Envelope is null)continue;
            slot.Envelope.Admission.Verify(sender);
            using var key=ManualContactBatchCipher.UnwrapForContact(slot.Envelope,local);
            var logical=ManualContactBatchCipher.OpenManifest(slot.Envelope,key);
            // The declared wire length must equal the wire length computed from the decrypted
            // logical length, so the relay cannot alter the size.
            ManualContactBatchProtocol.Require(
                ManualTransferBatchLimits.WireLength(logical.Length)==slot.Envelope.Admission.WireLength,
                "manual_e2e_wire_length_invalid");
            var noteResult=TransferNoteText.Validate(logical.Note);
            ManualContactBatchProtocol.Require(noteResult.CanSubmit&&noteResult.Text==logical.Note,
                "manual_e2e_note_invalid");
            // The first item's note becomes the batch note. Every later item must repeat it
            // exactly.
            if(firstNote){batchNote=logical.Note;firstNote=false;}
            else ManualContactBatchProtocol.Require(logical.Note==batchNote,"manual_e2e_batch_note_mismatch");
            items.Add(new ManualContactBatchReceivedItem(slot,logical));
        }CheckCurrent(ct);
        return new ManualContactBatchReceivedBatch(manifest,items);
    }

    /// <summary>
    /// Structural and self-consistency check of a manifest, with no network access and no key use.
    /// Slots, selection items and admission items are aligned by index, and every envelope context
    /// must copy the selection's fields.
    /// </summary>
    public static void ValidateProjection(ManualContactBatchManifest manifest)
    {
        ManualContactBatchProtocol.Require(manifest is not null&&manifest.ApiVersion==1&&
            manifest.CryptoVersion==2&&manifest.ManifestRevision>0&&manifest.Selection is not null&&
            manifest.Admission is not null&&manifest.Slots is not null,"manual_e2e_batch_invalid");
        ManualTransferE2eProtocol.Id(manifest.BatchId);ManualTransferE2eProtocol.Id(manifest.RecipientUserId!);
        manifest.Selection!.Validate();manifest.Admission.SigningBytes();
        // The manifest identity is the admission digest. The admission must also name this
        // selection and client batch, and the counts must agree.
        ManualContactBatchProtocol.Require(manifest.ManifestIdentity==manifest.Admission.Digest()&&
            manifest.Admission.SelectionIdentity==manifest.Selection.Identity()&&
            manifest.Admission.ClientBatchId==manifest.Selection.ClientBatchId&&
            manifest.Admission.ItemCount==manifest.Selection.ItemCount&&
            manifest.Slots.Count==manifest.Selection.ItemCount,
            "manual_e2e_batch_membership_invalid");
        for(var index=0;index<manifest.Slots.Count;index++)
        {
            var slot=manifest.Slots[index];var item=manifest.Selection.Items![index];
            var declared=manifest.Admission.Items![index];
            ManualContactBatchProtocol.Require(slot is not null&&slot.Index==index&&slot.ClientTransferId==item.ClientTransferId&&
                slot.StateRevision>0&&slot.EnvelopeDigest==declared.EnvelopeDigest&&
                declared.ClientTransferId==item.ClientTransferId&&declared.WireLength==item.WireLength,
                "manual_e2e_batch_membership_invalid");
            if(slot.TransferId is not null)ManualTransferE2eProtocol.Id(slot.TransferId);
            // Only these slot states are accepted.
            ManualContactBatchProtocol.Require(slot.State is
                "reserved" or "declined" or "available" or "delivered" or "withdrawn" or "expired"
                or "storage_lost","manual_e2e_batch_invalid");
            // A slot may lack an envelope only in a finished state. A reserved or available slot
            // must carry one.
            if(slot.Envelope is null)ManualContactBatchProtocol.Require(slot.State is
                "delivered" or "withdrawn" or "declined" or "expired" or "storage_lost",
                "manual_e2e_batch_membership_invalid");
            else
            {
                // The envelope's own context must repeat the item's transfer id and index, and
                // every selection field. Its admission must match the declared digest, length and
                // hash.
                slot.Envelope.ValidateManifest();var admission=slot.Envelope.Admission;
                var context=admission.Context;
                ManualContactBatchProtocol.Require(
                    context.OperationId==item.ClientTransferId&&context.BatchIndex==index&&
                    context.BatchCount==manifest.Selection.ItemCount&&
                    context.SelectionIdentity==manifest.Selection.Identity()&&
                    context.ClientBatchId==manifest.Selection.ClientBatchId&&
                    context.FileName==item.FileName&&context.Relay==manifest.Selection.Relay&&
                    context.SenderAccount==manifest.Selection.SenderAccount&&
                    context.ReceiverAccount==manifest.Selection.ReceiverAccount&&
                    context.SenderKeyId==manifest.Selection.SenderKeyId&&
                    context.SenderKeyHash==manifest.Selection.SenderKeyHash&&
                    context.SenderEpoch==manifest.Selection.SenderEpoch&&
                    context.ReceiverKeyId==manifest.Selection.ReceiverKeyId&&
                    context.ReceiverKeyHash==manifest.Selection.ReceiverKeyHash&&
                    context.ReceiverEpoch==manifest.Selection.ReceiverEpoch&&
                    context.ReceiverPublicHash==manifest.Selection.ReceiverPublicHash&&
                    context.RelationshipPermissionGeneration==
                        manifest.Selection.RelationshipPermissionGeneration&&
                    context.CreatedAt==manifest.Selection.CreatedAt&&
                    context.ExpiresAt==manifest.Selection.ExpiresAt&&
                    admission.Digest()==declared.EnvelopeDigest&&
                    admission.WireLength==declared.WireLength&&admission.WireHash==declared.WireHash,
                    "manual_e2e_batch_membership_invalid");
            }
        }
    }

    /// <summary>
    /// Builds and signs this device's claim, or returns the one already stored for the same attempt
    /// id. Sender metadata is verified first with first-use pinning, and the batch must be offered
    /// or accepted and not expired.
    /// </summary>
    public async Task<ContactBatchClaim> CreateClaimAsync(ManualTransferControl control,
        ManualContactBatchManifest manifest,string claimAttemptId,CancellationToken ct)
    {
        await ReceiveMetadataAsync(control,manifest,SenderTrust.FirstUsePin,ct);
        ManualContactBatchProtocol.Require((manifest.Status is "offered" or "accepted")&&
            manifest.Selection!.ExpiresAt>Now,"manual_e2e_batch_claim_unavailable");
        var state=await _owner.GetRegisteredStateAsync(control,ct);
        using var local=await _local(ct);_owner.RequireLocal(local);
        using var device=_device();
        // The claim is built with an empty signature so it can be compared with a stored one
        // before signing.
        var value=new ContactBatchClaim(2,Relay,manifest.BatchId,manifest.ManifestIdentity,manifest.ManifestRevision,
            ManualTransferE2eProtocol.Id(claimAttemptId),Participant,DeviceId,
            state.Root.KeySetId!,state.Root.KeySetHash!,state.Root.Epoch,state.DeviceKeyRevision,
            ManualTransferE2eProtocol.Hex(SHA256.HashData(ManualTransferE2eProtocol.DevicePublic(device))),"");
        ManualContactBatchProtocol.Root(local!.ExportPublic(),Relay,Participant,state.Root.KeySetId!,state.Root.KeySetHash!);
        // One claim file per batch and attempt id, so a retried attempt finds its earlier claim.
        var path=Path.Combine(_root,"claims",
            ManualTransferBatchStorage.Name(manifest.BatchId+":"+claimAttemptId)+".json");
        ManualTransferBatchStorage.DirectoryPrivate(Path.GetDirectoryName(path));
        await using var lease=await ManualTransferBatchStorage.LockAsync(path+".lock",ct);
        // A stored claim must match the new one in everything except the offered revision and the
        // signature. A retry against a newer manifest revision therefore returns the original
        // signed claim.
        if(File.Exists(path)){var prior=ManualTransferBatchStorage.Read<ContactBatchClaim>(path,32_768);
            ManualContactBatchProtocol.Require(prior with{OfferedManifestRevision=value.OfferedManifestRevision,
                Signature=""}==value,"manual_e2e_claim_binding_invalid");
            // If the relay already records a claim, it must be this stored one.
            ManualContactBatchProtocol.Require(manifest.Claim is null||manifest.Claim.Claim==prior,"manual_e2e_claim_binding_invalid");
            prior.Verify(local.ExportPublic());CheckCurrent(ct);return prior;}
        // A first attempt requires that no claim exists yet. A retry finds its
        // durable file above.
        ManualContactBatchProtocol.Require(manifest.Claim is null,"manual_e2e_claim_required");
        // Signs over SigningBytes of the unsigned claim, then writes the signed claim before
        // returning it.
        value=value with{Signature=Convert.ToBase64String(local.Sign(value.SigningBytes()))};
        CheckCurrent(ct);
        ManualTransferBatchStorage.Write(path,value);return value;
    }

    /// <summary>
    /// Sends the claim to the accept endpoint. The returned manifest must carry exactly this claim
    /// and a server claim id that passes Id.
    /// </summary>
    public async Task<ManualContactBatchClaimResult> ClaimAsync(ManualTransferControl control,ManualContactBatchManifest manifest,
        string claimAttemptId,CancellationToken ct)
    {
        var claim=await CreateClaimAsync(control,manifest,claimAttemptId,ct);
        var result=await RequestAsync<ManualContactBatchManifest>(control,HttpMethod.Post,
            "/"+ManualTransferE2eProtocol.Id(manifest.BatchId)+"/accept",claim,ct,
            4*1024*1024);
        ValidateProjection(result);
        ManualContactBatchProtocol.Require(result.BatchId==manifest.BatchId&&
            result.ManifestIdentity==manifest.ManifestIdentity&&result.Claim is not null&&result.Claim.Claim==claim,
            "manual_e2e_claim_binding_invalid");
        ManualTransferE2eProtocol.Id(result.Claim.ServerClaimId);
        return result.Claim;
    }

    /// <summary>
    /// The manifest's claim must belong to this batch, participant, device, registered root, epoch
    /// and device key revision, and its signature must verify under the registered root.
    /// </summary>
    void RequireClaim(ManualContactBatchManifest manifest,ManualTransferE2eState state)
    {
        ManualContactBatchProtocol.Require(manifest.Claim is not null,"manual_e2e_claim_required");
        var claim=manifest.Claim!.Claim;
        ManualTransferE2eProtocol.Id(manifest.Claim.ServerClaimId);
        ManualContactBatchProtocol.Require(
            claim.Relay==Relay&&claim.BatchId==manifest.BatchId&&
            claim.ManifestIdentity==manifest.ManifestIdentity&&
            claim.RecipientParticipant==Participant&&claim.ClaimantDeviceId==DeviceId&&
            claim.ReceiverRootKeyId==state.Root.KeySetId&&
            claim.ReceiverRootKeyHash==state.Root.KeySetHash&&
            claim.ReceiverEpoch==state.Root.Epoch&&
            claim.ClaimantDeviceKeyRevision==state.DeviceKeyRevision&&
            claim.ClaimantDevicePublicHash==ManualTransferE2eProtocol.Hex(
                SHA256.HashData(ManualTransferE2eProtocol.B64(state.DevicePublicKey,65))),
            "manual_e2e_claim_binding_invalid");claim.Verify(state.Root.PublicKeySet(Relay));
    }


    /// <summary>
    /// The given slot must be the manifest's entry at its own index, compared with ==. The manifest
    /// projection is checked as well.
    /// </summary>
    static ManualContactBatchSlot ExactSlot(ManualContactBatchManifest manifest,
        ManualContactBatchSlot slot)
    {
        ValidateProjection(manifest);ManualContactBatchProtocol.Require(
            slot.Index>=0&&slot.Index<manifest.Slots!.Count&&manifest.Slots[slot.Index]==slot,
            "manual_e2e_batch_membership_invalid");return slot;
    }

    /// <summary>
    /// Downloads and decrypts one available, claimed slot into the caller's plaintext stream. Small
    /// payloads stream directly from the response; larger ones are staged to a private scratch file
    /// first.
    /// </summary>
    public async Task DownloadAsync(ManualTransferControl control,ManualContactBatchManifest manifest,
        ManualContactBatchSlot slot,Stream privatePlain,CancellationToken ct)
    {
        ExactSlot(manifest,slot);
        ManualContactBatchProtocol.Require(
            slot.Envelope is not null&&slot.TransferId is not null&&slot.State=="available"&&
            manifest.Selection!.ExpiresAt>Now,"manual_e2e_payload_unavailable");
        await ReceiveMetadataAsync(control,manifest,SenderTrust.PinnedOnly,ct);
        var state=await _owner.GetRegisteredStateAsync(control,ct);
        RequireClaim(manifest,state);
        using var local=await _local(ct);_owner.RequireLocal(local);
        using var key=ManualContactBatchCipher.UnwrapForContact(slot.Envelope!,local);
        var suffix="/"+ManualTransferE2eProtocol.Id(manifest.BatchId)+"/items/"+slot.Index+"/download";
        var wireLength=slot.Envelope!.Admission.WireLength;
        // A payload of up to 12,288 bytes is decrypted straight from the response, with an idle
        // timeout on the small-download stall bound.
        if(wireLength<=12*1024){
            using var response=await control.Invoke(()=>CreateRequest(HttpMethod.Get,suffix,null,ct),ct);
            if(!response.IsSuccessStatusCode)throw await FailureAsync(response,ct,BodyIdleTimeout);
            // Each marker header must appear exactly once with the expected value. A declared
            // Content-Length must equal the wire length.
            ManualContactBatchProtocol.Require(OneHeader(response,"X-VellaTor-Manual-E2E")=="2"&&
                OneHeader(response,"X-VellaTor-Manual-Envelope")==slot.EnvelopeDigest&&
                (response.Content.Headers.ContentLength is not {} declared||declared==wireLength),
                "manual_e2e_download_binding_invalid");
            await using var rawWire=await response.Content.ReadAsStreamAsync(ct);
            await using var wire=new TspuSlidingReadStream(rawWire,SmallDownloadIdleTimeout,
                true,response.RequestMessage?.RequestUri,true);
            await ManualContactBatchCipher.DecryptAsync(wire,privatePlain,slot.Envelope,key,ct);
            CheckCurrent(ct);return;
        }
        var home=Path.Combine(_root,"private-downloads");ManualTransferBatchStorage.DirectoryPrivate(home);
        var scratchPath=Path.Combine(home,Guid.NewGuid().ToString("N")+".wire");
        // A local storage failure is reported before it propagates; other errors pass through
        // unchanged.
        try{await DownloadStagedAsync(control,suffix,slot,wireLength,scratchPath,privatePlain,key,ct);}
        catch(ManualTransferLocalStorageException error){
            ManualTransferLocalStorageException.Report(error);throw;
        }
    }

    /// <summary>
    /// Downloads the ciphertext into a private staged file, then decrypts from the start of that
    /// file.
    /// </summary>
    async Task DownloadStagedAsync(ManualTransferControl control,string suffix,
        ManualContactBatchSlot slot,long wireLength,string scratchPath,Stream privatePlain,
        TransferContentKey key,CancellationToken ct)
    {
        Stream stagedFile;
        // The test hook, when set, replaces the staged file stream.
        try{stagedFile=_owner.CreateContactStagedWireForTests?.Invoke(scratchPath)??
            ManualTransferE2eClient.CreatePrivateDownload(scratchPath);}
        catch(IOException error){
            throw ManualTransferLocalStorageException.From(error,
                "stage the download");
        }
        await using var staged=stagedFile;
        // I/O failures from this stream are attributed to staging the download.
        var stagedWire=new LocalStorageStream(staged,"stage the download");
        // When the transport budget is active, ranged chunks are used from the start instead of
        // one full response.
        if (TspuTransportBudget.IsActive)
        {
            await DownloadChunkedBatchWireAsync(control,suffix,slot.EnvelopeDigest,wireLength,
                stagedWire,false,null,ct);
        } else
        {
            try
            {
                // The request has to produce a response within the default chunk timeout. The
                // later failure body and content reads use the caller's token instead.
                using var firstChunkDeadline = CancellationTokenSource.
                    CreateLinkedTokenSource(ct);
                firstChunkDeadline.CancelAfter(TspuTransportBudget.
                    DefaultChunkTimeout);
                using var response = await control.Invoke(() => CreateRequest(HttpMethod.Get, suffix, null,
                    firstChunkDeadline.Token), firstChunkDeadline.Token);
                if (!response.IsSuccessStatusCode) throw await FailureAsync(response, ct, BodyIdleTimeout);
                ManualContactBatchProtocol.Require(OneHeader(response, "X-VellaTor-Manual-E2E") == "2" &&
                    OneHeader(response, "X-VellaTor-Manual-Envelope") == slot.EnvelopeDigest &&
                    (response.Content.Headers.ContentLength is not { } declared || declared == wireLength),
                    "manual_e2e_download_binding_invalid");
                await using var rawWire = await response.Content.ReadAsStreamAsync(ct);
                await using var slidingWire = new TspuSlidingReadStream(rawWire,
                    TspuTransportBudget.DefaultStreamIdleTimeout,
                    false, null, true);
                await slidingWire.CopyToAsync(stagedWire, 64 * 1024, ct);
            }
            catch (Exception error)when(TspuTransportBudget.IsTransportStall(error,ct))
            {
                // Discard the partial full-response body and fall back to ranged chunks.
                TspuTransportBudget.RecordStreamStall();
                // A stalled full response leaves partial bytes behind, so the staged file is
                // truncated before the chunked retry rewrites it. The flag and the error are
                // passed to that retry.
                stagedWire.SetLength(0);stagedWire.Position=0;
                await DownloadChunkedBatchWireAsync(control,suffix,slot.EnvelopeDigest,wireLength,
                    stagedWire,true,error,ct);
            }
        }
        // Flushes, then rewinds to the first byte so decryption reads the whole staged ciphertext.
        await stagedWire.FlushAsync(ct);stagedWire.Position=0;
        await ManualContactBatchCipher.DecryptAsync(stagedWire,privatePlain,slot.Envelope!,key,ct);
        CheckCurrent(ct);
    }

    /// <summary>
    /// Records that a slot's plaintext has been committed at the given path. The file must match
    /// the decrypted logical length and hash and is flushed to disk. Writing the same marker again
    /// is a no-op; a different marker for that slot is rejected.
    /// </summary>
    public async Task RecordNativeCommitAsync(ManualTransferControl control,ManualContactBatchManifest manifest,
        ManualContactBatchSlot slot,string committedPath,CancellationToken ct)
    {
        ExactSlot(manifest,slot);
        var received=await ReceiveMetadataAsync(control,manifest,SenderTrust.PinnedOnly,ct);
        // Single throws unless exactly one decrypted item has this slot's index, so a slot without
        // an envelope cannot be committed.
        var logical=received.Items.Single(item=>item.Slot.Index==slot.Index).Logical;
        var state=await _owner.GetRegisteredStateAsync(control,ct);RequireClaim(manifest,state);
        await ManualTransferE2eClient.ValidateFileAsync(committedPath,logical.Length,logical.Hash,ct);
        using(var flush=new FileStream(committedPath,FileMode.Open,FileAccess.ReadWrite,FileShare.Read))
            flush.Flush(true);
        var marker=new NativeCommit(manifest.BatchId,manifest.ManifestIdentity,slot.Index,
            slot.EnvelopeDigest,manifest.Claim!.ServerClaimId,DeviceId,state.Root.KeySetHash!,
            state.Root.Epoch,state.DeviceKeyRevision,logical.Length,logical.Hash);
        var path=NativePath(manifest.BatchId,slot.Index);
        ManualTransferBatchStorage.DirectoryPrivate(Path.GetDirectoryName(path));
        await using var lease=await ManualTransferBatchStorage.LockAsync(path+".lock",ct);
        if(File.Exists(path))
        {
            ManualContactBatchProtocol.Require(ManualTransferBatchStorage.Read<NativeCommit>(path,65_536)==marker,
                "manual_e2e_native_commit_changed");return;
        }
        CheckCurrent(ct);ManualTransferBatchStorage.Write(path,marker);
    }

    /// <summary>
    /// Builds and signs a receipt for one slot. A native-commit marker must exist for this batch,
    /// manifest, envelope, server claim, device, key hash, epoch and device revision.
    /// </summary>
    public async Task<ContactBatchReceipt>CreateReceiptAsync(ManualTransferControl control,
        ManualContactBatchManifest manifest,ManualContactBatchSlot slot,CancellationToken ct)
    {
        ExactSlot(manifest,slot);
        ManualContactBatchProtocol.Require(slot.TransferId is not null,"manual_e2e_receipt_invalid");
        var state=await _owner.GetRegisteredStateAsync(control,ct);RequireClaim(manifest,state);
        var path=NativePath(manifest.BatchId,slot.Index);
        ManualContactBatchProtocol.Require(File.Exists(path),"manual_e2e_native_commit_required");
        var marker=ManualTransferBatchStorage.Read<NativeCommit>(path,65_536);
        ManualContactBatchProtocol.Require(marker.BatchId==manifest.BatchId&&
            marker.ManifestIdentity==manifest.ManifestIdentity&&marker.Index==slot.Index&&
            marker.EnvelopeDigest==slot.EnvelopeDigest&&marker.ServerClaimId==manifest.Claim!.ServerClaimId&&
            marker.ClaimantDeviceId==DeviceId&&marker.ReceiverKeyHash==state.Root.KeySetHash&&
            marker.ReceiverEpoch==state.Root.Epoch&&marker.DeviceRevision==state.DeviceKeyRevision,
            "manual_e2e_native_commit_required");
        using var local=await _local(ct);_owner.RequireLocal(local);
        var receipt=new ContactBatchReceipt(2,Relay,manifest.BatchId,manifest.ManifestIdentity,slot.Index,
            slot.ClientTransferId,slot.TransferId,slot.EnvelopeDigest,marker.ServerClaimId,
            Participant,DeviceId,state.Root.KeySetId!,state.Root.KeySetHash!,state.Root.Epoch,
            state.DeviceKeyRevision,"");
        ManualContactBatchProtocol.Root(local!.ExportPublic(),Relay,Participant,state.Root.KeySetId!,state.Root.KeySetHash!);
        CheckCurrent(ct);
        return receipt with{Signature=Convert.ToBase64String(local.Sign(receipt.SigningBytes()))};
    }

    /// <summary>
    /// Every request carries protocol version 2 and a support-proof interpretation header. A body,
    /// if present, is sent as JSON.
    /// </summary>
    AndroidRequest CreateRequest(HttpMethod method,string suffix,byte[]? body,CancellationToken ct)
    {
        CheckCurrent(ct);
        var request=new AndroidRequest(method,BaseUrl+"/manual-transfer-contact-batches/v1"+suffix);
        request.Headers.Add("X-VellaTor-Manual-E2E","2");
        // The parser choice travels with the proof-bearing request, so a relay
        // that does not understand this interpretation rejects the request.
        request.Headers.Add("X-VellaTor-Support-Proof-Interpretation","registered-support-v1");
        if(body is not null){request.Content=new ByteArrayContent(body);
            request.Content.Headers.ContentType=new("application/json");}
        return request;
    }

    /// <summary>
    /// A JSON request with one limit (32 KiB by default) on both the serialized body and the
    /// response. A non-success status becomes the relay failure built by FailureAsync.
    /// </summary>
    async Task<T> RequestAsync<T>(ManualTransferControl control,HttpMethod method,string suffix,object? body,CancellationToken ct,int limit=32*1024)
    {
        CheckCurrent(ct);var bytes=body is null?null:JsonSerializer.SerializeToUtf8Bytes(body,ManualContactBatchProtocol.Json);
        ManualContactBatchProtocol.Require(bytes is null||bytes.Length<=limit,"manual_e2e_metadata_too_large");
        using var response=await control.Invoke(()=>CreateRequest(method,suffix,bytes,ct),ct);
        if(!response.IsSuccessStatusCode)throw await FailureAsync(response,ct,BodyIdleTimeout);
        var content=await ReadBoundedAsync(response.Content,limit,ct,
            response.RequestMessage?.RequestUri,BodyIdleTimeout);CheckCurrent(ct);
        // For a preflight, a response carrying supportProofInterpretation more than once is
        // rejected, so the decoded value cannot depend on which duplicate wins.
        if(typeof(T)==typeof(ManualContactBatchPreflight))
        {
            using var document=JsonDocument.Parse(content);
            ManualContactBatchProtocol.Require(document.RootElement.EnumerateObject().Count(
                item=>item.NameEquals("supportProofInterpretation"))<=1,
                "contact_batch_support_proof_interpretation_invalid");
        }
        return ManualContactBatchProtocol.Decode<T>(content,limit);
    }

    /// <summary>
    /// Reads a response body into memory under a byte limit. A declared Content-Length over the
    /// limit fails before reading; otherwise each chunk is checked as it arrives.
    /// </summary>
    internal static async Task<byte[]> ReadBoundedAsync(HttpContent content,int limit,
        CancellationToken ct,Uri? responseUri=null,TimeSpan? idleTimeout=null)
    {
        ManualContactBatchProtocol.Require(
            content.Headers.ContentLength is not {} declared||
            declared<=limit,"manual_e2e_metadata_too_large");
        await using var rawStream=await content.ReadAsStreamAsync(ct);
        // Stall primitive only; the byte limit is enforced below.
        var resilient=responseUri is not null&&responseUri.IsAbsoluteUri&&!responseUri.IsLoopback;
        await using var stream=new TspuSlidingReadStream(rawStream,
            idleTimeout??TspuTransportBudget.DefaultStreamIdleTimeout,true,
            resilient?responseUri:null,resilient);
        await using var output=new MemoryStream();
        var buffer=new byte[8*1024];int count;
        while((count=await stream.ReadAsync(buffer,ct))!=0)
        {
            // Written as output.Length <= limit - count so the sum cannot overflow. For example,
            // with a limit of 32,768, 30,000 bytes already read and 8,192 more arriving, 30,000 <=
            // 24,576 fails.
            ManualContactBatchProtocol.Require(output.Length<=limit-count,"manual_e2e_metadata_too_large");
            output.Write(buffer,0,count);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Builds the failure exception. The relay code is kept only if it is on the allowlist;
    /// otherwise the owner may derive a backpressure code from the status and body. A body that is
    /// not JSON leaves the code null.
    /// </summary>
    static async Task<ManualTransferE2eHttpException> FailureAsync(HttpResponseMessage response,
        CancellationToken ct,TimeSpan? idleTimeout=null)
    {
        string? code=null;
        try
        {
            using var document=JsonDocument.Parse(await ReadBoundedAsync(response.Content,32*1024,ct,
                response.RequestMessage?.RequestUri,idleTimeout));
            if(document.RootElement.ValueKind==JsonValueKind.Object&&
               document.RootElement.TryGetProperty("code",out var element)&&element.ValueKind==JsonValueKind.String)
            {var candidate=element.GetString();if(candidate is not null&&FailureCodes.Contains(candidate))code=candidate;}
            code??=ManualTransferE2eHttpException.ReadRelayBackpressureCode(
                response.StatusCode,document.RootElement);
        }catch(JsonException){}
        return new(response.StatusCode,code,false);
    }
    /// <summary>
    /// Returns the header value only when the header is present exactly once, so a missing or
    /// repeated header fails the equality checks that use it.
    /// </summary>
    static string? OneHeader(HttpResponseMessage response,string name)
        => response.Headers.TryGetValues(name,out var values)&&values.Count()==1?values.Single():null;
}

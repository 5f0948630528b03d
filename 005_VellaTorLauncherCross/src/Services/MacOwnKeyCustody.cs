/*
 * Keeps a macOS profile's secrets in generation directories under the profile, each holding an
 * immutable seal, a self-hashed JSON state of device and partition slots, and a mutation journal.
 * The profile's epoch identity and fence are captured once per process. CreateProcessStore then
 * routes calls to a lazily built legacy store while the fence is missing, or else to a per-call
 * ActiveStore bound from launcher-settings.json. Each ActiveStore call leases the profile,
 * rechecks fence and admission, verifies seal and state, settles any pending mutation, runs its
 * action and commits through the journal. StageGeneration, CommitPreparedGeneration and
 * AbortPreparedGeneration publish new generations through an activation journal that AdmissionOpen
 * reads.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Transfers;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Services.ContactSecurity;

namespace VellaTor.Launcher.Cross.Services;

internal static class MacOwnKeyCustody
{
    /// <summary>
    /// Highest fence MinimumReaderVersion this code accepts. Execute refuses a fence whose minimum
    /// is above it or not positive, and a completed activation must record exactly this value.
    /// </summary>
    internal const int ReaderVersion = 1;
    /// <summary>
    /// The seal, state and mutation journal slots live inside each generation directory. The
    /// activation journal slot lives in the custody directory named here, one level above the
    /// generation directories.
    /// </summary>
    internal const string DirectoryName = "mac-own-key-custody-v1", SealSlot = "own-key-generation-seal-v1", StateSlot = "own-key-generation-state-v1", JournalSlot = "own-key-generation-mutation-v1", ActivationJournalSlot = "own-key-custody-activation-v1";
    /// <summary>
    /// The profile's lease identity and fence as captured once for this process. Later operations
    /// are accepted only while a live lease still reports this exact pair.
    /// </summary>
    private sealed record ProcessEpoch(ProfileEpochLeaseIdentity Identity, ProfileFenceSnapshot Fence);
    /// <summary>
    /// Returned by AcquireCurrentProcessReadLease for platforms or profiles this custody does not
    /// govern; disposing it releases nothing.
    /// </summary>
    private sealed class IndependentReadLease : IDisposable { public void Dispose() { } }
    
    /// <summary>
    /// Keyed by the normalized profile path. In ExecutionAndPublication mode, concurrent first
    /// callers share one capture, and a null result from a failed capture stays cached for the life
    /// of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<ProcessEpoch?>> ProcessEpochs = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared by every serialize and parse here, so digests taken over serialized journals, seals
    /// and sealed states all depend on this one configuration.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

    /// <summary>
    /// Builds the per-call store without touching disk; every check happens later, inside each
    /// call's Execute. With a null identity, Execute leases by path with Acquire rather than
    /// AcquireReadOnly.
    /// </summary>
    internal static ISecureTokenStore OpenActive(string profile, string deviceId, MacOwnKeyBinding binding, ProfileFenceSnapshot epoch, ProfileEpochLeaseIdentity? identity = null) => new ActiveStore(profile, deviceId, binding, epoch, identity);

    /// <summary>
    /// Throws unless this process captured the epoch and a fresh read-only lease still sees the
    /// same fence with admission open. Because a failed capture is cached as null, later calls for
    /// the same profile keep throwing.
    /// </summary>
    internal static void InitializeProcessProfile(string profile) { var epoch = CaptureProcessEpoch(profile); if (epoch is null || !IsProcessEpochCurrent(epoch)) throw new InvalidDataException("The profile custody fence is unavailable or requires a newer launcher."); }

    // A missing fence is a complete, explicit legacy authorization.  Only after a
    // migration/new-profile fence exists does this store fail closed when custody
    // metadata is missing, corrupt, or inhibited.
    private sealed class ProcessStore(string profile, ProcessEpoch epoch, Lazy<ISecureTokenStore>? legacy, bool active) : ISecureTokenStore, IMacFreshShareCustody, IMacFreshFolderCustody, IMacRecipientCustody
    {
        /// <summary>
        /// Per thread, the store and lease held by an outer legacy-mode Access. A nested call on
        /// the same thread and store reuses that lease instead of acquiring another, and Access
        /// saves and restores the previous value so nesting across stores also works.
        /// </summary>
        [ThreadStatic] private static (ProcessStore Store, ProfileEpochGuard.ProfileEpochLease Lease)? t_activeLease;
        /// <summary>
        /// True only in active mode, where every call is served by a freshly opened ActiveStore.
        /// </summary>
        public bool HasVerifiedRecipientLane => active;
        /// <summary>
        /// When the wrapped store lacks the custody interface, as the legacy store may, these
        /// operations yield NotFound or false. When Access itself fails, they yield Unavailable or
        /// false.
        /// </summary>
        public SecureStoreRead<string> CreateFreshFolderOperation(string accountId, string serverUrl, string? requestId = null) => Access(store => store is IMacFreshFolderCustody g ? g.CreateFreshFolderOperation(accountId, serverUrl, requestId) : SecureStoreRead<string>.NotFound(), SecureStoreRead<string>.Unavailable());
        public bool CompleteFreshFolderOperation(string accountId, string serverUrl, string requestId, string folderId) => Access(store => store is IMacFreshFolderCustody g && g.CompleteFreshFolderOperation(accountId, serverUrl, requestId, folderId), false);
        public bool IsRecipientPending(string accountId, string serverUrl, string deviceId, string name) => Access(store => store is IMacRecipientCustody g && g.IsRecipientPending(accountId, serverUrl, deviceId, name), false);
        public bool ImportRecipient(string accountId, string serverUrl, string deviceId, MacRecipientEnvelope envelope) => Access(store => store is IMacRecipientCustody g && g.ImportRecipient(accountId, serverUrl, deviceId, envelope), false);
        public SecureStoreRead<string> CreateFreshShareOperation(string accountId, string serverUrl) => Access(store => store is IMacFreshShareCustody g ? g.CreateFreshShareOperation(accountId, serverUrl) : SecureStoreRead<string>.NotFound(), SecureStoreRead<string>.Unavailable());
        public bool StoreFreshShareFragment(string accountId, string serverUrl, string operationId, string linkId, string fragment, string fileName, long plainSize, string? note) => Access(store => store is IMacFreshShareCustody g && g.StoreFreshShareFragment(accountId, serverUrl, operationId, linkId, fragment, fileName, plainSize, note), false);

        /// <summary>
        /// Runs one operation under the rules of the current mode. It returns the supplied
        /// unavailable value on any exception, or when the profile changed around the call.
        /// </summary>
        private T Access<T>(Func<ISecureTokenStore, T> operation, T unavailable)
        {
            try
            {
                // Active mode holds no lease here; each ActiveStore call leases the profile
                // itself.
                if (active)
                {
                    // Device and binding are read from launcher-settings.json on every call, so an
                    // edit to that file applies from the next call on.
                    var metadata = ReadBindingMetadata(profile);
                    if (metadata.DeviceId is null) return unavailable;
                    var outcome = operation(OpenActive(profile, metadata.DeviceId, metadata.Binding!, epoch.Fence, epoch.Identity));
                    var metadataAfter = ReadBindingMetadata(profile);
                    // The outcome is returned only if the device id and binding read after the
                    // operation compare equal to those read before it.
                    return metadataAfter.DeviceId == metadata.DeviceId && metadataAfter.Binding == metadata.Binding ? outcome : unavailable;
                }
                // Legacy mode where this same store already holds the lease on this thread.
                // Identity, fence and admission are revalidated before and after the operation,
                // without acquiring again.
                if (t_activeLease is { Store: var owner, Lease: var ownedLease } && ReferenceEquals(owner, this))
                {
                    // Throws if the held lease no longer belongs to the captured profile identity;
                    // the catch turns that into unavailable.
                    ownedLease.ValidateExpectedIdentity(epoch.Identity);
                    if (ownedLease.ReadFence() != epoch.Fence || !AdmissionOpen(ownedLease)) return unavailable;
                    var outcome = operation(legacy!.Value);
                    ownedLease.ValidateExpectedIdentity(epoch.Identity);
                    return ownedLease.ReadFence() == epoch.Fence && AdmissionOpen(ownedLease) ? outcome : unavailable;
                }
                // Outermost legacy call: acquire the profile lease, waiting up to 200 ms, and hold
                // it for the whole operation.
                using var lease = ProfileEpochGuard.Acquire(epoch.Identity, TimeSpan.FromMilliseconds(200));
                if (lease.ReadFence() != epoch.Fence || !AdmissionOpen(lease)) return unavailable;
                var previous = t_activeLease;
                // Publishes the lease so nested calls made by the operation reuse it. The finally
                // restores the outer value even when the operation throws.
                t_activeLease = (this, lease);
                try
                {
                    var outcome = operation(legacy!.Value);
                    // Rechecking after the operation discards its outcome if the profile identity,
                    // fence or admission changed while it ran.
                    lease.ValidateExpectedIdentity(epoch.Identity);
                    return lease.ReadFence() == epoch.Fence && AdmissionOpen(lease) ? outcome : unavailable;
                }
                finally { t_activeLease = previous; }
            }
            catch { return unavailable; }
        }
        /// <summary>
        /// Each member below is one Access call with a closed-state default: false, long.MinValue,
        /// "unavailable", TemporarilyUnavailable, null or an Unavailable read.
        /// </summary>
        public bool IsAvailable => Access(g => g.IsAvailable, false);
        /// <summary>
        /// Generation is read only when the wrapped store reports itself available. This matches
        /// ActiveStore, which also gives long.MinValue when unavailable.
        /// </summary>
        public long BackendGeneration => Access(g => g.IsAvailable ? g.BackendGeneration : long.MinValue, long.MinValue);
        public string DeviceIdentityScope => Access(g => g.DeviceIdentityScope, "unavailable");
        public SecureTokenBackendState BackendState => Access(g => g.BackendState, SecureTokenBackendState.TemporarilyUnavailable);
        public bool PrimaryRefusedByCodeSigning => Access(g => g.PrimaryRefusedByCodeSigning, false);
        public SecureStoreState? ProbePrimaryItemState(string name) => Access(g => g.ProbePrimaryItemState(name), (SecureStoreState?)null);
        public SecureStoreRead<string> ReadTokenState() => Access(g => g.ReadTokenState(), SecureStoreRead<string>.Unavailable());
        public SecureStoreRead<string> ReadSecretState(string name) => Access(g => g.ReadSecretState(name), SecureStoreRead<string>.Unavailable());
        public SecureStoreRead<IReadOnlyList<string>> EnumerateSecretNames() => Access(g => g.EnumerateSecretNames(), SecureStoreRead<IReadOnlyList<string>>.Unavailable());
        public SecureStoreRead<string> CreateToken(Func<string?> createValue) => Access(g => g.CreateToken(createValue), SecureStoreRead<string>.Unavailable());
        public SecureStoreRead<string> CreateSecret(string name, Func<string?> createValue) => Access(g => g.CreateSecret(name, createValue), SecureStoreRead<string>.Unavailable());
        public (SecureStoreRead<string> Read, string? Scope) CreateScopedSecret(string name, Func<string?> createValue) => Access(g => g.CreateScopedSecret(name, createValue), (SecureStoreRead<string>.Unavailable(), "unavailable"));
        /// <summary>
        /// These go through ReadTokenState and ReadSecretState, so they share all of Access's
        /// checks.
        /// </summary>
        public string? ReadToken() => ReadTokenState().Value;
        public string? ReadSecret(string name) => ReadSecretState(name).Value;
        public bool WriteToken(string token) => Access(g => g.WriteToken(token), false);
        public bool WriteSecret(string name, string value) => Access(g => g.WriteSecret(name, value), false);
        public bool ClearToken() => Access(g => g.ClearToken(), false);
        public bool ClearSecret(string name) => Access(g => g.ClearSecret(name), false);
    }

    /// <summary>
    /// Serves secrets from the active generation of one profile for one device and binding. It
    /// caches no state: each call rereads and reverifies the generation through Execute.
    /// </summary>
    private sealed class ActiveStore(string profile, string deviceId, MacOwnKeyBinding binding, ProfileFenceSnapshot epoch, ProfileEpochLeaseIdentity? profileIdentity) : ISecureTokenStore, IMacFreshShareCustody, IMacFreshFolderCustody, IMacRecipientCustody
    {
        /// <summary>
        /// Normalized the same way as CaptureProcessEpoch, so it compares ordinally with the
        /// ProfileRoot recorded in the seal.
        /// </summary>
        private readonly string _profile = Path.TrimEndingDirectorySeparator(LauncherRuntimeOptions.NormalizeMacSystemRootAlias(Path.GetFullPath(profile))), _deviceId = deviceId;
        private readonly MacOwnKeyBinding _binding = binding;
        private readonly ProfileFenceSnapshot _epoch = epoch;
        private readonly ProfileEpochLeaseIdentity? _profileIdentity = profileIdentity;
        /// <summary>
        /// Available means a read-only Execute passed every lease, fence, seal and state check.
        /// </summary>
        public bool IsAvailable => Execute((_, _) => SecureStoreRead<string>.Found("available"), true).State == SecureStoreState.Found;
        /// <summary>
        /// Reads the generation GUID's first eight bytes as a long in platform byte order, clears
        /// the sign bit and the lowest bit, then adds one, so the result is odd and between 1 and
        /// long.MaxValue. For example, 16 gives 17, and 17 also gives 17. An unavailable store
        /// reports long.MinValue.
        /// </summary>
        public long BackendGeneration => IsAvailable && Guid.TryParse(_epoch.Generation, out var guid) ? (BitConverter.ToInt64(guid.ToByteArray(), 0) & long.MaxValue & ~1L) + 1L : long.MinValue;
        public bool HasVerifiedRecipientLane => true;
        /// <summary>
        /// Creates a folder key in the active partition. With a requestId, a retry finds the slot
        /// it created earlier by recomputing its pending evidence, and returns that key flagged
        /// true instead of minting another.
        /// </summary>
        public SecureStoreRead<string> CreateFreshFolderOperation(string accountId, string serverUrl, string? requestId = null) => Execute((files, state) =>
        {
            // Unavailable unless the binding matches this device and origin, the active partition
            // is usable, and any requestId is non-blank and at most 4096 characters.
            if (!RecipientBinding(accountId, serverUrl, _deviceId) || !TryPartition(state, out var partition) || requestId is not null && (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 4096)) return SecureStoreRead<string>.Unavailable();
            // A match needs a "folder-key." name with a 32-hex-digit GUID, the
            // created-in-verified-generation proof, and evidence tying this generation, partition,
            // requestId, name and source together. A completed slot no longer matches.
            if (requestId is not null)
                foreach (var (existingName, existing) in partition.Slots)
                    if (existingName.StartsWith("folder-key.", StringComparison.Ordinal)
                        && Guid.TryParseExact(existingName["folder-key.".Length..], "N", out _)
                        && existing.OwnershipProof == "created-in-verified-generation"
                        && existing.EvidenceDigest == PendingFolderEvidence(state, requestId, existingName, existing.SourceDigest))
                        return SecureStoreRead<string>.Found(JsonSerializer.Serialize(new MacFreshFolderOperation(existingName["folder-key.".Length..], existing.Value, true)));
            // At most four fresh GUIDs are tried. A name already present or quarantined is
            // skipped, and four collisions yield Unavailable.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                var id = Guid.NewGuid();
                var folderId = id.ToString("N");
                var name = "folder-key." + folderId;
                if (partition.Slots.ContainsKey(name) || IsQuarantined(state, name)) continue;
                var value = FolderKey.Generate().ToBase64();
                var slot = NewSlot(state, name, value, "created-in-verified-generation");
                // Replacing the evidence with the pending form ties the slot to this request until
                // CompleteFreshFolderOperation rewrites it.
                if (requestId is not null) slot = slot with { EvidenceDigest = PendingFolderEvidence(state, requestId, name, slot.SourceDigest) };
                partition.Slots.Add(name, slot);
                // Only one slot is added per call. If Commit fails, the in-memory edit is simply
                // dropped, because Execute reparses the state from disk on every call.
                return Commit(files, state) ? SecureStoreRead<string>.Found(JsonSerializer.Serialize(new MacFreshFolderOperation(folderId, value, false))) : SecureStoreRead<string>.Unavailable();
            }
            return SecureStoreRead<string>.Unavailable();
        }, false);
        /// <summary>
        /// State.Generation is hashed in. A pending slot carried into a later generation therefore
        /// no longer matches, and can be neither reused nor completed.
        /// </summary>
        private string PendingFolderEvidence(MacOwnKeyGenerationState state, string requestId, string name, string source) => Digest(JsonSerializer.Serialize(new[] { "fresh-folder-create-pending-v1", state.Generation, _binding.PartitionId, requestId, name, source }));

        /// <summary>
        /// Completes a pending folder creation by rewriting the slot's evidence in the ordinary
        /// created-in-verified-generation form, keeping its value. After this, the same requestId
        /// no longer finds the slot.
        /// </summary>
        public bool CompleteFreshFolderOperation(string accountId, string serverUrl, string requestId, string folderId) => Execute((files, state) =>
        {
            var name = "folder-key." + folderId;
            // The requestId must recompute the stored pending evidence. A wrong id, an already
            // completed slot or a missing slot gives Unavailable, which is reported as false.
            if (!RecipientBinding(accountId, serverUrl, _deviceId) || !TryPartition(state, out var partition) || !partition.Slots.TryGetValue(name, out var slot)
                || slot.OwnershipProof != "created-in-verified-generation"
                || slot.EvidenceDigest != PendingFolderEvidence(state, requestId, name, slot.SourceDigest)) return SecureStoreRead<string>.Unavailable();
            partition.Slots[name] = NewSlot(state, name, slot.Value, "created-in-verified-generation");
            return Commit(files, state) ? SecureStoreRead<string>.Found("completed") : SecureStoreRead<string>.Unavailable();
        }, false).State == SecureStoreState.Found;
        /// <summary>
        /// A match needs the same account and device and an origin the binding allows. Callers pass
        /// either the store's own device id or the one they were given.
        /// </summary>
        private bool RecipientBinding(string accountId, string serverUrl, string deviceId) => _binding is not null && _binding.AccountId == accountId && _binding.DeviceId == deviceId && _binding.AllowsRequestOrigin(serverUrl);
        /// <summary>
        /// True only while the active partition still carries unresolved legacy content and the
        /// slot is absent, and only for this account's account-key names or any folder-key name. It
        /// runs as a read-only Execute.
        /// </summary>
        public bool IsRecipientPending(string accountId, string serverUrl, string deviceId, string name) => Execute((_, state) => RecipientBinding(accountId, serverUrl, deviceId) && TryPartition(state, out var partition) && partition.UnresolvedLegacyContent && !partition.Slots.ContainsKey(name) && (name.StartsWith("account-key." + Digest(accountId) + ".v", StringComparison.Ordinal) || name.StartsWith("folder-key.", StringComparison.Ordinal)) ? SecureStoreRead<string>.Found("recipient-pending") : SecureStoreRead<string>.Unavailable(), true).State == SecureStoreState.Found;
        /// <summary>
        /// Imports an account key or folder key delivered as an envelope sealed to this device's
        /// key pair, and stores it idempotently.
        /// </summary>
        public bool ImportRecipient(string accountId, string serverUrl, string deviceId, MacRecipientEnvelope envelope) => Execute((files, state) =>
        {
            // The fingerprint must equal the digest of the trimmed public key, ciphertext and
            // nonce joined by U+001F. The version must be positive and the name at most 1024
            // characters.
            if (!RecipientBinding(accountId, serverUrl, deviceId) || !TryPartition(state, out var partition) || envelope.Version <= 0 || envelope.Name.Length > 1024 || envelope.EnvelopeFingerprint != Digest(string.Join('\u001f', envelope.EphemeralPublicKey.Trim(), envelope.Ciphertext.Trim(), envelope.Nonce.Trim()))) return SecureStoreRead<string>.Unavailable();
            var expectedAccountSlot = "account-key." + Digest(accountId) + ".v";
            // An account key must be named exactly for this account digest plus the envelope
            // version in invariant digits. For example, version 3 needs the suffix ".v3", so
            // ".v03" would not match.
            var isAccountKey = envelope.Name == expectedAccountSlot + envelope.Version.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var isFolderKey = envelope.Name.StartsWith("folder-key.", StringComparison.Ordinal) && envelope.Name.Length > "folder-key.".Length;
            if (!isAccountKey && !isFolderKey) return SecureStoreRead<string>.Unavailable();
            // The private key comes from the state's single device slot, which ValidState in
            // Execute already required to exist and re-export cleanly. It is disposed at the end
            // of the call.
            using var device = DeviceKeyPair.FromPrivateKeyBase64(state.DeviceSlots["device-e2e-keypair"].Value);
            // Account keys also require a positive recipient revision and a recipient fingerprint
            // that matches this device's public key.
            if (isAccountKey && (envelope.RecipientRevision <= 0 || !FolderKeyGrantIdentity.FingerprintsMatch(envelope.RecipientFingerprint, FolderKeyGrantIdentity.FingerprintPublicKey(device.ExportPublicKeyBase64())))) return SecureStoreRead<string>.Unavailable();
            // Unwrapping is given the account id or the folder id taken from the name, together
            // with the version and this device id.
            var value = isAccountKey
                ? AccountKeyEnvelope.Unwrap(new AccountKeyEnvelope.Sealed(envelope.EphemeralPublicKey, envelope.Ciphertext, envelope.Nonce), device, accountId, envelope.Version, deviceId).ToBase64()
                : FolderKeyEnvelope.Unwrap(new FolderKeyEnvelope.Sealed(envelope.EphemeralPublicKey, envelope.Ciphertext, envelope.Nonce), device, envelope.Name["folder-key.".Length..], envelope.Version, deviceId).ToBase64();
            // Re-importing the same key succeeds without a write. A different value under an
            // existing name is Corrupt.
            if (partition.Slots.TryGetValue(envelope.Name, out var existing)) return existing.Value == value ? SecureStoreRead<string>.Found(value) : SecureStoreRead<string>.Corrupt();
            // A quarantined name, compared through canonical account names, blocks only a
            // different value; importing an equal value is still allowed.
            if (state.Quarantine.Any(item => QuarantineNameMatches(item.Name, envelope.Name) && item.Value != value)) return SecureStoreRead<string>.Corrupt();
            var kind = isAccountKey ? "account-key-envelope" : "folder-key-envelope";
            var sourceDigest = Digest(JsonSerializer.Serialize(envelope));
            // Unlike NewSlot, the evidence here hashes the whole binding, the name and the
            // envelope digest, but not the generation or revision.
            partition.Slots.Add(envelope.Name, new MacOwnKeySlot(value, kind, _binding.PartitionId, sourceDigest, Digest(JsonSerializer.Serialize(new { Binding = _binding, Name = envelope.Name, Source = sourceDigest }))));
            return Commit(files, state) ? SecureStoreRead<string>.Found(value) : SecureStoreRead<string>.Unavailable();
        }, false).State == SecureStoreState.Found;
        /// <summary>
        /// Starts a share operation by minting a 40-byte random key under an operation-specific
        /// slot, then returns the operation id with the base64 key. Unlike folder creation, it
        /// checks only account and origin, not the device.
        /// </summary>
        public SecureStoreRead<string> CreateFreshShareOperation(string accountId, string serverUrl) => Execute((files, state) =>
        {
            if (_binding is null || _binding.AccountId != accountId || !_binding.AllowsRequestOrigin(serverUrl) || !TryPartition(state, out var partition)) return SecureStoreRead<string>.Unavailable();
            for (var attempt = 0; attempt < 4; attempt++)
            {
                var operationId = Guid.NewGuid().ToString("N");
                var name = ShareLinkRetryIntentStore.E2eKeyName(accountId, operationId);
                if (partition.Slots.ContainsKey(name) || IsQuarantined(state, name)) continue;
                // The key buffer is zeroed in finally, whether or not Commit succeeds.
                var key = RandomNumberGenerator.GetBytes(40); try { var fragment = Convert.ToBase64String(key);
                partition.Slots.Add(name, NewSlot(state, name, fragment, "fresh-share-operation")); return Commit(files, state) ? SecureStoreRead<string>.Found(JsonSerializer.Serialize(new MacFreshShareOperation(operationId, fragment))) : SecureStoreRead<string>.Unavailable(); }
                finally { CryptographicOperations.ZeroMemory(key); }
            }
            return SecureStoreRead<string>.Unavailable();
        }, false);
        /// <summary>
        /// Records a share-link fragment only after proving it was built from the key stored for
        /// this operation, either minted here or a verified retry intent.
        /// </summary>
        public bool StoreFreshShareFragment(string accountId, string serverUrl, string operationId, string linkId, string fragment, string fileName, long plainSize, string? note) => Execute((files, state) =>
        {
            // OperationId must be a non-empty GUID in the 32-digit "N" form. LinkId must be
            // non-blank and at most 512 characters.
            if (_binding is null || _binding.AccountId != accountId || !_binding.AllowsRequestOrigin(serverUrl) || !Guid.TryParseExact(operationId, "N", out var operation) || operation == Guid.Empty || string.IsNullOrWhiteSpace(linkId) || linkId.Length > 512 || !TryPartition(state, out var partition)) return SecureStoreRead<string>.Unavailable();
            var intentName = ShareLinkRetryIntentStore.E2eKeyName(accountId, operationId);
            // The intent slot must carry a fresh-share-operation or verified-retry-intent proof; a
            // slot of any other origin cannot authorize a fragment.
            if (!partition.Slots.TryGetValue(intentName, out var intentSlot) || intentSlot.OwnershipProof is not ("fresh-share-operation" or "verified-retry-intent")) return SecureStoreRead<string>.Unavailable();
            // Hashing linkId gives a fixed 64-hex-digit name that ValidName accepts, whatever the
            // link id looks like.
            var name = "share-link-key." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(linkId)));
            if (IsQuarantined(state, name)) return SecureStoreRead<string>.Unavailable();
            byte[]? key = null, nonce = null;
            try
            {
                key = Convert.FromBase64String(intentSlot.Value);
                var parts = fragment.Split('.');
                // A fragment must have three dot-separated parts starting with "tbsl1", and the
                // stored key must decode to exactly 40 bytes.
                if (parts.Length != 3 || parts[0] != "tbsl1" || key.Length != 40) return SecureStoreRead<string>.Corrupt();
                var nonceText = parts[2].Replace('-', '+').Replace('_', '/');
                // Converts base64url to base64 by mapping "-" and "_" and padding to a multiple of
                // four. For example, 39 characters get one "=" to reach 40.
                nonce = Convert.FromBase64String(nonceText.PadRight((nonceText.Length + 3) / 4 * 4, '='));
                // A nonce under 29 bytes is rejected. Otherwise the fragment is accepted only if
                // rebuilding it from the key's first 32 bytes, the file name, size and note, and
                // the nonce's first 12 bytes reproduces it exactly once a leading "#" is stripped.
                if (nonce.Length < 29 || ShareLinkE2eProtocol.BuildFragment(key.AsSpan(0, 32), fileName, plainSize, nonce.AsSpan(0, 12), note).TrimStart('#') != fragment) return SecureStoreRead<string>.Corrupt();
                // Idempotent per link: the same fragment again succeeds without a write, while a
                // different one is Corrupt.
                if (partition.Slots.TryGetValue(name, out var existing)) return existing.Value == fragment ? SecureStoreRead<string>.Found(fragment) : SecureStoreRead<string>.Corrupt();
                partition.Slots.Add(name, NewSlot(state, name, fragment, "authenticated-sharelink"));
                return Commit(files, state) ? SecureStoreRead<string>.Found(fragment) : SecureStoreRead<string>.Unavailable();
            }
            finally { if (key != null) CryptographicOperations.ZeroMemory(key); if (nonce != null) CryptographicOperations.ZeroMemory(nonce); }
        }, false).State == SecureStoreState.Found;
        /// <summary>
        /// The bearer token is the partition slot "api-token". It is the one name WriteSecret may
        /// overwrite, and the one EnumerateSecretNames leaves out.
        /// </summary>
        public SecureStoreRead<string> ReadTokenState() => ReadSecretState("api-token");
        public string? ReadToken() => ReadTokenState().Value;
        public bool WriteToken(string token) => WriteSecret("api-token", token);
        public bool ClearToken() => ClearSecret("api-token");
        public string? ReadSecret(string name) => ReadSecretState(name).Value;
        /// <summary>
        /// Read-only Execute. A present slot is Found. An absent slot is Unavailable rather than
        /// NotFound whenever quarantine or unresolved legacy content could explain its absence.
        /// </summary>
        public SecureStoreRead<string> ReadSecretState(string name) => Execute((_, state) =>
        {
            var slots = Slots(state, name);
            // With no usable partition, an api-token read on a retired, emptied partition is a
            // definite NotFound; anything else is Unavailable.
            if (slots is null) return name == "api-token" && IsRetiredPartition(state) ? SecureStoreRead<string>.NotFound() : SecureStoreRead<string>.Unavailable();
            return slots.TryGetValue(name, out var slot) ? SecureStoreRead<string>.Found(slot.Value)
                : IsQuarantined(state, name) || UnresolvedContent(state, name) ? SecureStoreRead<string>.Unavailable() : SecureStoreRead<string>.NotFound();
        }, true);
        /// <summary>
        /// Lists device and partition slot names except api-token, sorted ordinally. The list
        /// travels as JSON because Execute only carries strings.
        /// </summary>
        public SecureStoreRead<IReadOnlyList<string>> EnumerateSecretNames()
        {
            var outcome = Execute((_, state) => !TryPartition(state, out var partition)
                ? SecureStoreRead<string>.Unavailable()
                : SecureStoreRead<string>.Found(JsonSerializer.Serialize(state.DeviceSlots.Keys.Concat(partition.Slots.Keys).Where(name => name != "api-token").OrderBy(name => name, StringComparer.Ordinal).ToArray())), true);
            // A non-Found outcome of any kind becomes Unavailable. A JSON null payload would give
            // an empty list.
            return outcome.State != SecureStoreState.Found ? SecureStoreRead<IReadOnlyList<string>>.Unavailable() : SecureStoreRead<IReadOnlyList<string>>.Found(JsonSerializer.Deserialize<string[]>(outcome.Value!) ?? []);
        }
        public SecureStoreRead<string> CreateToken(Func<string?> createValue) => CreateSecret("api-token", createValue);
        /// <summary>
        /// Creates a slot only if it is absent. An existing value is returned without ever calling
        /// createValue.
        /// </summary>
        public SecureStoreRead<string> CreateSecret(string name, Func<string?> createValue)
        {
            // If the device key pair already exists and an identity is known, a read under a
            // read-only lease returns it before the writing path is tried.
            if (name == "device-e2e-keypair" && _profileIdentity is not null)
            {
                var clean = ReadSecretState(name);
                if (clean.State == SecureStoreState.Found) return clean;
            }
            return Execute((files, state) =>
            {
                var slots = Slots(state, name); if (slots is null) return SecureStoreRead<string>.Unavailable();
                if (slots.TryGetValue(name, out var existing))
                {
                    return SecureStoreRead<string>.Found(existing.Value);
                }
                if (IsQuarantined(state, name) || UnresolvedContent(state, name)) return SecureStoreRead<string>.Unavailable();
                var value = createValue();
                // A createValue result that fails the per-name format check, including null or
                // blank, is Corrupt, and nothing is written.
                if (!ValidValue(name, value, _binding)) return SecureStoreRead<string>.Corrupt();
                slots.Add(name, NewSlot(state, name, value, "created-in-verified-generation"));
                return Commit(files, state) ? SecureStoreRead<string>.Found(value) : SecureStoreRead<string>.Unavailable();
            }, false);
        }
        /// <summary>
        /// Writes are idempotent. Every name except api-token is write-once, so a different value
        /// over an existing slot is Corrupt, while api-token is replaced.
        /// </summary>
        public bool WriteSecret(string name, string value) => Execute((files, state) =>
        {
            // Quarantine or unresolved legacy content blocks writing a new name, but not rewriting
            // a name that is already present.
            var slots = Slots(state, name); if (slots is null || !ValidValue(name, value, _binding) || ((IsQuarantined(state, name) || UnresolvedContent(state, name)) && !slots.ContainsKey(name))) return SecureStoreRead<string>.Unavailable();
            if (name != "api-token" && slots.TryGetValue(name, out var exact) && exact.Value != value) return SecureStoreRead<string>.Corrupt();
            if (slots.TryGetValue(name, out var existing) && existing.Value == value) return SecureStoreRead<string>.Found(value);
            // The written slot gets the written-in-verified-generation proof and fresh source and
            // evidence digests.
            slots[name] = NewSlot(state, name, value, "written-in-verified-generation");
            return Commit(files, state) ? SecureStoreRead<string>.Found(value) : SecureStoreRead<string>.Unavailable();
        }, false).State == SecureStoreState.Found;
        /// <summary>
        /// Clearing never touches the device key pair. An already absent name reports success
        /// without a commit.
        /// </summary>
        public bool ClearSecret(string name) => Execute((files, state) =>
        {
            if (name == "device-e2e-keypair") return SecureStoreRead<string>.Unavailable();
            // Clearing api-token on a retired, emptied partition counts as done, matching the
            // NotFound that ReadSecretState reports there.
            var slots = Slots(state, name); if (slots is null)
                return name == "api-token" && IsRetiredPartition(state) ? SecureStoreRead<string>.Found("absent") : SecureStoreRead<string>.Unavailable();
            // Quarantine or unresolved legacy content makes an absent name Unavailable rather than
            // "absent".
            if ((IsQuarantined(state, name) || UnresolvedContent(state, name)) && !slots.ContainsKey(name)) return SecureStoreRead<string>.Unavailable();
            if (!slots.Remove(name)) return SecureStoreRead<string>.Found("absent");
            return Commit(files, state) ? SecureStoreRead<string>.Found("cleared") : SecureStoreRead<string>.Unavailable();
        }, false).State == SecureStoreState.Found;
        /// <summary>
        /// While the partition holds unresolved legacy content, every name other than api-token and
        /// the device key pair is treated as possibly unresolved.
        /// </summary>
        private bool UnresolvedContent(MacOwnKeyGenerationState state, string name) => name is not "api-token" and not "device-e2e-keypair" && TryPartition(state, out var partition) && partition.UnresolvedLegacyContent;
        /// <summary>
        /// Names match directly or after canonicalizing account-key names, so "account-key.v3" and
        /// the digest-qualified ".v3" name for this account collide.
        /// </summary>
        private bool QuarantineNameMatches(string source, string requested) => source == requested || (_binding is not null && MacOwnKeyCustody.CanonicalAccountSlotName(source, _binding) == MacOwnKeyCustody.CanonicalAccountSlotName(requested, _binding));
        private bool IsQuarantined(MacOwnKeyGenerationState state, string name) => state.Quarantine.Any(source => QuarantineNameMatches(source.Name, name));
        /// <summary>
        /// Chooses where a name belongs: the device key pair goes to DeviceSlots, valid names go to
        /// the active partition, and anything else gets null.
        /// </summary>
        private Dictionary<string, MacOwnKeySlot>? Slots(MacOwnKeyGenerationState state, string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 4096) return null;
            if (name == "device-e2e-keypair") return state.DeviceSlots;
            return TryPartition(state, out var partition) && ValidName(name, partition.Binding) ? partition.Slots : null;
        }
        /// <summary>
        /// The binding id is the device-id digest for the device key pair and the partition id
        /// otherwise, as ValidState demands. The source digest covers generation, name and value
        /// digest, and the evidence adds proof kind, revision and binding id.
        /// </summary>
        private MacOwnKeySlot NewSlot(MacOwnKeyGenerationState state, string name, string value, string kind)
        {
            var partition = name == "device-e2e-keypair" ? Digest(_deviceId) : _binding.PartitionId;
            var source = Digest(JsonSerializer.Serialize(new[] { "current-generation", state.Generation, name, Digest(value) }));
            var evidence = Digest(JsonSerializer.Serialize(new[] { kind, state.Generation, state.Revision, partition, name, source }));
            return new MacOwnKeySlot(value, kind, partition, source, evidence);
        }
        /// <summary>
        /// Retired for this binding means the partition exists with the same binding, is not
        /// active, holds no slots, and its enrollment appears in either retired list.
        /// </summary>
        private bool IsRetiredPartition(MacOwnKeyGenerationState state) => _binding is not null
            && state.Partitions.TryGetValue(_binding.PartitionId, out var partition) && partition.Binding == _binding
            && state.ActivePartition != _binding.PartitionId && partition.Slots.Count == 0
            && (state.RetiredEnrollments.Contains(partition.Enrollment)
                || (state.RetiredPartitionEnrollments?.Contains(MacOwnKeyRetirement.EnrollmentFingerprint(partition.Binding, partition.Enrollment)) ?? false));
        /// <summary>
        /// Usable only when the binding is valid for this device, its partition is the active one
        /// with an equal binding, and the enrollment is retired neither as a raw id nor as a
        /// fingerprint.
        /// </summary>
        private bool TryPartition(MacOwnKeyGenerationState state, out MacOwnKeyPartition partition)
        {
            partition = null!;
            return _binding is not null && _binding.IsValid && _binding.DeviceId == _deviceId
                && state.ActivePartition == _binding.PartitionId
                && state.Partitions.TryGetValue(_binding.PartitionId, out partition!)
                && partition.Binding == _binding
                && !state.RetiredEnrollments.Contains(partition.Enrollment, StringComparer.Ordinal)
                && state.RetiredPartitionEnrollments?.Contains(MacOwnKeyRetirement.EnrollmentFingerprint(partition.Binding, partition.Enrollment)) != true;
        }
        /// <summary>
        /// Common path for every ActiveStore call: verify, recover, act, then revalidate. JSON
        /// parse errors become Corrupt and every other exception becomes Unavailable, including the
        /// InvalidDataException that Parse throws for duplicate fields.
        /// </summary>
        private SecureStoreRead<string> Execute(Func<MacOwnKeyCustodyFiles, MacOwnKeyGenerationState, SecureStoreRead<string>> action, bool readOnly = false)
        {
            try
            {
                // The fence must be present, with a positive minimum reader version no higher than
                // ReaderVersion and a canonical generation GUID.
                if (_epoch.State != "present" || _epoch.MinimumReaderVersion > ReaderVersion || _epoch.MinimumReaderVersion <= 0 || !IsId(_epoch.Generation) || string.IsNullOrWhiteSpace(_deviceId)) return SecureStoreRead<string>.Unavailable();
                var useVerifiedReaderLease = readOnly && _profileIdentity is not null;
                // Read-only calls with a known identity use AcquireReadOnly. All other calls use
                // Acquire, by path when the identity is null. Each waits up to 200 ms.
                using var lease = useVerifiedReaderLease ? ProfileEpochGuard.AcquireReadOnly(_profileIdentity!, TimeSpan.FromMilliseconds(200)) : _profileIdentity is null ? ProfileEpochGuard.Acquire(_profile, TimeSpan.FromMilliseconds(200)) : ProfileEpochGuard.Acquire(_profileIdentity, TimeSpan.FromMilliseconds(200));
                // A fence different from the one this store was opened with means another
                // generation is active, so nothing is read.
                if (lease.ReadFence() != _epoch || !AdmissionOpen(lease)) return SecureStoreRead<string>.Unavailable();
                var files = MacOwnKeyCustodyFiles.Open(GenerationPath(_profile, _epoch.Generation), false, null, true);
                if (files == null) return SecureStoreRead<string>.Unavailable();
                var seal = files.Read(SealSlot); var stateText = files.Read(StateSlot); if (seal.State != SecureStoreState.Found || stateText.State != SecureStoreState.Found) return SecureStoreRead<string>.Unavailable();
                var marker = Parse<MacOwnKeyGenerationSeal>(seal.Value!); var state = Parse<MacOwnKeyGenerationState>(stateText.Value!);
                // A seal naming another profile root, device or generation gives Unavailable
                // rather than Corrupt.
                if (marker.ProfileRoot != _profile || marker.DeviceId != _deviceId || marker.Generation != _epoch.Generation) return SecureStoreRead<string>.Unavailable();
                // Corrupt covers a bad schema, a changed directory identity, malformed digests, an
                // invalid state, a device key digest mismatch, and, while the revision is still
                // the initial one, a change to the exact initial text.
                if (marker.SchemaVersion != 1 || marker.DirectoryIdentity != files.Identity || !IsDigest(marker.InitialStateSha256) || !IsId(marker.InitialRevision) || !IsDigest(marker.DeviceIdentitySha256)
                    || !ValidState(state, _epoch.Generation, _deviceId) || Digest(state.DeviceSlots["device-e2e-keypair"].Value) != marker.DeviceIdentitySha256
                    || state.Revision == marker.InitialRevision && Digest(stateText.Value!) != marker.InitialStateSha256)
                    return SecureStoreRead<string>.Corrupt();
                if (!MacOwnKeyRetirement.CandidatePermitted(_profile, state)) return SecureStoreRead<string>.Unavailable();
                // Read-only callers cannot repair, so a pending mutation journal makes them
                // Unavailable. Writers first settle the journal through RecoverMutation.
                if (useVerifiedReaderLease ? files.Read(JournalSlot).State != SecureStoreState.NotFound : !RecoverMutation(files, state, stateText.Value!)) return SecureStoreRead<string>.Unavailable();
                // Identity and fence are checked again after the action; a change while it ran
                // turns its outcome into Unavailable.
                var outcome = action(files, state); lease.ValidateIdentity(); return lease.ReadFence() == _epoch && AdmissionOpen(lease) ? outcome : SecureStoreRead<string>.Unavailable();
            }
            catch (JsonException) { return SecureStoreRead<string>.Corrupt(); }
            catch { return SecureStoreRead<string>.Unavailable(); }
        }
        /// <summary>
        /// Persists the state as a new revision through a write-ahead journal: first the journal,
        /// then the state, then deletion of the journal.
        /// </summary>
        internal static bool Commit(MacOwnKeyCustodyFiles files, MacOwnKeyGenerationState state)
        {
            // Files sits at profile, custody directory, generation, so two parent steps lead back
            // to the profile root.
            var profile = Path.GetDirectoryName(Path.GetDirectoryName(files.DirectoryPath));
            if (!MacOwnKeyRetirement.CandidatePermitted(profile, state)) return false;
            // An older daily session inside the retained lifetime could re-open this generation's
            // store and mint a private key a "Start over" already retired. The read path refuses
            // that key already; this refuses the write that would otherwise keep the identity alive.
            var retiredSlot = RetiredSlotName(state);
            // A single retired value refuses the whole commit, and the notice names only the slot
            // kind.
            if (retiredSlot is not null)
            {
                var kind = SlotKind(retiredSlot);
                Telemetry.CaptureNotice($"macOS key custody refused to store a {kind} whose value was retired from this device by an earlier Start over. The store stays readable; that key stays missing until it is re-issued.", "mac-key-custody", ["mac-custody-retired-slot-write-refused", kind]);
                return false;
            }
            // Gives the state a new random revision and a fresh content digest. The journal
            // records the old and new revisions and the digest of the exact text written.
            var sealedState = MacOwnKeyCustody.SealState(state with { Revision = Guid.NewGuid().ToString("D") });
            var bytes = JsonSerializer.Serialize(sealedState, MacOwnKeyCustody.Json);
            var journal = new MacOwnKeyMutationJournal(1, state.Generation, state.Revision, sealedState.Revision, MacOwnKeyCustody.Digest(bytes));
            // Short-circuit order matters. If the state write fails, the journal stays while the
            // old revision remains on disk. If the final delete fails, the new state and the
            // journal both remain. RecoverMutation accepts either case and removes the journal.
            return files.Write(JournalSlot, JsonSerializer.Serialize(journal, MacOwnKeyCustody.Json)) && files.Write(StateSlot, bytes) && files.Delete(JournalSlot);
        }
        // The one retired-valued slot a Commit would write, or null when none of the generation's
        // slot values is retired. Fingerprints are partition-bound, so a value restored on an
        // unrelated profile does not refuse writes here.
        private static string? RetiredSlotName(MacOwnKeyGenerationState state)
        {
            // A missing or empty retired list leaves nothing to refuse.
            if (state.RetiredSlotFingerprints is not { Count: > 0 } retiredFingerprints) return null;
            var retired = retiredFingerprints.ToHashSet(StringComparer.Ordinal);
            // Every partition is checked, not only the active one, and the first match in
            // enumeration order is reported.
            return state.Partitions.Values.SelectMany(partition => partition.Slots
                .Where(slot => retired.Contains(MacOwnKeyRetirement.SlotFingerprint(partition.Binding, slot.Key, slot.Value.Value)))
                .Select(slot => slot.Key)).FirstOrDefault();
        }
        /// <summary>
        /// The kind is the text before the first dot, e.g. "folder-key" for "folder-key.abc". A
        /// name with no dot, or one starting with a dot, is returned whole.
        /// </summary>
        private static string SlotKind(string name)
        {
            var separator = name.IndexOf('.');
            return separator > 0 ? name[..separator] : name;
        }
        /// <summary>
        /// Settles an interrupted Commit. With no journal there is nothing to do, and an unreadable
        /// journal refuses access.
        /// </summary>
        internal static bool RecoverMutation(MacOwnKeyCustodyFiles files, MacOwnKeyGenerationState state, string payload)
        {
            var operation = files.Read(JournalSlot); if (operation.State == SecureStoreState.NotFound) return true; if (operation.State != SecureStoreState.Found) return false;
            var journal = Parse<MacOwnKeyMutationJournal>(operation.Value!);
            // The journal must be for this generation, with two distinct canonical revisions and a
            // well-formed digest.
            if (journal.SchemaVersion != 1 || journal.Generation != state.Generation || !IsId(journal.BeforeRevision) || !IsId(journal.AfterRevision) || journal.BeforeRevision == journal.AfterRevision || !IsDigest(journal.AfterStateSha256)) return false;
            // Two states are accepted: still at the before revision, meaning the state write never
            // landed, or at the after revision with text whose digest matches. Anything else keeps
            // the journal and refuses.
            if (state.Revision != journal.BeforeRevision && (state.Revision != journal.AfterRevision || Digest(payload) != journal.AfterStateSha256)) return false;
            return files.Delete(JournalSlot);
        }
    }

    /// <summary>
    /// Reads the device id and binding from launcher-settings.json. Field names match
    /// case-insensitively, so two fields differing only in case make SingleOrDefault throw.
    /// </summary>
    private static (string? DeviceId, MacOwnKeyBinding? Binding) ReadBindingMetadata(string profile)
    {
        static string? Field(JsonDocument document, string name) => document.RootElement.EnumerateObject().SingleOrDefault(field => string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase)).Value is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
        // A file over 1 MiB gives (null, null); a missing file throws to the caller.
        using var stream = File.OpenRead(Path.Combine(profile, "launcher-settings.json")); if (stream.Length > 1_048_576) return (null, null);
        using var document = JsonDocument.Parse(stream);
        var device = Field(document, "DeviceId");
        // The device id must be non-blank and carry no surrounding whitespace, or nothing is
        // returned.
        if (string.IsNullOrWhiteSpace(device) || device != device.Trim()) return (null, null);
        var user = Field(document, "UserId");
        var server = Field(document, "ServerUrl");
        // The server value is trimmed and its trailing slashes removed, so a value ending in "/ "
        // loses both characters. An invalid binding comes back as null, while the device id is
        // still returned.
        var binding = string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(server)
            ? null : new MacOwnKeyBinding(user, device, server.Trim().TrimEnd('/'));
        return (device, binding is { IsValid: true } ? binding : null);
    }
    /// <summary>
    /// Writes a new generation directory under the caller's lease without publishing it. Progress
    /// is recorded in the activation journal, so a crash or a retry can resume. The phase moves
    /// from staging to destination-committed.
    /// </summary>
    internal static MacOwnKeyPreparedGeneration StageGeneration(ProfileEpochGuard.ProfileEpochLease lease, string deviceId, MacOwnKeyGenerationState state, CancellationToken cancellationToken)
    {
            cancellationToken.ThrowIfCancellationRequested();
            // Throws if the fence needs a newer reader. The returned fence is the before fence
            // that the journal pins.
            var fence = lease.ValidateReaderFence(ReaderVersion);
            state = MacOwnKeyRetirement.BindPermanentEvidence(lease, state);
            // An unsealed state with an empty ContentSha256, as PrepareVerifiedRebind returns it,
            // is sealed here so that ValidState can check it.
            if (state.ContentSha256.Length == 0) state = SealState(state);
            if (lease.HasLegacyInhibitions() || !ValidState(state, state.Generation, deviceId)) throw new InvalidDataException("Custody source state is invalid or inhibited.");
            // The source text must stay within 1 MiB of UTF-8. Its digest identifies this exact
            // state in both the journal and the seal.
            var epoch = lease.CaptureIdentity(); var sourceText = JsonSerializer.Serialize(state, Json); if (Encoding.UTF8.GetByteCount(sourceText) > 1_048_576) throw new InvalidDataException("Custody source inventory exceeds the private storage bound.");
            var sourceDigest = Digest(sourceText);
            var files = MacOwnKeyCustodyFiles.Open(Path.Combine(lease.ProfileRoot, DirectoryName), true, null, true) ?? throw new IOException("Custody control directory is unavailable.");
            var journal = new MacOwnKeyActivationJournal(1, state.Generation, epoch, fence, sourceDigest, null, null, "staging", CaptureInitiator());
            var existingJournal = files.Read(ActivationJournalSlot);
            // An existing journal is resumed only for the same generation, identity, fence and
            // state digest in a pre-publication phase. Otherwise it may be replaced only when it
            // is aborted for this identity and fence, or when it records a transition already
            // verified complete; anything else throws.
            if (existingJournal.State == SecureStoreState.Found)
            {
                var pending = Parse<MacOwnKeyActivationJournal>(existingJournal.Value!);
                var resumable = pending.SchemaVersion == 1 && pending.Generation == journal.Generation && pending.ProfileIdentity == epoch && pending.BeforeFence == fence
                      && pending.StateSha256 == sourceDigest && pending.Phase is "staging" or "destination-committed";
                if (!resumable
                    && !(pending.SchemaVersion == 1 && pending.ProfileIdentity == epoch && pending.BeforeFence == fence && pending.Phase == "aborted")
                    && !VerifiedCompletedTransition(lease, deviceId, pending))
                    throw new InvalidDataException("A different custody transition is pending.");
                if (!resumable)
                    if (!files.Write(ActivationJournalSlot, JsonSerializer.Serialize(journal, Json))) throw new IOException("Custody successor journal could not be made durable.");
            }
            else if (existingJournal.State != SecureStoreState.NotFound || !files.Write(ActivationJournalSlot, JsonSerializer.Serialize(journal, Json))) throw new IOException(existingJournal.State == SecureStoreState.NotFound ? "Custody journal could not be made durable." : "Custody journal is unavailable.");
            // A missing journal is written fresh and an unreadable one throws. The flush then
            // makes the journal durable before the generation directory is touched.
            lease.FlushProfileDirectory();
            cancellationToken.ThrowIfCancellationRequested();
            var generation = MacOwnKeyCustodyFiles.Open(GenerationPath(lease.ProfileRoot, state.Generation), true, null, true) ?? throw new IOException("Custody staging directory is unavailable.");
            var existingState = generation.Read(StateSlot);
            // State text left by an earlier attempt must equal what would be written now. This
            // makes resumption idempotent and refuses foreign content.
            if (existingState.State == SecureStoreState.Found && existingState.Value != sourceText || existingState.IsFailure) throw new InvalidDataException("Custody staging differs from the verified source.");
            if (existingState.State == SecureStoreState.NotFound && !generation.Write(StateSlot, sourceText)) throw new IOException("Custody staging could not be made durable.");
            // The seal pins the profile root, device, generation, generation directory identity,
            // initial state digest and revision, and the device key digest, all of which Execute
            // checks later.
            var sealText = JsonSerializer.Serialize(new MacOwnKeyGenerationSeal(1, lease.ProfileRoot, deviceId, state.Generation, generation.Identity, sourceDigest, state.Revision, Digest(state.DeviceSlots["device-e2e-keypair"].Value)), Json);
            var existingSeal = generation.Read(SealSlot);
            // Seal text left by an earlier attempt must match exactly, like the state above.
            if (existingSeal.State == SecureStoreState.Found && existingSeal.Value != sealText || existingSeal.IsFailure) throw new InvalidDataException("Custody activation seal conflicts.");
            if (existingSeal.State == SecureStoreState.NotFound && !generation.Write(SealSlot, sealText)) throw new IOException("Custody seal could not be made durable.");
            // Both files are read back before the destination is declared committed.
            if (generation.Read(StateSlot).Value != sourceText || generation.Read(SealSlot).Value != sealText) throw new IOException("Complete custody destination readback failed.");
            // The journal now records the seal digest and the generation directory identity, which
            // CommitPreparedGeneration and VerifiedCompletedTransition both require.
            journal = journal with { SealSha256 = Digest(sealText), GenerationIdentity = generation.Identity, Phase = "destination-committed" };
            if (!files.Write(ActivationJournalSlot, JsonSerializer.Serialize(journal, Json))) throw new IOException("Custody destination commit could not be made durable.");
            // Identity and fence must still be the ones captured at the start, or staging is
            // refused.
            lease.FlushProfileDirectory(); lease.ValidateExpectedIdentity(epoch); if (lease.ReadFence() != fence) throw new InvalidDataException("Custody epoch changed during staging.");
            cancellationToken.ThrowIfCancellationRequested();
            return new MacOwnKeyPreparedGeneration(lease.ProfileRoot, deviceId, journal, files.Identity);
    }
    /// <summary>
    /// Publishes a staged generation by moving the profile fence to it, then marks the journal
    /// fenced. It can be rerun after a crash even when the fence already points at the generation.
    /// </summary>
    internal static ProfileFenceSnapshot CommitPreparedGeneration(ProfileEpochGuard.ProfileEpochLease lease, MacOwnKeyPreparedGeneration prepared, CancellationToken cancellationToken)
    {
            cancellationToken.ThrowIfCancellationRequested();
            var journal = prepared.Journal; lease.ValidateExpectedIdentity(journal.ProfileIdentity);
            if (lease.ProfileRoot != prepared.ProfileRoot || journal.Phase != "destination-committed" || journal.GenerationIdentity is null || !IsDigest(journal.StateSha256) || !IsDigest(journal.SealSha256)) throw new InvalidDataException("Custody commit ownership is invalid.");
            // Both directories must still have the identities recorded during staging.
            var files = MacOwnKeyCustodyFiles.Open(Path.Combine(lease.ProfileRoot, DirectoryName), false, prepared.ControlIdentity, true) ?? throw new IOException("Custody control directory changed.");
            // The stored journal must be exactly the prepared one or its fenced form, so a rerun
            // after the final write is still accepted.
            var stored = files.Read(ActivationJournalSlot); if (stored.State != SecureStoreState.Found || stored.Value != JsonSerializer.Serialize(journal, Json) && stored.Value != JsonSerializer.Serialize(journal with { Phase = "fenced" }, Json)) throw new InvalidDataException("Custody activation journal changed.");
            var generation = MacOwnKeyCustodyFiles.Open(GenerationPath(lease.ProfileRoot, journal.Generation), false, journal.GenerationIdentity, true) ?? throw new IOException("Committed custody destination changed.");
            var state = generation.Read(StateSlot); var seal = generation.Read(SealSlot);
            var completedFence = lease.ReadFence();
            // A fence already naming this generation means an earlier run published it and then
            // stopped before finishing.
            var alreadyCommittedAfterCrash = completedFence.State == "present"
                && completedFence.Generation == journal.Generation
                && completedFence.MinimumReaderVersion == ReaderVersion;
            // Once published, the state may have been committed to since, so its digest is
            // compared only before publication. The seal, which Commit never rewrites, is always
            // compared.
            if (state.State != SecureStoreState.Found || seal.State != SecureStoreState.Found || (!alreadyCommittedAfterCrash && Digest(state.Value!) != journal.StateSha256)
                || Digest(seal.Value!) != journal.SealSha256 || !ValidState(Parse<MacOwnKeyGenerationState>(state.Value!), journal.Generation, prepared.DeviceId)
                || !MacOwnKeyRetirement.AdmissionOpen(lease)
                || !MacOwnKeyRetirement.CandidatePermitted(lease.ProfileRoot, Parse<MacOwnKeyGenerationState>(state.Value!)))
                throw new IOException("Committed custody destination is incomplete.");
            // An already published and verified generation keeps the current fence. Otherwise the
            // fence moves from the journal's before fence to the new generation through the
            // control files.
            var committedFence = alreadyCommittedAfterCrash && VerifiedCompletedTransition(lease, prepared.DeviceId, journal)
                ? completedFence
                : lease.CommitCustodyFence(journal.BeforeFence, journal.Generation, files.WriteFence);
            // If this last write fails, the fence has already moved, and the exception message
            // says so.
            if (!files.Write(ActivationJournalSlot, JsonSerializer.Serialize(journal with { Phase = "fenced" }, Json))) throw new IOException("Custody activated; completion marker requires verified restart recovery.");
            return committedFence;
    }
    /// <summary>
    /// Confirms that the fence names the journal's generation and that the directory is intact:
    /// same identity, matching seal digest, no pending mutation, a valid and permitted state, and a
    /// matching device key.
    /// </summary>
    private static bool VerifiedCompletedTransition(ProfileEpochGuard.ProfileEpochLease lease, string deviceId, MacOwnKeyActivationJournal journal)
    {
        var fence = lease.ReadFence();
        if (journal.SchemaVersion != 1 || journal.ProfileIdentity != lease.CaptureIdentity()
            || journal.Phase is not ("destination-committed" or "fenced") || journal.GenerationIdentity is null
            || !IsId(journal.Generation) || !IsDigest(journal.SealSha256) || !IsDigest(journal.StateSha256)
            || fence.State != "present" || fence.MinimumReaderVersion != ReaderVersion || fence.Generation != journal.Generation)
            return false;
        var generation = MacOwnKeyCustodyFiles.Open(GenerationPath(lease.ProfileRoot, journal.Generation), false, journal.GenerationIdentity, true);
        if (generation is null) return false;
        var seal = generation.Read(SealSlot);
        var state = generation.Read(StateSlot);
        if (seal.State != SecureStoreState.Found || state.State != SecureStoreState.Found
            || Digest(seal.Value!) != journal.SealSha256 || generation.Read(JournalSlot).State != SecureStoreState.NotFound)
            return false;
        var marker = Parse<MacOwnKeyGenerationSeal>(seal.Value!);
        var candidate = Parse<MacOwnKeyGenerationState>(state.Value!);
        return marker.SchemaVersion == 1 && marker.ProfileRoot == lease.ProfileRoot && marker.DeviceId == deviceId
            && marker.Generation == journal.Generation && marker.DirectoryIdentity == generation.Identity
            && marker.InitialStateSha256 == journal.StateSha256 && ValidState(candidate, journal.Generation, deviceId)
            && MacOwnKeyRetirement.CandidatePermitted(lease.ProfileRoot, candidate)
            && Digest(candidate.DeviceSlots["device-e2e-keypair"].Value) == marker.DeviceIdentitySha256
            && (candidate.Revision != marker.InitialRevision || Digest(state.Value!) == marker.InitialStateSha256);
    }
    /// <summary>
    /// Reads and verifies the active generation for a transition, returning its state and the
    /// digest of its raw text. Owners of a pending activation or replacement may read it even while
    /// AdmissionOpen is closed.
    /// </summary>
    internal static (MacOwnKeyGenerationState State, string StateDigest) CaptureActiveGeneration(ProfileEpochGuard.ProfileEpochLease lease, string deviceId, MacOwnKeyPreparedGeneration? pendingOwner = null, MacOwnKeyReplacementRecord? replacementOwner = null)
    {
        var fence = lease.ValidateReaderFence(ReaderVersion);
        // Owning the pending activation means the caller's prepared journal matches the before
        // fence, the root, the identity and the exact text stored in the control directory.
        var readerOwnsPending = pendingOwner is not null && pendingOwner.Journal.BeforeFence == fence
            && pendingOwner.ProfileRoot == lease.ProfileRoot && pendingOwner.Journal.ProfileIdentity == lease.CaptureIdentity()
            && MacOwnKeyCustodyFiles.Open(Path.Combine(lease.ProfileRoot, DirectoryName), false, pendingOwner.ControlIdentity, true)?.Read(ActivationJournalSlot).Value == JsonSerializer.Serialize(pendingOwner.Journal, Json);
        var readerOwnsReplacement = replacementOwner is not null && replacementOwner.Binding.DeviceId == deviceId && MacOwnKeyReplacement.AuthorizesSourceCapture(lease, replacementOwner);
        // Retirement admission must be open for everyone. The broader AdmissionOpen may be
        // bypassed only by such an owner.
        if (!MacOwnKeyRetirement.AdmissionOpen(lease) || fence.State != "present" || !IsId(fence.Generation) || (!AdmissionOpen(lease) && !readerOwnsPending && !readerOwnsReplacement)) throw new InvalidDataException("Active custody is unavailable for a verified transition.");
        var files = MacOwnKeyCustodyFiles.Open(GenerationPath(lease.ProfileRoot, fence.Generation), false, null, true) ?? throw new IOException("The active custody directory is unavailable.");
        var seal = files.Read(SealSlot); var stateText = files.Read(StateSlot);
        // A pending mutation journal counts as incomplete; this path does not recover it.
        if (seal.State != SecureStoreState.Found || stateText.State != SecureStoreState.Found || files.Read(JournalSlot).State != SecureStoreState.NotFound) throw new IOException("The active generation is incomplete.");
        var state = Parse<MacOwnKeyGenerationState>(stateText.Value!); var marker = Parse<MacOwnKeyGenerationSeal>(seal.Value!);
        if (!ValidState(state, fence.Generation, deviceId) || !MacOwnKeyRetirement.CandidatePermitted(lease.ProfileRoot, state) || marker.SchemaVersion != 1 || marker.ProfileRoot != lease.ProfileRoot || marker.DeviceId != deviceId || marker.Generation != fence.Generation
            || marker.DirectoryIdentity != files.Identity || Digest(state.DeviceSlots["device-e2e-keypair"].Value) != marker.DeviceIdentitySha256
            || state.Revision == marker.InitialRevision && Digest(stateText.Value!) != marker.InitialStateSha256) throw new InvalidDataException("The active custody generation does not match its immutable seal.");
        return (state, Digest(stateText.Value!));
    }
    /// <summary>
    /// Builds the successor state for a binding: it retires owed partitions, ensures a partition
    /// exists for the binding, and assigns new generation and revision ids with an empty content
    /// digest, which StageGeneration later seals.
    /// </summary>
    internal static MacOwnKeyGenerationState PrepareVerifiedRebind(MacOwnKeyGenerationState current, MacOwnKeyBinding binding, string liveEvidence, IReadOnlyCollection<string>? retireOwedEnrollments = null, IReadOnlyDictionary<string, IReadOnlyCollection<string>>? owedSlots = null)
    {
        if (!binding.IsValid || !ValidState(current, current.Generation, binding.DeviceId) || string.IsNullOrWhiteSpace(liveEvidence)) throw new InvalidDataException("The verified custody rebind context is invalid.");
        current = RetireOwedPartitionsInSuccessor(current, retireOwedEnrollments, owedSlots);
        // A missing or retired partition is replaced by an empty one with a new enrollment. The
        // new partition inherits the unresolved-legacy flag if any partition in the state carries
        // it.
        if (!current.Partitions.TryGetValue(binding.PartitionId, out var existing) || current.RetiredEnrollments.Contains(existing.Enrollment)
            || current.RetiredPartitionEnrollments?.Contains(MacOwnKeyRetirement.EnrollmentFingerprint(binding, existing.Enrollment)) is true)
        {
            existing = new MacOwnKeyPartition(binding, Guid.NewGuid().ToString("D"), new Dictionary<string, MacOwnKeySlot>(StringComparer.Ordinal), current.Partitions.Values.Any(existing => existing.UnresolvedLegacyContent));
            current.Partitions[binding.PartitionId] = existing;
        }
        // A partition found under the same id but with a different binding throws.
        if (existing.Binding != binding) throw new InvalidDataException("The partition binding changed.");
        return current with { Generation = Guid.NewGuid().ToString("D"), Revision = Guid.NewGuid().ToString("D"), ActivePartition = binding.PartitionId, ContentSha256 = "" };
    }

    internal static bool RetireCurrentPartition(string profile, string deviceId, MacOwnKeyBinding binding)
        => MacOwnKeyRetirement.Retire(profile, deviceId, binding, null);

    /// <summary>
    /// Retires every partition whose enrollment fingerprint is owed, either wholly or, when
    /// owedSlots names specific slots, partially.
    /// </summary>
    private static MacOwnKeyGenerationState RetireOwedPartitionsInSuccessor(MacOwnKeyGenerationState current, IReadOnlyCollection<string>? owed, IReadOnlyDictionary<string, IReadOnlyCollection<string>>? owedSlots)
    {
        if (owed is null || owed.Count <= 0) return current;
        var partitions = new Dictionary<string, MacOwnKeyPartition>(current.Partitions, StringComparer.Ordinal);
        var retiredFingerprints = new List<string>();
        var retiredPartitionEnrollments = new List<string>();
        var changedPartitions = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (key, partition) in current.Partitions)
        {
            var fingerprint = MacOwnKeyRetirement.EnrollmentFingerprint(partition.Binding, partition.Enrollment);
            if (!owed.Contains(fingerprint, StringComparer.Ordinal)) continue;
            // Listed is null when no slot lists were given at all, and empty when this fingerprint
            // has none.
            var listed = owedSlots is null ? null : (owedSlots.TryGetValue(fingerprint, out var names) ? names : Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
            // Partial retirement applies only while some non-api-token slot lies outside the list.
            // For example, with folder-key.x and folder-key.y and only x listed, x alone is
            // dropped. With api-token and folder-key.x and x listed, the partition takes the full
            // path.
            if (listed is not null && partition.Slots.Any(slot => slot.Key != "api-token" && !listed.Contains(Slot(slot))))
            {
                var affected = partition.Slots.Where(slot => listed.Contains(Slot(slot))).ToArray();
                retiredFingerprints.AddRange(affected.Select(Slot));
                partitions[key] = partition with { Slots = new Dictionary<string, MacOwnKeySlot>(partition.Slots.Except(affected), StringComparer.Ordinal) };
            }
            else
            {
                // Full retirement empties the partition, fingerprints all of its slots and retires
                // its enrollment fingerprint. If that partition was active, the result has no
                // active partition.
                changedPartitions.Add(key);
                retiredFingerprints.AddRange(partition.Slots.Select(Slot));
                retiredPartitionEnrollments.Add(fingerprint);
                partitions[key] = partition with { Slots = new Dictionary<string, MacOwnKeySlot>(StringComparer.Ordinal) };
            }
            string Slot(KeyValuePair<string, MacOwnKeySlot> slot) => MacOwnKeyRetirement.SlotFingerprint(partition.Binding, slot.Key, slot.Value.Value);
        }
        // If nothing was retired, the input is returned unchanged. Otherwise both retirement lists
        // are merged, deduplicated and sorted ordinally.
        if (retiredFingerprints.Count == 0 && retiredPartitionEnrollments.Count == 0) return current;
        return current with
        {
            Partitions = partitions,
            ActivePartition = current.ActivePartition is not null && changedPartitions.Contains(current.ActivePartition) ? null : current.ActivePartition,
            RetiredSlotFingerprints = (current.RetiredSlotFingerprints ?? new List<string>()).Concat(retiredFingerprints).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList(),
            RetiredPartitionEnrollments = (current.RetiredPartitionEnrollments ?? new List<string>()).Concat(retiredPartitionEnrollments).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList()
        };
    }

    /// <summary>
    /// Exposes ActiveStore's journal recovery to retirement code that edits a generation directly.
    /// </summary>
    internal static bool RecoverMutationForRetirement(MacOwnKeyCustodyFiles files, MacOwnKeyGenerationState state, string payload) => ActiveStore.RecoverMutation(files, state, payload);

    /// <summary>
    /// Uses the process's cached epoch; returns false when no epoch was captured.
    /// </summary>
    internal static bool TryWriteFolderHandoff(string profile, MacOwnKeyBinding binding, string folderId, VellaTor.Core.Crypto.FolderKey key)
    {
        var epoch = CaptureProcessEpoch(profile);
        return epoch is not null && TryWriteFolderHandoffCore(profile, binding, folderId, key, epoch.Identity, epoch.Fence);
    }

    /// <summary>
    /// A failed epoch capture yields an UnsupportedSecureTokenStore. A missing fence yields legacy
    /// mode with a lazily created store, and any other fence state yields active mode.
    /// </summary>
    internal static ISecureTokenStore CreateProcessStore(string profile, Func<ISecureTokenStore> createLegacy)
    {
        var epoch = CaptureProcessEpoch(profile);
        if (epoch is null) return new UnsupportedSecureTokenStore();
        return new ProcessStore(profile, epoch, epoch.Fence.State == "missing" ? new Lazy<ISecureTokenStore>(createLegacy, LazyThreadSafetyMode.ExecutionAndPublication) : null, active: epoch.Fence.State != "missing");
    }
    // Confirms only the exact bearer token that authenticated the currently owned operation.
    internal static bool ConfirmedTokenStillBound(ISecureTokenStore store, string token) => store is not ProcessStore || store.ReadTokenState() is { State: SecureStoreState.Found } read && read.Value == token;

    /// <summary>
    /// Current means a new read-only lease, taken within 200 ms, still reads the captured fence
    /// with admission open. Any exception counts as not current.
    /// </summary>
    private static bool IsProcessEpochCurrent(ProcessEpoch epoch) { try { using var active = ProfileEpochGuard.AcquireReadOnly(epoch.Identity, TimeSpan.FromMilliseconds(200)); return active.ReadFence() == epoch.Fence && AdmissionOpen(active); } catch { return false; } }

    /// <summary>
    /// Other platforms and isolated profiles are outside this custody and always count as current.
    /// </summary>
    internal static bool IsCurrentProcessCustody()
    {
        if (!OperatingSystem.IsMacOS() || LauncherRuntimeOptions.IsIsolatedProfile) return true;
        var profile = LauncherRuntimeOptions.GetVellaTorPath([]);
        return IsProcessProfileCurrent(profile);
    }

    /// <summary>
    /// Returns a held read-only lease that the caller must dispose. The lease is released here only
    /// when the fence or admission check fails, which throws OperationCanceledException.
    /// </summary>
    internal static IDisposable AcquireCurrentProcessReadLease()
    {
        if (!OperatingSystem.IsMacOS() || LauncherRuntimeOptions.IsIsolatedProfile) return new IndependentReadLease();
        var epoch = CaptureProcessEpoch(LauncherRuntimeOptions.GetVellaTorPath([])) ?? throw new OperationCanceledException("Clipboard profile custody is unavailable.");
        var lease = ProfileEpochGuard.AcquireReadOnly(epoch.Identity, TimeSpan.FromMilliseconds(200));
        try
        {
            if (lease.ReadFence() != epoch.Fence || !AdmissionOpen(lease)) throw new OperationCanceledException("Clipboard profile custody changed.");
            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The stamp changes whenever the profile identity, fence or binding changes. It is null when
    /// custody is not current or no binding is set, and a fixed marker off macOS or for isolated
    /// profiles.
    /// </summary>
    internal static string? CurrentProcessContextStamp()
    {
        if (!OperatingSystem.IsMacOS() || LauncherRuntimeOptions.IsIsolatedProfile) return "independent-platform";
        try
        {
            var profile = LauncherRuntimeOptions.GetVellaTorPath([]);
            var epoch = CaptureProcessEpoch(profile);
            if (epoch is null || !IsProcessEpochCurrent(epoch)) return null;
            var binding = ReadBindingMetadata(profile).Binding;
            return binding is null ? null : Digest(JsonSerializer.Serialize(new object[] { epoch.Identity, epoch.Fence, binding }));
        }
        catch { return null; }
    }

    /// <summary>
    /// True only on macOS for the shared profile when the captured fence is present, which is when
    /// active mode applies.
    /// </summary>
    internal static bool UsesActivatedProcessCustody() => OperatingSystem.IsMacOS() && !LauncherRuntimeOptions.IsIsolatedProfile && CaptureProcessEpoch(LauncherRuntimeOptions.GetVellaTorPath([]))?.Fence is { State: "present" } fence;
    /// <summary>
    /// A digest of the full profile path and the partition id, available only in active mode with a
    /// current epoch and a binding.
    /// </summary>
    internal static string? CurrentProcessOwnerStamp()
    {
        if (!UsesActivatedProcessCustody()) return null; try { var profile = LauncherRuntimeOptions.GetVellaTorPath([]); var binding = ReadBindingMetadata(profile).Binding; return binding is not null && IsProcessProfileCurrent(profile) ? Digest(JsonSerializer.Serialize(new[] { Path.GetFullPath(profile), binding.PartitionId })) : null; } catch { return null; }
    }
    internal static bool IsProcessProfileCurrent(string profile) { var epoch = CaptureProcessEpoch(profile); return epoch is not null && IsProcessEpochCurrent(epoch); }

    /// <summary>
    /// Detects a profile moved since activation. The activation journal records the profile root,
    /// and a different normalized root yields a mismatch. False covers unsupported platforms,
    /// non-absolute paths, no journal and any error.
    /// </summary>
    internal static bool TryInspectActivationJournalPathMismatch(string profile, out MacProfileVolumeMismatch? mismatch)
    {
        mismatch = null;
        if ((!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux()) || string.IsNullOrWhiteSpace(profile) || !Path.IsPathFullyQualified(profile)) return false;
        try
        {
            var current = Path.TrimEndingDirectorySeparator(LauncherRuntimeOptions.NormalizeMacSystemRootAlias(Path.GetFullPath(profile)));
            var directory = Path.Combine(current, DirectoryName);
            if (!Directory.Exists(directory)) return false;
            var files = MacOwnKeyCustodyFiles.Open(directory, allowMissing: false, accept: null, logDiagnostics: true);
            if (files is null) return false;
            var journal = files.Read(ActivationJournalSlot);
            if (journal.State != SecureStoreState.Found) return false;
            var parsed = Parse<MacOwnKeyActivationJournal>(journal.Value!);
            if (parsed.SchemaVersion != 1 || parsed.ProfileIdentity is null || string.IsNullOrWhiteSpace(parsed.ProfileIdentity.ProfileRoot)) return false;
            if (!string.Equals(parsed.ProfileIdentity.ProfileRoot, current, StringComparison.Ordinal)) { mismatch = new(MacProfileVolumeMismatchKind.InternalProfileRootChanged, current, parsed.ProfileIdentity.ProfileRoot); return true; }
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Ordinary access is open when retirement and replacement admission are both open and the
    /// activation journal, if there is one, shows no unpublished transition.
    /// </summary>
    internal static bool AdmissionOpen(ProfileEpochGuard.IReadOnlyProfileEpochLease lease)
    {
        if (!MacOwnKeyRetirement.AdmissionOpen(lease)) return false;
        if (!MacOwnKeyReplacement.AdmissionOpen(lease)) return false;
        var directory = Path.Combine(lease.ProfileRoot, DirectoryName);
        // No custody directory means no activation was ever started.
        if (!Directory.Exists(directory)) return true;
        var files = MacOwnKeyCustodyFiles.Open(directory, allowMissing: false, accept: null, logDiagnostics: true);
        if (files is null) return false;
        var journal = files.Read(ActivationJournalSlot);
        if (journal.State == SecureStoreState.NotFound) return true;
        if (journal.State != SecureStoreState.Found) return false;
        var parsed = Parse<MacOwnKeyActivationJournal>(journal.Value!);
        // A journal recorded for another profile identity closes admission.
        if (parsed.SchemaVersion != 1 || parsed.ProfileIdentity != lease.CaptureIdentity()) return false;
        // Ordinary process admission must be able to recover an advanced
        // same-lineage fence/RVK before clearing an aborted offer; otherwise
        // the installed guard becomes a second permanent finalization gate.
        var currentFence = lease.ReadFence();
        // Open for an aborted offer against the current fence, or for a committed or fenced
        // transition that the fence already names at ReaderVersion. A staging journal, or
        // destination-committed before publication, keeps admission closed.
        return (parsed.Phase == "aborted" && parsed.BeforeFence == currentFence)
            || ((parsed.Phase is "destination-committed" or "fenced") && currentFence.State == "present" && currentFence.Generation == parsed.Generation && currentFence.MinimumReaderVersion == ReaderVersion);
    }

    /// <summary>
    /// Recorded in the journal so that an orphaned preparation can be recognized later, once this
    /// process is gone.
    /// </summary>
    private static MacCustodyProcessIdentity CaptureInitiator()
    {
        using var process = Process.GetCurrentProcess();
        return MacOwnKeyActivation.CaptureProcess(process);
    }
    /// <summary>
    /// Aborts an unpublished preparation whose initiating process has exited, unless the
    /// current-operation pointer claims that same generation.
    /// </summary>
    internal static bool AbortOrphanedPreparation(ProfileEpochGuard.ProfileEpochLease lease)
    {
        var files = MacOwnKeyCustodyFiles.Open(Path.Combine(lease.ProfileRoot, DirectoryName), allowMissing: false, accept: null, logDiagnostics: true);
        if (files is null) return false;
        var journal = files.Read(ActivationJournalSlot);
        if (journal.State != SecureStoreState.Found) return false;
        var parsed = Parse<MacOwnKeyActivationJournal>(journal.Value!);
        // Unpublished means the same identity, a fence still equal to the journal's before fence,
        // and a pre-publication phase.
        var unpublished = parsed.SchemaVersion == 1 && parsed.ProfileIdentity == lease.CaptureIdentity() && parsed.BeforeFence == lease.ReadFence() && parsed.Phase is "staging" or "destination-committed";
        if (!unpublished || parsed.Initiator is null || MacOwnKeyActivation.InspectProcess(parsed.Initiator) != CustodyProcessState.Gone) return false;
        var pointer = files.Read("own-key-activation-current-operation");
        if (pointer.State == SecureStoreState.Found)
        {
            var current = Parse<MacCustodyOperationPointer>(pointer.Value!);
            // A readable pointer must be well-formed and refer to a different generation, and an
            // unreadable pointer refuses.
            if (current.Protocol != 1 || current.OperationId == Guid.Empty || current.Generation == parsed.Generation) return false;
        }
        else if (pointer.State != SecureStoreState.NotFound) return false;
        // AbortPreparedGeneration reads only the root, the journal and the control identity of
        // this record, never its device id.
        AbortPreparedGeneration(lease, new MacOwnKeyPreparedGeneration(lease.ProfileRoot, "orphaned-unfenced-preparation", parsed, files.Identity));
        return true;
    }
    /// <summary>
    /// Marks a pending activation aborted, which reopens AdmissionOpen while the fence is
    /// unchanged. Repeating the call is harmless, since an already aborted journal is accepted.
    /// </summary>
    internal static void AbortPreparedGeneration(ProfileEpochGuard.ProfileEpochLease lease, MacOwnKeyPreparedGeneration prepared)
    {
        var journal = prepared.Journal;
        lease.ValidateExpectedIdentity(journal.ProfileIdentity);
        // Once the fence has moved, the generation is published and can no longer be aborted.
        if (lease.ReadFence() != journal.BeforeFence) throw new InvalidDataException("Custody publication cannot be aborted.");
        var files = MacOwnKeyCustodyFiles.Open(Path.Combine(lease.ProfileRoot, DirectoryName), false, prepared.ControlIdentity, true) ?? throw new IOException("Custody operation directory changed.");
        var pendingText = JsonSerializer.Serialize(journal, Json);
        var abortedText = JsonSerializer.Serialize(journal with { Phase = "aborted" }, Json);
        var current = files.Read(ActivationJournalSlot);
        if (current.State != SecureStoreState.Found || (current.Value != pendingText && current.Value != abortedText)) throw new InvalidDataException("Custody abort does not own the pending operation.");
        if (current.Value != abortedText && !files.Write(ActivationJournalSlot, abortedText)) throw new IOException("Custody abort could not be made durable.");
        // Readback confirms that the aborted text is what is stored before the flush.
        if (files.Read(ActivationJournalSlot).Value != abortedText) throw new IOException("Custody abort readback changed.");
        lease.FlushProfileDirectory();
    }
    /// <summary>
    /// Returns the cached epoch for a profile, capturing it on first use through Acquire with a
    /// two-second wait.
    /// </summary>
    private static ProcessEpoch? CaptureProcessEpoch(string profile)
    {
        profile = Path.TrimEndingDirectorySeparator(LauncherRuntimeOptions.NormalizeMacSystemRootAlias(Path.GetFullPath(profile)));
        var cell = ProcessEpochs.GetOrAdd(profile, path => new Lazy<ProcessEpoch?>(() =>
        {
            try
            {
                // A missing profile directory is created first, and failing to prepare it yields
                // null.
                if (!Directory.Exists(path) && !OwnerOnlyFileContactSecretStore.TryPrepareDirectory(path)) return null;
                using var lease = ProfileEpochGuard.Acquire(path, TimeSpan.FromSeconds(2));
                return new ProcessEpoch(lease.CaptureIdentity(), lease.ValidateReaderFence(ReaderVersion));
            }
            catch { return null; }
        }, LazyThreadSafetyMode.ExecutionAndPublication));
        return cell.Value;
    }

    /// <summary>
    /// Writes a folder key to its on-disk handoff location. Under a present fence, the key must
    /// already sit in the active partition with the same value.
    /// </summary>
    internal static bool TryWriteFolderHandoffCore(string profile, MacOwnKeyBinding binding, string folderId, VellaTor.Core.Crypto.FolderKey key, ProfileEpochLeaseIdentity? expectedIdentity = null, ProfileFenceSnapshot? expectedFence = null)
    {
        try
        {
            if (!binding.IsValid || string.IsNullOrWhiteSpace(folderId)) return false; using var lease = expectedIdentity is null ? ProfileEpochGuard.Acquire(profile, TimeSpan.FromMilliseconds(200)) : ProfileEpochGuard.Acquire(expectedIdentity, TimeSpan.FromMilliseconds(200));
            var fence = lease.ValidateReaderFence(ReaderVersion); if (expectedFence is not null && fence != expectedFence || !AdmissionOpen(lease)) return false;
            if (fence.State == "present")
            {
                var active = CaptureActiveGeneration(lease, binding.DeviceId);
                if (active.State.ActivePartition != binding.PartitionId || !active.State.Partitions.TryGetValue(binding.PartitionId, out var partition) || partition.Binding != binding || !partition.Slots.TryGetValue("folder-key." + folderId, out var slot) || slot.Value != key.ToBase64()) return false;
            }
            var path = FolderKeyHandoff.ConfiguredPathFor(Path.Combine(lease.ProfileRoot, "folder-keys"), folderId);
            // An unreadable or absent carrier is treated as a mismatch, so the key is written. An
            // identical carrier is left alone.
            var existing = MacOwnKeyCustodyFiles.Open(Path.GetDirectoryName(path), false, null, false)?.ReadCarrier(Path.GetFileName(path)) ?? SecureStoreRead<string>.Unavailable();
            if (existing.State != SecureStoreState.Found || existing.Value != key.ToBase64()) FolderKeyHandoff.WriteToPath(path, key);
            // Success also requires identity, fence and admission to be unchanged after the write.
            lease.ValidateIdentity(); return lease.ReadFence() == fence && AdmissionOpen(lease);
        }
        catch { return false; }
    }
    /// <summary>
    /// Confirms a device replacement landed. The fenced activation journal must name the
    /// replacement's destination generation and before fence, and the transition must verify. That
    /// generation's device key pair must equal the candidate, with the approved-device-replacement
    /// proof and the grant digest.
    /// </summary>
    internal static bool VerifiedReplacementDestination(ProfileEpochGuard.ProfileEpochLease lease, MacOwnKeyReplacementRecord replacement)
    {
        try
        {
            var journalFiles = MacOwnKeyCustodyFiles.Open(Path.Combine(lease.ProfileRoot, DirectoryName), false, null, true);
            var pendingRead = journalFiles?.Read(ActivationJournalSlot);
            if (pendingRead is null || pendingRead.Value.State != SecureStoreState.Found || replacement.DestinationGeneration is null || replacement.DestinationGeneration == replacement.BeforeFence.Generation) return false;
            var journal = Parse<MacOwnKeyActivationJournal>(pendingRead.Value.Value!);
            if (journal.Phase != "fenced" || journal.Generation != replacement.DestinationGeneration || journal.BeforeFence != replacement.BeforeFence
                || !VerifiedCompletedTransition(lease, replacement.Binding.DeviceId, journal)) return false;
            var stateFiles = MacOwnKeyCustodyFiles.Open(GenerationPath(lease.ProfileRoot, journal.Generation), false, journal.GenerationIdentity, true);
            var stateRead = stateFiles?.Read(StateSlot);
            if (stateRead is null || stateRead.Value.State != SecureStoreState.Found) return false;
            var state = Parse<MacOwnKeyGenerationState>(stateRead.Value.Value!);
            var slot = state.DeviceSlots["device-e2e-keypair"];
            return state.ActivePartition == replacement.Binding.PartitionId && state.Partitions.TryGetValue(replacement.Binding.PartitionId, out var partition)
                && partition.Binding == replacement.Binding && slot.Value == replacement.CandidatePrivateKey
                && slot.OwnershipProof == "approved-device-replacement" && slot.EvidenceDigest == replacement.GrantProofSha256;
        }
        catch { return false; }
    }
    /// <summary>
    /// The content digest is the SHA-256 of the state serialized with an empty ContentSha256, so
    /// ValidState can recompute it.
    /// </summary>
    internal static MacOwnKeyGenerationState SealState(MacOwnKeyGenerationState state) => state with { ContentSha256 = Digest(JsonSerializer.Serialize(state with { ContentSha256 = "" }, Json)) };
    /// <summary>
    /// Only a canonical GUID ever becomes a path segment under the custody directory.
    /// </summary>
    internal static string GenerationPath(string profile, string generation) { if (!IsId(generation)) throw new InvalidDataException("Custody generation is invalid."); return Path.Combine(profile, DirectoryName, generation); }
    /// <summary>
    /// Canonical means the lowercase hyphenated "D" form that round-trips and is not the empty
    /// GUID, so uppercase or braced forms fail.
    /// </summary>
    private static bool IsId(string value) => Guid.TryParseExact(value, "D", out var g) && g != Guid.Empty && g.ToString("D") == value;
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters long.
    /// </summary>
    private static string Digest(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    
    /// <summary>
    /// Maps either the account-digest form or the bare "account-key.v" form to the digest-qualified
    /// name with the parsed version, so "account-key.v03" becomes the ".v3" name. Any other name is
    /// returned unchanged.
    /// </summary>
    internal static string CanonicalAccountSlotName(string name, MacOwnKeyBinding binding) { var prefix = "account-key." + Digest(binding.AccountId.Trim()) + ".v"; var numberPrefix = name.StartsWith(prefix, StringComparison.Ordinal) ? prefix : "account-key.v"; return name.StartsWith(numberPrefix, StringComparison.Ordinal) && int.TryParse(name[numberPrefix.Length..], out var version) && version >= 0 ? prefix + version : name; }
    /// <summary>
    /// Accepts upper- or lowercase hex, so the uppercase ToHexString link names also qualify.
    /// </summary>
    private static bool IsDigest(string value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
    // Disallow ordinary unknown members, while separately rejecting duplicate
    // JSON properties.
    internal static T Parse<T>(string value) { using var document = JsonDocument.Parse(value); ValidateUnique(document.RootElement); return JsonSerializer.Deserialize<T>(value, Json) ?? throw new InvalidDataException("Custody record is empty."); }
    /// <summary>
    /// Walks objects and arrays recursively. Names are compared ordinally, so names differing only
    /// in case are not treated as duplicates here.
    /// </summary>
    private static void ValidateUnique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var fields = value.EnumerateObject().ToArray();
            if (fields.Select(field => field.Name).Distinct(StringComparer.Ordinal).Count() != fields.Length) throw new InvalidDataException("Custody record has duplicate fields.");
            foreach (var field in fields) ValidateUnique(field.Value);
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) ValidateUnique(item);
    }
    /// <summary>
    /// Requires exactly one device slot, every partition bound to this device under its own id, and
    /// well-formed retired lists. No live slot may have a retired source digest or fingerprint, and
    /// a retired enrollment is allowed only on an empty, inactive partition.
    /// </summary>
    internal static bool ValidState(MacOwnKeyGenerationState state, string generation, string deviceId) =>
        !string.IsNullOrWhiteSpace(deviceId) && deviceId == deviceId.Trim() && IsId(generation) && state.SchemaVersion == 1 && state.Generation == generation && IsId(state.Revision) && IsDigest(state.ContentSha256) && SealState(state).ContentSha256 == state.ContentSha256
        && state.DeviceSlots is not null && state.DeviceSlots.Count == 1 && state.DeviceSlots.ContainsKey("device-e2e-keypair") && state.Partitions is not null && state.Quarantine is not null && state.RetiredEnrollments is not null && state.RetiredSourceDigests is not null
        && !state.DeviceSlots.Any(slot => slot.Key != "device-e2e-keypair" || !ValidSlot(slot.Value) || !ValidValue(slot.Key, slot.Value.Value, null) || slot.Value.BindingId != Digest(deviceId))
        && !state.RetiredEnrollments.Any(value => !IsId(value)) && !state.RetiredSourceDigests.Any(value => !IsDigest(value)) && state.RetiredSlotFingerprints?.Any(value => !IsDigest(value)) != true && state.RetiredPartitionEnrollments?.Any(value => !IsDigest(value)) != true
        && state.Partitions.All(pair => pair.Value is { Binding.IsValid: true } partition && partition.Binding.DeviceId == deviceId && pair.Key == partition.Binding.PartitionId && IsId(partition.Enrollment) && (!state.RetiredEnrollments.Contains(partition.Enrollment, StringComparer.Ordinal) && state.RetiredPartitionEnrollments?.Contains(MacOwnKeyRetirement.EnrollmentFingerprint(partition.Binding, partition.Enrollment)) is not true || partition.Slots is { Count: 0 } && state.ActivePartition != pair.Key)
            && (partition.Slots is not null && partition.Slots.All(slot => ValidName(slot.Key, partition.Binding) && ValidSlot(slot.Value) && ValidValue(slot.Key, slot.Value.Value, partition.Binding) && slot.Value.BindingId == pair.Key && !state.RetiredSourceDigests.Contains(slot.Value.SourceDigest, StringComparer.Ordinal) && state.RetiredSlotFingerprints?.Contains(MacOwnKeyRetirement.SlotFingerprint(partition.Binding, slot.Key, slot.Value.Value), StringComparer.Ordinal) is not true
                && (!slot.Key.EndsWith(".claimed-account", StringComparison.Ordinal) || slot.Value.Value == partition.Binding.AccountId))))
        && (state.ActivePartition is null || state.Partitions.ContainsKey(state.ActivePartition))
        && state.Quarantine.All(source => source is not null && !string.IsNullOrWhiteSpace(source.Service) && !string.IsNullOrWhiteSpace(source.Name) && !string.IsNullOrWhiteSpace(source.Value) && IsDigest(source.SourceDigest));
    /// <summary>
    /// A slot needs a non-blank value, three well-formed digests and one of thirteen known
    /// ownership proofs.
    /// </summary>
    private static bool ValidSlot(MacOwnKeySlot slot) => slot is not null && !string.IsNullOrWhiteSpace(slot.Value) && IsDigest(slot.BindingId) && IsDigest(slot.SourceDigest) && IsDigest(slot.EvidenceDigest)
        && slot.OwnershipProof is "preserved-device-identity" or "verified-server-bootstrap" or "approved-device-replacement" or "verified-session" or "account-key-envelope" or "authenticated-folder-ciphertext" or "folder-key-envelope" or "authenticated-sharelink" or "verified-retry-intent" or "fresh-share-operation" or "established-legacy-claim" or "created-in-verified-generation" or "written-in-verified-generation";
    /// <summary>
    /// Api-token accepts any non-blank text, and claimed-account must equal the bound account. The
    /// device key pair must re-export identically, and share-link values need the three-part tbsl1
    /// shape. Other keys are base64 of 40 bytes for sharelink-e2e-v1- names, or 32 bytes otherwise.
    /// </summary>
    private static bool ValidValue(string name, string value, MacOwnKeyBinding? binding)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (name == "api-token") return true;
        if (name.EndsWith(".claimed-account", StringComparison.Ordinal)) return binding is not null && value == binding.AccountId;
        try
        {
            if (name == "device-e2e-keypair") { using var key = DeviceKeyPair.FromPrivateKeyBase64(value); return key.ExportPrivateKeyBase64() == value; }
            if (name.StartsWith("share-link-key.", StringComparison.Ordinal))
            {
                var paths = value.Split('.');
                return paths.Length == 3 && paths[0] == "tbsl1" && ValidEncodedSize(paths[1], 32, url: true) && ValidEncodedSize(paths[2], 29, url: true, minimum: true);
            }
            return ValidEncodedSize(value, name.StartsWith("sharelink-e2e-v1-", StringComparison.Ordinal) ? 40 : 32);
        }
        catch { return false; }
    }
    /// <summary>
    /// Checks the decoded length, then zeroes the buffer. URL form is mapped and padded first; 32
    /// bytes encode to 43 characters, which get one "=".
    /// </summary>
    private static bool ValidEncodedSize(string value, int size, bool url = false, bool minimum = false)
    {
        var standard = url ? value.Replace('-', '+').Replace('_', '/') : value;
        if (url) standard = standard.PadRight((standard.Length + 3) / 4 * 4, '=');
        byte[]? bytes = null; try { bytes = Convert.FromBase64String(standard); return minimum ? bytes.Length >= size : bytes.Length == size; }
        finally { if (bytes is not null) CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Name grammar for partition slots. Account-key names take an optional account digest, a
    /// version and an optional ".claimed-account" suffix.
    /// </summary>
    private static bool ValidName(string name, MacOwnKeyBinding binding)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 4096) return false;
        if (name is "api-token" or "clipboard-key") return true;
        if (name.StartsWith("folder-key.", StringComparison.Ordinal)) return name.Length > "folder-key.".Length;
        if (name.StartsWith("share-link-key.", StringComparison.Ordinal)) return IsDigest(name["share-link-key.".Length..]);
        if (name.StartsWith("sharelink-e2e-v1-", StringComparison.Ordinal)) return IsDigest(name["sharelink-e2e-v1-".Length..]);
        if (!name.StartsWith("account-key.", StringComparison.Ordinal)) return false;
        var rest = name["account-key.".Length..];
        if (rest.EndsWith(".claimed-account", StringComparison.Ordinal)) rest = rest[..^".claimed-account".Length];
        var prefix = Digest(binding.AccountId) + ".v";
        // For example, "account-key.v7" and "account-key.v7.claimed-account" pass, while
        // "account-key.x7" does not.
        if (rest.StartsWith(prefix, StringComparison.Ordinal)) rest = rest[prefix.Length..];
        else if (rest.StartsWith('v')) rest = rest[1..];
        else return false;
        // Only the current slot machinery's own rendering: no sign, no whitespace, no culture.
        return int.TryParse(rest, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var version) && version >= 0;
    }
}

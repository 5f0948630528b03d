/*
 * Runs the client side of an end-to-end encrypted manual transfer protocol against one relay, for
 * one participant and one device. It registers this device's capability with the relay, resolves
 * and checks recipient keys through preflight, prepares encrypted outbox payloads on disk,
 * validates uploads, verifies incoming envelopes into a local inbox, signs receipts and decrypts
 * downloads. Local state lives under a directory named by a SHA-256 of relay, participant and
 * device. Per-path semaphores in the static Gates map serialize work within the process, and
 * exclusive lock files serialize it across processes. Most calls run CheckCurrent and then
 * EnsureRegisteredAsync before talking to the relay, and every relay call goes through
 * RequestAsync.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

public sealed partial class ManualTransferE2eClient : IManualTransferE2eClient {
    /// <summary>
    /// Process-wide map from an ordinal path key to a SemaphoreSlim(1,1). Outbox and inbox code
    /// awaits these semaphores, while ObserveSent and ObserveEpoch use the semaphore object only as
    /// a monitor for lock statements.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);
    /// <summary>
    /// Exception.Data key written by MarkDeviceScoped; IsDeviceScoped treats an error as
    /// device-scoped only when this entry holds the boxed boolean true.
    /// </summary>
    internal const string DeviceScopedKey = "VellaTor.ManualTransfer.DeviceScoped";
    /// <summary>
    /// Loads the full local key set; every caller disposes the result. On a client made by
    /// CreateVerifiedOperation this is the verification's LoadAsync.
    /// </summary>
    private readonly Func<CancellationToken, Task<ContactClipboardKeySet>> _loadLocal;
    /// <summary>
    /// Set only through the object initializer in CreateVerifiedOperation. Its presence is what
    /// lets RetryVerifiedReadAsync retry, and Dispose releases it.
    /// </summary>
    private ManualTransferOperationKeyVerification? _operationVerification;
    /// <summary>
    /// Key loader used on poll paths; the constructor falls back to _loadLocal when none is
    /// supplied.
    /// </summary>
    private readonly Func<CancellationToken, Task<ContactClipboardKeySet>> _loadLocalForPoll;
    /// <summary>
    /// Returns the pinned public key set for a participant id, or null when nothing is pinned;
    /// TrustedAsync fails with the review code on null.
    /// </summary>
    private readonly Func<Guid, CancellationToken, Task<ContactClipboardPublicKeySet?>> _loadTrusted;
    /// <summary>
    /// First-use callback taking (participant, candidate keys, pin flag, token). TrustedAsync
    /// passes true for the flag only in FirstUsePin mode, and PinFirstUseAsync always passes true.
    /// </summary>
    private readonly Func<Guid, ContactClipboardPublicKeySet, bool, CancellationToken, Task<ContactClipboardPublicKeySet?>>? _firstUse;
    /// <summary>
    /// Device key pair factory; each call's result is disposed right after use.
    /// </summary>
    private readonly Func<DeviceKeyPair> _loadDevice;
    /// <summary>
    /// Session predicate checked by CheckCurrent before and after most awaits, so a session switch
    /// stops an operation before its next write.
    /// </summary>
    private readonly Func<bool> _isCurrent;
    /// <summary>
    /// Optional hook run at the end of InvalidateOperationVerification so the next poll reloads
    /// operation keys.
    /// </summary>
    private readonly Action? _invalidateLocalForPoll;
    /// <summary>
    /// Optional diagnostic sink, only reached through ObserveBinding, which swallows anything it
    /// throws.
    /// </summary>
    private readonly Action<ManualTransferBindingDiagnostic>? _observeBinding;
    /// <summary>
    /// Scope directory: storageDirectory joined with the hex SHA-256 scope computed in the
    /// constructor. All inbox, outbox, sent, commit, epoch and download paths sit below it.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Factory for the plaintext download file; the internal constructor swaps it in place of
    /// CreatePrivateDownload.
    /// </summary>
    private readonly Func<string, FileStream> _createPrivateDownload = CreatePrivateDownload;
    /// <summary>
    /// Callback raised after each InvalidateOperationVerification, once the manifest cache is
    /// cleared and the verification is invalidated.
    /// </summary>
    internal Action? OperationInvalidated;
    // Boxed state lets operation-scoped clients share serialization while
    // still allowing one boolean publication without a new semaphore.
    private sealed class RegistrationCache {
        /// <summary>
        /// Last relay state accepted by RegisterAsync. It stays readable after invalidation; only
        /// RegisteredAt is reset.
        /// </summary>
        internal ManualTransferE2eState? State;
        /// <summary>
        /// Unix seconds captured before the state request. RegistrationFresh treats the state as
        /// reusable for 60 seconds from this point, and writing 0 makes it stale at once.
        /// </summary>
        internal long RegisteredAt;
        /// <summary>
        /// Serializes EnsureRegisteredAsync for every client that shares this cache object.
        /// </summary>
        internal readonly SemaphoreSlim Gate = new(1, 1);
    }
    /// <summary>
    /// Not readonly so that CreateVerifiedOperation can point an operation client at its parent's
    /// cache. Parent and child then share registered state, timestamp and gate.
    /// </summary>
    private RegistrationCache _registration = new();
    private SemaphoreSlim _registrationGate => _registration.Gate;
    /// <summary>
    /// Thin accessors over the shared cache object, so reads and writes reach the instance the
    /// operation client was given.
    /// </summary>
    private ManualTransferE2eState? _state {
        get => _registration.State;
        set => _registration.State = value;
    }
    private long _registeredAt {
        get => _registration.RegisteredAt;
        set => _registration.RegisteredAt = value;
    }
    /// <summary>
    /// Guards _uploadManifestGeneration and _operationUploadManifests together, so checking the
    /// generation and then adding or clearing happens as one step.
    /// </summary>
    private readonly object _uploadManifestGate = new();
    /// <summary>
    /// Incremented once per InvalidateOperationVerification; callers capture it before work and
    /// pass it back so results from a superseded verification are dropped.
    /// </summary>
    private int _uploadManifestGeneration;
    /// <summary>
    /// Null on the account's shared client, so TryGetUploadManifest returns false there and
    /// CacheUploadManifest does nothing.
    /// </summary>
    private ConcurrentDictionary<string, ManualContactBatchManifest>? _operationUploadManifests;

    /// <summary>
    /// Normalizes the relay URL, participant and device id, stores the key and trust delegates, and
    /// derives the per-scope storage root. Optional callbacks may be null.
    /// </summary>
    public ManualTransferE2eClient(string baseUrl, string participant, string deviceId, string storageDirectory, Func<CancellationToken, Task<ContactClipboardKeySet>> loadLocal, Func<Guid, CancellationToken, Task<ContactClipboardPublicKeySet?>> loadTrusted, Func<DeviceKeyPair> loadDevice, Func<bool> isCurrent, Func<Guid, ContactClipboardPublicKeySet, bool, CancellationToken, Task<ContactClipboardPublicKeySet?>>? firstUse = null, Action<ManualTransferBindingDiagnostic>? observeBinding = null, Func<CancellationToken, Task<ContactClipboardKeySet>>? loadLocalForPoll = null, Action? invalidateLocalForPoll = null) {
        // Trailing slashes are trimmed because RequestAsync appends paths that start with '/'.
        BaseUrl = baseUrl.TrimEnd('/');
        Relay = ContactClipboardCanonical.NormalizeRelayOrigin(BaseUrl);
        Participant = ManualTransferE2eProtocol.CanonicalParticipant(participant);
        DeviceId = ManualTransferE2eProtocol.Id(deviceId);
        _invalidateLocalForPoll = invalidateLocalForPoll;
        _loadLocal = loadLocal;
        // With no poll loader supplied, poll paths load the same full key set as other paths.
        _loadLocalForPoll = loadLocalForPoll ?? loadLocal;
        _loadTrusted = loadTrusted;
        _loadDevice = loadDevice;
        _isCurrent = isCurrent;
        _firstUse = firstUse;
        _observeBinding = observeBinding;
        // Hashes a domain-tagged encoding of relay, participant and device, so each device scope
        // gets its own directory and identifiers do not appear in the path. Two devices of one
        // account on one relay get different roots.
        var scope = ManualTransferE2eProtocol.Hex(System.Security.Cryptography.SHA256.HashData(ManualTransferE2eProtocol.Encode("local-scope", ContactClipboardCanonical.Text(Relay), ContactClipboardCanonical.Text(Participant), ContactClipboardCanonical.Text(DeviceId))));
        // CreateVerifiedOperation recovers storageDirectory with Path.GetDirectoryName(_root), so
        // an operation client recomputes this same root.
        _root = Path.Combine(storageDirectory, scope);
    }

    /// <summary>
    /// Internal constructor that replaces the download file factory; a null factory throws
    /// ArgumentNullException. The optional callbacks of the main constructor stay null here.
    /// </summary>
    internal ManualTransferE2eClient(string baseUrl, string participant, string deviceId, string storageDirectory, Func<CancellationToken, Task<ContactClipboardKeySet>> loadLocal, Func<Guid, CancellationToken, Task<ContactClipboardPublicKeySet?>> loadTrusted, Func<DeviceKeyPair> loadDevice, Func<bool> isCurrent, Func<string, FileStream> createPrivateDownload) : this(baseUrl, participant, deviceId, storageDirectory, loadLocal, loadTrusted, loadDevice, isCurrent) => _createPrivateDownload = createPrivateDownload ?? throw new ArgumentNullException(nameof(createPrivateDownload));

    public string BaseUrl { get; }
    /// <summary>
    /// Normalized relay origin; relay-reported relay fields and local key relay domains are
    /// compared against this exact string.
    /// </summary>
    public string Relay { get; }
    public string Participant { get; }
    public string DeviceId { get; }
    /// <summary>The account participant this client acts for (its <see cref="Participant"/>).</summary>
    public string ParticipantAccountId => Participant;
    /// <summary>The hashed relay/participant/device scope that names this client's local storage.</summary>
    public string TransferScope => Path.GetFileName(_root);
    /// <summary>Whether the client's session is still current, so a key may be accepted for it.</summary>
    public bool CanAcceptKey() => _isCurrent();

    /// <summary>
    /// Releases the operation-scoped key verification of a client made by
    /// <see cref="CreateVerifiedOperation"/>; the account's shared client holds none, so this leaves
    /// it usable.
    /// </summary>
    public void Dispose() => _operationVerification?.Dispose();

    /// <summary>
    /// Cancellation is checked before the session; both failures throw, so a caller can use this as
    /// a barrier before persisting anything.
    /// </summary>
    public void CheckCurrent(CancellationToken ct) { ct.ThrowIfCancellationRequested(); ManualTransferE2eProtocol.Require(_isCurrent(), "manual_e2e_session_changed"); }
    /// <summary>
    /// Creates the operation-scoped verified candidate client for a later
    /// send, review, receive or download.
    ///
    /// Why: one candidate store verifies the actual operation keys and fixes
    /// the independent receive-boundary encoding, while the shared inner
    /// client below still gives concurrent operations one registration/key
    /// observation path. Contract:
    /// args: none; returns:
    /// client plus lifetime; disposing the lifetime invalidates stores.
    /// </summary>
    public ManualTransferE2eClient CreateVerifiedOperation(out IDisposable lifetime) {
        // The verification wraps the parent's loaders, so the new client's key reads go through
        // this single operation-scoped candidate store.
        var verification = new ManualTransferOperationKeyVerification(_loadLocal, _loadLocalForPoll, _loadDevice);
        lifetime = verification;
        // Passes the parent directory of _root so the constructor rebuilds the identical scope
        // root. The initializer then shares _registration and gives the child its own empty
        // manifest cache.
        return new ManualTransferE2eClient(BaseUrl, Participant, DeviceId, Path.GetDirectoryName(_root)!, verification.LoadAsync, _loadTrusted, _loadDevice, _isCurrent, _firstUse, _observeBinding, verification.LoadForPollAsync, _invalidateLocalForPoll) {
            _operationVerification = verification,
            _registration = _registration,
            _operationUploadManifests = new(StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// Classifies relay or local codes that should trigger re-verification. Null yields false. Any
    /// code containing key_changed or key_epoch matches, so manual_e2e_key_changed_review_required
    /// and manual_e2e_key_epoch_rollback both do; the other codes match only as exact strings.
    /// </summary>
    internal static bool KeyVerificationRefusal(string? code)
        => code is not null && (code.Contains("key_changed", StringComparison.Ordinal)
            || code.Contains("key_epoch", StringComparison.Ordinal)
            || code is "offer_key_stale" or "device_approval_required"
                or "manual_e2e_device_approval_required");

    /// <summary>
    /// Looks up a cached upload manifest by batch id; false when nothing is cached or on the shared
    /// client.
    /// </summary>
    internal bool TryGetUploadManifest(string batchId, out ManualContactBatchManifest manifest) {
        manifest = null!;
        return _operationUploadManifests?.TryGetValue(batchId, out manifest!) ?? false;
    }

    /// <summary>
    /// Read under the gate so a caller's captured value is consistent with the cache contents at
    /// that moment.
    /// </summary>
    internal int UploadManifestGeneration {
        get { lock (_uploadManifestGate) return _uploadManifestGeneration; }
    }

    /// <summary>
    /// Adds only when the caller's captured generation is still current. TryAdd keeps the first
    /// manifest stored for a batch id.
    /// </summary>
    internal void CacheUploadManifest(string batchId, ManualContactBatchManifest manifest, int generation) {
        lock (_uploadManifestGate)
            if (generation == _uploadManifestGeneration)
                _operationUploadManifests?.TryAdd(batchId, manifest);
    }

    /// <summary>
    /// Runs the action while holding the same gate InvalidateOperationVerification takes, so an
    /// action never interleaves with an invalidation. A stale generation skips the action without
    /// error.
    /// </summary>
    internal void RunIfVerificationGeneration(int generation, Action action) {
        lock (_uploadManifestGate)
            // Export revalidates cached offers under this gate; a superseded
            // verification cannot publish through a newer client's request.
            if (generation == _uploadManifestGeneration) action();
    }

    /// <summary>
    /// Forces the next request to reload and re-verify keys: bumps the generation, clears cached
    /// manifests, invalidates the verification, notifies listeners, expires the shared registration
    /// and drops cached poll keys.
    /// </summary>
    internal void InvalidateOperationVerification() {
        lock (_uploadManifestGate) {
            // The owning client belongs to one operation, so its current
            // previews cannot be reused after this exact key set fails.
            _uploadManifestGeneration += 1;
            // Clearing inside the gate means no CacheUploadManifest call that saw the old
            // generation can add after this point.
            _operationUploadManifests?.Clear();
        }
        // Runs outside the gate; null on the account's shared client, so only the cache and
        // registration steps apply there.
        _operationVerification?.Invalidate();
        // Raised after the verification is invalidated, so listeners observe the post-invalidation
        // state.
        OperationInvalidated?.Invoke();
        // Submit resolves keys only after the gate; expire the cached
        // registration so the monotonic authorization key is revalidated on
        // the next request, while the last state stays readable.
        // "Operation changed" is a separate read-refused code and therefore
        // does not consume this one verify-and-retry deadline.
        _registration.RegisteredAt = 0;
        // Operation-changed roster polling must read the operation keys
        // again; the next verification rebuilds this one candidate client.
        _invalidateLocalForPoll?.Invoke();
    }

    /// <summary>
    /// Runs a read and, on an operation client only, retries it once after a key-verification
    /// refusal. The retry's own failure propagates uncaught. On the shared client no filter
    /// matches, so errors pass straight through. The delegate must be safe to run twice.
    /// </summary>
    internal async Task<T> RetryVerifiedReadAsync<T>(Func<Task<T>> read) {
        // This first KeyChanged wins and wraps any other refusal from the
        // refreshed preflight; its second KeyChanged owns an independent
        // retry per method call, while ordinary read carriers stay folded.
        try { return await read(); }
        // The one-operation verifier already opened candidate roots. Reentry
        // into the resident key wrapper would enter this operation's own
        // lazy lock. Survive only the named key state.
        catch (ManualTransferE2eException error) when (_operationVerification is not null && KeyVerificationRefusal(error.Code)) {
            // Invalidation before the second read makes it reload keys and re-register instead of
            // reusing the refused key set.
            InvalidateOperationVerification();
            return await read();
        }
        catch (ManualTransferE2eHttpException error) when (_operationVerification is not null && KeyVerificationRefusal(error.Code)) {
            InvalidateOperationVerification();
            return await read();
        }
    }

    /// <summary>
    /// Registers or confirms registration under the shared gate, then releases the gate on every
    /// outcome. Cancellation raised while waiting for the gate leaves it unacquired, and the try is
    /// not entered.
    /// </summary>
    public async Task EnsureRegisteredAsync(ManualTransferControl control, CancellationToken ct, bool poll = false) {
        CheckCurrent(ct);
        // Resolved keys are owned by the already original service; the
        // registration cache is still scoped to this concrete client.
        await _registrationGate.WaitAsync(ct);
        try {
            await RegisterAsync(control, ct, poll);
        } catch (ManualTransferE2eException error) when (!error.AccountScoped && error.Code != "manual_e2e_session_changed") {
            throw new ManualTransferE2eException(error.Code, error.ReasonCode, true, error);
        } catch (ManualTransferE2eHttpException error) when (!error.AccountScoped) {
            // Keeps the relay status, code and row flag, and only adds the account-scope flag.
            throw new ManualTransferE2eHttpException(error.Status, error.Code, error.RowScoped, true, error);
        } finally { _registrationGate.Release(); }
    }

    /// <summary>
    /// Confirms this device's registration. The poll path may stop early on a fresh cache using the
    /// poll keys. Otherwise it loads the full keys, checks freshness again, fetches relay state,
    /// verifies it, PUTs the capability, checks the confirmation, then publishes the state and runs
    /// both sweeps.
    /// </summary>
    private async Task RegisterAsync(ManualTransferControl control, CancellationToken ct, bool poll) {
        // A poll whose cached state is fresh against the poll keys never loads the full key set or
        // calls the relay.
        if (poll) {
            // Poll-only verifies one non-forgeable publication marker as a
            // freshness hint. Downloads and explicit participant reads do
            // not take this path.
            using var key = await _loadLocalForPoll(ct);
            CheckCurrent(ct);
            RequireLocal(key);
            if (RegistrationFresh(key)) return;
        }
        // The full keys are needed both for the freshness check and to sign the capability
        // registration below.
        using var local = await _loadLocal(ct);
        CheckCurrent(ct);
        RequireLocal(local);
        // Captured before the round trip, so the 60-second freshness window and the registration's
        // timestamp both start before the request was sent.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (RegistrationFresh(local)) return;
        // The query asks the relay to report the 30d7d-v1 lifetime profile. RequestAsync also
        // sends it in a header on every call.
        var state = await RequestAsync<ManualTransferE2eState>(control, HttpMethod.Get, "/manual-transfers/e2e/state?lifetimeProfile=manual-v1-lifetime-30d7d-v1", null, ct);
        // Relay state must be protocol 1 and name this exact relay origin and device, or the relay
        // is treated as needing an upgrade.
        ManualTransferE2eProtocol.Require(state.ProtocolVersion == 1 && state.Relay == Relay && state.DeviceId == DeviceId, "manual_e2e_relay_upgrade_required");
        // The relay's root must name this participant, key set id and key set hash; a mismatch
        // throws the key_changed review code that KeyVerificationRefusal recognizes.
        RequireRoot(state.Root, local.ExportPublic());
        using var device = _loadDevice();
        var devicePublic = ManualTransferE2eProtocol.DevicePublic(device);
        // The relay must hold exactly this device's public key with a positive revision. A
        // revision of 0, or another key, means the device is not approved yet.
        ManualTransferE2eProtocol.Require(state.DevicePublicKey == Convert.ToBase64String(devicePublic) && state.DeviceKeyRevision > 0, "manual_e2e_device_approval_required");
        // Records the root epoch durably; an epoch lower than one already seen throws a rollback
        // error.
        ObserveEpoch(state.Root);
        // Only no profile or the 30d7d-v1 profile is accepted from registration state, and a
        // selected profile must come with an owner user id.
        ManualTransferE2eProtocol.Require(state.SelectedLifetimeProfile is null or "manual-v1-lifetime-30d7d-v1", "manual_e2e_lifetime_profile_invalid");
        ManualTransferE2eProtocol.Require(state.SelectedLifetimeProfile is null || !string.IsNullOrEmpty(state.OwnerUserId), "manual_e2e_lifetime_profile_invalid");
        var registration = ManualTransferExtendedRegistration.Create(local, state.OwnerUserId ?? Participant, DeviceId, devicePublic, state.Root.Epoch, state.DeviceKeyRevision, now);
        // A relay that selected the lifetime profile gets the extended registration; otherwise
        // only the legacy pair is sent.
        object payload = state.SelectedLifetimeProfile == "manual-v1-lifetime-30d7d-v1" ? registration : registration.LegacyPair;
        var response = await RequestAsync<System.Text.Json.JsonElement>(control, HttpMethod.Put, "/manual-transfers/e2e/capability", payload, ct);
        ManualTransferE2eProtocol.Require(response.TryGetProperty("protocolVersion", out var confirmedVersion) && confirmedVersion.GetInt32() == 1, "manual_e2e_relay_upgrade_required");
        // The confirmation must agree with the state: no selectedLifetimeProfile when none was
        // selected, and the identical value when one was.
        ManualTransferE2eProtocol.Require(state.SelectedLifetimeProfile is not null || !response.TryGetProperty("selectedLifetimeProfile", out _), "manual_e2e_lifetime_profile_invalid");
        if (state.SelectedLifetimeProfile is not null) ManualTransferE2eProtocol.Require(response.TryGetProperty("selectedLifetimeProfile", out var confirmedProfile) && confirmedProfile.GetString() == state.SelectedLifetimeProfile, "manual_e2e_lifetime_profile_invalid");
        // The final session check comes before publishing, so a session change never leaves new
        // state cached. The sweeps run only after a full registration, not after the fresh-cache
        // shortcut.
        CheckCurrent(ct); _state = state; _registeredAt = now; SweepExpiredLocal(now); await SweepInterruptedPreparesAsync(ct);
    }
    /// <summary>
    /// Fresh means state exists, was registered 0 to 59 seconds ago, still names the local key set
    /// hash and still holds this device's public key. With RegisteredAt 1000, now 1059 is fresh,
    /// while 1060, or a clock moved back to 990, is stale.
    /// </summary>
    private bool RegistrationFresh(ContactClipboardKeySet local) {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The difference is range-checked in both directions, so a clock moved backwards also
        // forces a new registration.
        if (_state is null || now - _registeredAt is < 0 or >= 60
            || _state.Root.KeySetHash != ManualTransferE2eProtocol.Hex(local.ExportPublic().Hash()))
            return false;
        // The device key is reloaded on every check, so a replaced device key invalidates the
        // cache even inside the 60-second window.
        using var device = _loadDevice();
        return _state.DevicePublicKey == Convert.ToBase64String(ManualTransferE2eProtocol.DevicePublic(device));
    }

    /// <summary>
    /// Validates the preflight's lifetime material and returns the granted lifetime in seconds. A
    /// null or 7d1d profile grants 86400 (one day). An own-original or 30d7d-v1 profile grants
    /// 604800 (seven days). For example, a null profile with a device certificate spanning 2592000
    /// seconds takes the own-original branch; one spanning 604800 falls to the one-day branch.
    /// </summary>
    internal static long RequireLifetimePreflight(ManualTransferE2ePreflight preflight, string? requested, string device, string contact, long now) {
        var profile = preflight.SelectedLifetimeProfile;
        // Any profile other than these four fails, and a selected profile is accepted only if this
        // client requested 30d7d-v1.
        ManualTransferE2eProtocol.Require(profile is null or "manual-v1-lifetime-7d1d" or "manual-v1-lifetime-30d7d-v1" or "manual-v1-own-original-30d7d", "manual_e2e_lifetime_profile_invalid");
        // The Profile A descriptor never observes whether the recipient
        // continues to use the Basic device or a legacy row. Its repeatable
        // client-supplied selection is therefore the only exact request
        // boundary; account-kind probing would create an availability oracle.
        ManualTransferE2eProtocol.Require(profile is null || requested == "manual-v1-lifetime-30d7d-v1", "manual_e2e_lifetime_profile_invalid");
        // Own originals go only to another device of the same account and
        // key set, with no contact and no account capability.
        if (profile == "manual-v1-own-original-30d7d" || (profile is null && device.Length != 0 && preflight.Device is { } current && current.ExpiresAt - current.IssuedAt == 2592000)) {
            // Own-original sends need a device and no contact, a 30-day device certificate, sender
            // and recipient on identical participant, key set and epoch, and no account or
            // lifetime registration material.
            ManualTransferE2eProtocol.Require(device.Length != 0 && contact.Length == 0 && preflight.Device is { } own && own.ExpiresAt - own.IssuedAt == 2592000
                && preflight.Sender.ParticipantId == preflight.Recipient.ParticipantId && preflight.Sender.KeySetHash == preflight.Recipient.KeySetHash && preflight.Sender.Epoch == preflight.Recipient.Epoch
                && preflight.Account is null && preflight.LifetimeRegistration is null && preflight.AccountLifetimeSupport is null && preflight.LegacyAccount is null, "manual_e2e_lifetime_profile_invalid");
            // The certificate must also verify against the recipient keys and name this device and
            // the recipient epoch.
            RequireDeviceRecipientBinding(device, preflight.Recipient.Epoch, preflight.Device!, preflight.Recipient.PublicKeySet(preflight.Relay), now);
            return 604800;
        }
        // Covers a null or 7d1d profile: no lifetime material may be present, and any device or
        // account certificate may span at most 604800 seconds.
        if (profile != "manual-v1-lifetime-30d7d-v1") {
            ManualTransferE2eProtocol.Require(preflight.LifetimeRegistration is null && preflight.AccountLifetimeSupport is null && preflight.LegacyAccount is null
                && (preflight.Device is null || preflight.Device.ExpiresAt - preflight.Device.IssuedAt <= 604800)
                && (preflight.Account is null || preflight.Account.ExpiresAt - preflight.Account.IssuedAt <= 604800), "manual_e2e_lifetime_profile_invalid");
            return 86400;
        }
        // Under 30d7d-v1, device sends need the device's extended lifetime registration, while
        // contact sends need account-level lifetime support.
        if (device.Length != 0) {
            // The registration's extended device certificate must be the preflight's own device
            // certificate, with no account material beside it.
            var registration = preflight.LifetimeRegistration ?? throw new ManualTransferE2eException("manual_e2e_lifetime_profile_invalid");
            ManualTransferE2eProtocol.Require(preflight.Device == registration.Extended.Device && preflight.Account is null && preflight.AccountLifetimeSupport is null && preflight.LegacyAccount is null, "manual_e2e_lifetime_profile_invalid");
            registration.LifetimeSupport.VerifyExtendedSelection(preflight.Recipient, preflight.Relay, preflight.RecipientUserId ?? contact, device, ManualTransferE2eProtocol.B64(registration.Extended.Device.PublicKey, 65), registration.Extended.Device.KeyRevision, registration.LegacyPair, registration.Extended, now);
        } else {
            // A contact send must carry no device certificate, and it must carry support, legacy
            // account and account capability, each verified together.
            ManualTransferE2eProtocol.Require(preflight.LifetimeRegistration is null && preflight.Device is null, "manual_e2e_lifetime_profile_invalid");
            var support = preflight.AccountLifetimeSupport ?? throw new ManualTransferE2eException("manual_e2e_lifetime_profile_invalid");
            support.Verify(preflight.Recipient, preflight.Relay,
                preflight.LegacyAccount ?? throw new ManualTransferE2eException("manual_e2e_lifetime_profile_invalid"),
                preflight.Account ?? throw new ManualTransferE2eException("manual_e2e_lifetime_profile_invalid"), now);
        }
        return 604800;
    }

    /// <summary>
    /// Checks that preflight resolved the confirmed contact. When the relay reports
    /// RecipientUserId, it must equal the requested id exactly. Otherwise the requested id must
    /// parse as a non-empty Guid in N or D form whose lowercase D form equals the recipient
    /// participant id.
    /// </summary>
    internal static void RequireRecipientBinding(string recipientUserId, ManualTransferE2ePreflight preflight, Action<ManualTransferBindingDiagnostic>? observe = null) {
        bool? recipientScoped = null;
        bool? recipientParsed = null;
        bool match;
        if (preflight.RecipientUserId is string actual) match = actual == recipientUserId;
        else {
            // The second TryParseExact runs only when N form fails. An all-zero Guid counts as
            // unscoped.
            recipientScoped = (Guid.TryParseExact(recipientUserId, "N", out var recipientId) || Guid.TryParseExact(recipientUserId, "D", out recipientId)) && recipientId != Guid.Empty;
            // Guid.ToString("D") is lowercase and hyphenated, so the relay's participant id must
            // be in that exact form to match.
            recipientParsed = recipientScoped.Value && recipientId.ToString("D") == preflight.Recipient.ParticipantId;
            match = recipientParsed.Value;
        }
        // The public metadata carries only closed stage booleans. Recipient
        // identifiers and current epochs stay out of receipts and logs while
        // still identifying only the recipient-resolution failure class.
        if (!match) ObserveBinding(observe, new(ManualTransferBindingStage.PreflightOwner, preflight.RecipientUserId is not null, preflight.RecipientUserId == recipientUserId, recipientScoped, recipientParsed));
        // The diagnostic above carries only booleans, and this throws the same code for every
        // mismatch kind.
        ManualTransferE2eProtocol.Require(match, "manual_e2e_recipient_binding_invalid");
    }

    /// <summary>
    /// Verifies the device certificate against the recipient keys at the given time, then requires
    /// it to name the requested device and expected epoch. Either mismatch emits a diagnostic and
    /// throws.
    /// </summary>
    internal static void RequireDeviceRecipientBinding(string device, long expectedEpoch, ManualTransferDeviceCertificate certificate, ContactClipboardPublicKeySet recipient, long now, Action<ManualTransferBindingDiagnostic>? observe = null) {
        certificate.Verify(recipient, now);
        var deviceMatch = certificate.DeviceId == device;
        var epochMatch = certificate.Epoch == expectedEpoch;
        if (!deviceMatch || !epochMatch) ObserveBinding(observe, new(ManualTransferBindingStage.PreflightDevice, DeviceExpected: device.Length == 0, DeviceMatches: deviceMatch, EpochMatches: epochMatch));
        ManualTransferE2eProtocol.Require(deviceMatch && epochMatch, "manual_e2e_recipient_binding_invalid");
    }

    /// <summary>
    /// Account capabilities bind contact sends, so the device argument must be empty; the
    /// capability's epoch must equal the preflight's recipient epoch.
    /// </summary>
    internal static void RequireAccountRecipientBinding(string device, long expectedEpoch, ManualTransferAccountCapability capability, ContactClipboardPublicKeySet recipient, long now, Action<ManualTransferBindingDiagnostic>? observe = null) {
        capability.Verify(recipient, now);
        var deviceMatch = device.Length == 0;
        var epochMatch = capability.Epoch == expectedEpoch;
        // An account capability names no device; only its signed epoch binds
        // it to the recipient resolved by this preflight.
        if (!deviceMatch || !epochMatch) ObserveBinding(observe, new(ManualTransferBindingStage.PreflightAccount, DeviceExpected: deviceMatch, EpochMatches: epochMatch));
        ManualTransferE2eProtocol.Require(deviceMatch && epochMatch, "manual_e2e_recipient_binding_invalid");
    }

    /// <summary>
    /// Diagnostics are best effort: any exception from the observer is discarded so it cannot
    /// change the admission result.
    /// </summary>
    private static void ObserveBinding(Action<ManualTransferBindingDiagnostic>? observe, ManualTransferBindingDiagnostic diagnostic) {
        try { observe?.Invoke(diagnostic); } catch { /* Lifetime diagnostics cannot affect transfer admission. */ }
    }

    /// <summary>Prepares one local operation using the preflight-selected manual-v1-standard or manual-v1-lifetime-30d7d capability; relays never observe that selection.</summary>
    public Task<ManualTransferPreparedPayload> PrepareAsync(ManualTransferControl control, string sourcePath, string fileName, string operationId, string receiverDeviceId, string? recipientUserId, string? note, CancellationToken ct, string clientBatchId = "", int batchIndex = -1) => RetryVerifiedReadAsync(() => PrepareCoreAsync(control, sourcePath, fileName, operationId, receiverDeviceId, recipientUserId, note, ct, clientBatchId, batchIndex, false, null, null));

    /// <summary>
    /// Picks the poll or full key loader; the caller owns and disposes the returned key set.
    /// </summary>
    internal Task<ContactClipboardKeySet> LoadLocalForMetadataAsync(CancellationToken ct, bool poll) => (poll ? _loadLocalForPoll : _loadLocal)(ct);

    /// <summary>
    /// The batch client stores under the scope's contact-batches folder and uses this client's
    /// loaders, so an operation client hands over its verified candidate store.
    /// </summary>
    public ManualContactBatchE2eClient CreateContactBatchClient() => new(this, Path.Combine(_root, "contact-batches"), _loadLocal, _loadTrusted, _loadDevice, _firstUse);
    // requireReadyDevices: the caller needs this device's registration proven by the full keys,
    // so the poll-only freshness shortcut is not taken.
    public async Task<ManualTransferE2eState> GetRegisteredStateAsync(ManualTransferControl control, CancellationToken ct, bool poll = false, bool requireReadyDevices = false) { await EnsureRegisteredAsync(control, ct, poll && !requireReadyDevices); CheckCurrent(ct); return _state!; }

    /// <summary>
    /// Own-device preflight: both the sender and recipient roots must match the local key set, so
    /// the target is another device of this account. It checks the device certificate and lifetime
    /// material and records both epochs.
    /// </summary>
    public async Task<ManualTransferE2ePreflight> GetPreflightAsync(ManualTransferControl control, string receiverDeviceId, CancellationToken ct) {
        await EnsureRegisteredAsync(control, ct);
        // Requests the given receiver device with an empty recipientUserId. The lifetimeProfile
        // parameter is appended only when the cached registration selected a profile.
        var preflight = await RequestAsync<ManualTransferE2ePreflight>(control, HttpMethod.Get, "/manual-transfers/e2e/preflight?receiverDeviceId=" + Uri.EscapeDataString(receiverDeviceId) + "&recipientUserId=" + (_state?.SelectedLifetimeProfile is null ? "" : "&lifetimeProfile=manual-v1-lifetime-30d7d-v1"), null, ct);
        using var local = await _loadLocal(ct);
        RequireLocal(local);
        ManualTransferE2eProtocol.Require(preflight.ProtocolVersion == 1 && preflight.Relay == Relay, "manual_e2e_relay_upgrade_required");
        RequireRoot(preflight.Sender, local.ExportPublic());
        RequireRoot(preflight.Recipient, local.ExportPublic());
        var certificate = preflight.Device ?? throw new ManualTransferE2eException("manual_e2e_recipient_upgrade_required");
        // The recipient is this account, so the certificate is verified against the local public
        // key set.
        RequireDeviceRecipientBinding(receiverDeviceId, preflight.Recipient.Epoch, certificate, local.ExportPublic(), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // Called only for its checks here; the granted lifetime is discarded.
        RequireLifetimePreflight(preflight, _state?.SelectedLifetimeProfile, receiverDeviceId, "", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        ObserveEpoch(preflight.Sender);
        ObserveEpoch(preflight.Recipient);
        // A final session check before the validated preflight is handed back.
        CheckCurrent(ct);
        return preflight;
    }

    /// <summary>
    /// Batch variant: no contact, and the source must reproduce the planned length and hash. It
    /// also runs inside the single key-verification retry.
    /// </summary>
    public Task<ManualTransferPreparedPayload> PrepareBatchItemAsync(ManualTransferControl control, string sourcePath, string fileName, string operationId, string receiverDeviceId, string? note, string clientBatchId, int batchIndex, long expectedLength, string expectedHash, CancellationToken ct) => RetryVerifiedReadAsync(() => PrepareCoreAsync(control, sourcePath, fileName, operationId, receiverDeviceId, null, note, ct, clientBatchId, batchIndex, true, expectedLength, expectedHash));

    /// <summary>
    /// Looks up the relay's admitted binding for one own batch and verifies
    /// it against this device's keys. Relays without the lookup report
    /// "unsupported".
    /// </summary>
    public async Task<ManualOwnBatchAdmittedLookup> GetOwnBatchAdmittedBindingAsync(ManualTransferControl control, string receiverDeviceId, string clientBatchId, CancellationToken ct) {
        CheckCurrent(ct);
        // Both ids are validated before any network call; Id throws on a malformed value.
        ManualTransferE2eProtocol.Id(receiverDeviceId);
        ManualTransferE2eProtocol.Id(clientBatchId);
        await EnsureRegisteredAsync(control, ct);
        ManualOwnBatchAdmittedLookup lookup;
        try {
            lookup = await RequestAsync<ManualOwnBatchAdmittedLookup>(control, HttpMethod.Get,
                "/manual-transfer-batches/admitted-binding?clientBatchId=" + Uri.EscapeDataString(clientBatchId) +
                "&receiverDeviceId=" + Uri.EscapeDataString(receiverDeviceId), null, ct);
        } catch (ManualTransferE2eHttpException error) when (error.Status == System.Net.HttpStatusCode.NotFound && error.Code is null) {
            return new ManualOwnBatchAdmittedLookup("unsupported", null);
        }
        // Outcome must be found or unknown, and found must come with a binding while unknown must
        // not.
        ManualTransferE2eProtocol.Require(lookup.Outcome is "found" or "unknown" && (lookup.Outcome == "found") == (lookup.Binding is not null), "own_batch_admitted_binding_invalid");
        var binding = lookup.Binding;
        if (binding is null) return lookup;
        // The binding must be version 1 on this relay, for this batch and receiver, between this
        // participant's own roots, preparing or committed, unexpired, with 2 to 100 non-null items
        // indexed 0..n-1 in order. Indexes [0,1,2] pass; [0,2] and [1,0] fail.
        ManualTransferE2eProtocol.Require(
            binding.ApiVersion == 1 && binding.Relay == Relay &&
            binding.ClientBatchId == clientBatchId && binding.ReceiverDeviceId == receiverDeviceId &&
            binding.Sender.ParticipantId == Participant && binding.Recipient.ParticipantId == Participant &&
            binding.ReceiverKeyRevision > 0 && (binding.Status is "preparing" or "committed") &&
            DateTimeOffset.TryParse(binding.ExpiresAtUtc, out var expires) && expires > DateTimeOffset.UtcNow &&
            binding.Items is { Count: >= 2 and <= 100 } &&
            binding.Items.All((item) => item is not null) &&
            binding.Items.Select((item) => item.Index).SequenceEqual(Enumerable.Range(0, binding.Items.Count)),
            "own_batch_admitted_binding_invalid");
        // Format checks only: batch id, a 65-byte receiver key and each admission digest must
        // decode, or the call throws.
        ManualTransferE2eProtocol.Id(binding.BatchId);
        ManualTransferE2eProtocol.B64(binding.ReceiverPublicKey, 65);
        foreach (var admitted in binding.Items) ManualTransferE2eProtocol.HashBytes(admitted.AdmissionDigest);
        using var local = await _loadLocal(ct);
        RequireLocal(local);
        // An own batch uses this account's keys on both sides, so both roots are checked against
        // the same local public set.
        RequireRoot(binding.Sender, local.ExportPublic());
        RequireRoot(binding.Recipient, local.ExportPublic());
        ObserveEpoch(binding.Sender);
        ObserveEpoch(binding.Recipient);
        CheckCurrent(ct);
        return lookup;
    }

    /// <summary>
    /// Reads an already prepared and committed own-batch item from the
    /// admitted relay binding when this device wrote its product state first.
    /// Why: a product source snapshot may legitimately change after its first
    /// admission plan. An ordinary source prepare would then clean an expired
    /// branch and publish a distinct ciphertext, colliding with the relay's
    /// now-antecedent key envelope.
    /// </summary>
    public async Task<ManualTransferPreparedPayload> LoadPreparedBatchItemForResumeAsync(
        ManualTransferControl control, string operationId, string fileName,
        string receiverDeviceId, string? note, string clientBatchId, int batchIndex,
        long expectedLength, string expectedHash, CancellationToken ct) {
        // Resumes an admitted own-batch item from the retained prepared state instead of restaging
        // the source. Without an admitted binding it falls back to PrepareCoreAsync with no source
        // path. With one, it reads state.json under the operation gate and lock and checks it
        // against the binding and the planned length, hash and note.
        CheckCurrent(ct);
        // Same admission checks as PrepareCoreAsync's batch path: index 0..99, wire length within
        // the relay cap, a well-formed hash and a submittable note.
        ManualTransferE2eProtocol.Require(batchIndex is >= 0 and < 100, "manual_e2e_batch_invalid");
        ManualTransferBatchLimits.ValidateWire(expectedLength, RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer(BaseUrl));
        ManualTransferE2eProtocol.HashBytes(expectedHash);
        var noteResult = TransferNoteText.Validate(note);
        ManualTransferE2eProtocol.Require(noteResult.CanSubmit, "manual_e2e_note_invalid");
        note = noteResult.Text;
        // The lookup registers first and returns a null binding for both "unknown" and
        // "unsupported".
        var binding = (await GetOwnBatchAdmittedBindingAsync(
            control, receiverDeviceId, clientBatchId, ct)).Binding;
        // Without an admitted binding the retained prepared state goes
        // through the ordinary batch path, which never restages a source.
        if (binding is null)
            return await PrepareCoreAsync(control, null, fileName, operationId, receiverDeviceId,
                null, note, ct, clientBatchId, batchIndex, true, expectedLength, expectedHash);
        // Must run before this method takes the file lock: the marker call only TryLocks the same
        // lock file and throws a busy IOException if it is held.
        RegisterBatchOutboxReference(operationId, clientBatchId);
        var directory = OutboxPath(operationId);
        // In-process semaphore first, then the cross-process file lock, matching the order
        // PrepareCoreAsync uses on the same path.
        var gate = Gates.GetOrAdd(directory, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try {
            var lease = await AcquireFileLockAsync(directory + ".lock", ct);
            try {
                CheckCurrent(ct);
                // A missing state file means nothing retained can be resumed.
                ManualTransferE2eProtocol.Require(File.Exists(Path.Combine(directory, "state.json")), "manual_e2e_payload_unavailable");
                var cached = Read<ManualTransferPreparedPayload>(Path.Combine(directory, "state.json"));
                var context = cached.Envelope.Admission.Context;
                // The binding hash uses an empty contact, matching the hash PrepareCoreAsync
                // computed for the device-targeted batch item.
                ValidatePrepared(cached, BindingHash(operationId, fileName, receiverDeviceId, "", note, clientBatchId, batchIndex),
                    directory, binding.Sender, binding.Recipient,
                    ManualTransferE2eProtocol.B64(binding.ReceiverPublicKey, 65),
                    binding.ReceiverKeyRevision, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                // The admitted binding must name exactly this cached item; it
                // never borrows another operation, contact or incomplete
                // ciphertext.
                var item = binding.Items.SingleOrDefault((candidate) => candidate.Index == batchIndex);
                // The binding's item at this index must carry the cached admission digest, and the
                // cached context must match every planned field, including this device's sender
                // binding and the wire length derived from expectedLength.
                ManualTransferE2eProtocol.Require(
                    item?.AdmissionDigest == cached.Envelope.Admission.Digest() &&
                    cached.Logical.Length == expectedLength && cached.Logical.Hash == expectedHash &&
                    cached.Logical.Note == note && context.OperationId == operationId &&
                    context.FileName == fileName && context.ClientBatchId == clientBatchId &&
                    context.BatchIndex == batchIndex && context.ReceiverDevice == receiverDeviceId &&
                    context.SenderDeviceBinding == ManualTransferE2eProtocol.DeviceBinding(Relay, Participant, DeviceId, operationId) &&
                    cached.Envelope.Admission.WireLength == ManualTransferBatchLimits.WireLength(expectedLength),
                    "manual_e2e_prepared_operation_changed_or_expired");
                // The retained ciphertext must still hash to the admitted wire hash; altered
                // content throws manual_e2e_staged_ciphertext_changed from ValidateFileAsync.
                try {
                    await ValidateFileAsync(cached.WirePath, cached.Envelope.Admission.WireLength,
                        cached.Envelope.Admission.WireHash, ct);
                } catch (FileNotFoundException) {
                    // A deleted ciphertext becomes the payload-unavailable code rather than a raw
                    // file error.
                    throw new ManualTransferE2eException("manual_e2e_payload_unavailable");
                }
                CheckCurrent(ct);
                return cached;
            } finally { await lease.DisposeAsync(); }
        } finally { gate.Release(); }
    }

    /// <summary>
    /// Records that this generation may resume one after-commit marker as a
    /// local marker in the batch outbox, overriding its older janitor
    /// deadline while retaining prepared keys and ciphertext.
    /// </summary>
    public void RegisterBatchOutboxReference(string operationId, string clientBatchId) {
        // Writes, or confirms, an active marker beside the operation directory. It uses a
        // non-blocking lock and throws IOException when another holder has it. An existing marker
        // must match this operation and batch and still be active; a released marker cannot be
        // reactivated.
        CheckCurrent(CancellationToken.None);
        ManualTransferE2eProtocol.Id(operationId);
        ManualTransferE2eProtocol.Id(clientBatchId);
        var directory = OutboxPath(operationId);
        // The outbox parent is created or made private first, so both the lock file and the marker
        // land in a private directory.
        ManualTransferBatchStorage.DirectoryPrivate(Path.GetDirectoryName(directory)!);
        using var mutationLock = ManualTransferBatchStorage.TryLock(directory + ".lock")
            ?? throw new IOException("The prepared operation is busy.");
        // Kept beside the operation directory rather than inside it, so the directory move in
        // PrepareCoreAsync and the sweeper's BatchReferenced can both find it.
        var path = directory + ".batch-reference.json";
        if (File.Exists(path)) {
            var existing = ManualTransferBatchStorage.Read<BatchOutboxReference>(path, 65536);
            ManualTransferE2eProtocol.Require(existing.OperationId == operationId && existing.ClientBatchId == clientBatchId && existing.Active, "manual_e2e_prepared_operation_changed_or_expired");
            return;
        }
        // Re-checked before the write, so a session switch during the lock leaves no new marker.
        CheckCurrent(CancellationToken.None);
        ManualTransferBatchStorage.Write(path, new BatchOutboxReference(operationId, clientBatchId, true));
    }

    /// <summary>
    /// Waits for the operation lock, then marks an existing marker inactive instead of deleting it.
    /// A missing marker is a no-op, and a marker naming another operation or batch throws.
    /// </summary>
    public async Task ReleaseBatchOutboxReferenceAsync(string operationId, string clientBatchId, CancellationToken ct) {
        CheckCurrent(ct);
        var directory = OutboxPath(operationId);
        ManualTransferBatchStorage.DirectoryPrivate(Path.GetDirectoryName(directory)!);
        await using var mutationLock = await ManualTransferBatchStorage.LockAsync(directory + ".lock", ct);
        var path = directory + ".batch-reference.json";
        if (File.Exists(path)) {
            var existing = ManualTransferBatchStorage.Read<BatchOutboxReference>(path, 65536);
            ManualTransferE2eProtocol.Require(existing.OperationId == operationId && existing.ClientBatchId == clientBatchId, "manual_e2e_send_binding_invalid");
            CheckCurrent(ct);
            // Once inactive, the sweeper may delete the ciphertext after expiry, and
            // RegisterBatchOutboxReference refuses to reuse the marker.
            ManualTransferBatchStorage.Write(path, existing with { Active = false });
        }
    }

    /// <summary>
    /// Returns true only for an existing marker from a non-undone send request.
    /// Missing or malformed private markers during use remain conservative;
    /// release deliberately tombstones undone requests instead of deleting.
    /// </summary>
    private static bool BatchReferenced(string directory) {
        var path = directory + ".batch-reference.json";
        if (!File.Exists(path)) return false;
        // Any read or decode failure counts as still referenced, so the sweeper keeps the
        // ciphertext.
        try { return ManualTransferBatchStorage.Read<BatchOutboxReference>(path, 65536).Active; }
        catch { return true; }
    }

    /// <summary>
    /// Serialized with the batch storage helper and capped at 65536 bytes when read back.
    /// </summary>
    private sealed record BatchOutboxReference(string OperationId, string ClientBatchId, bool Active);

    /// <summary>
    /// Prepares or reuses one encrypted outbox operation. It validates inputs, registers, fetches
    /// preflight, resolves the recipient's keys and lifetime, and computes a binding hash. Under
    /// the per-operation gate and lock it either revalidates and returns the existing prepare, or
    /// encrypts into a hidden .preparing- directory that is moved into place.
    /// </summary>
    private async Task<ManualTransferPreparedPayload> PrepareCoreAsync(ManualTransferControl control, string? sourcePath, string fileName, string operationId, string receiverDeviceId, string? recipientUserId, string? note, CancellationToken ct, string? clientBatchId, int batchIndex, bool batchRecovery, long? expectedLength, string? expectedHash) {
        if (batchRecovery) {
            // Batch recovery is device-only: a receiver device is required, a recipient user id is
            // forbidden, and the index is 0..99.
            ManualTransferE2eProtocol.Require(!string.IsNullOrEmpty(receiverDeviceId) && string.IsNullOrEmpty(recipientUserId) && batchIndex is >= 0 and < 100, "manual_e2e_batch_invalid");
            ManualTransferBatchLimits.ValidateWire(expectedLength!.Value, RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer(BaseUrl));
            ManualTransferE2eProtocol.HashBytes(expectedHash);
            var noteResult = TransferNoteText.Validate(note);
            ManualTransferE2eProtocol.Require(noteResult.CanSubmit, "manual_e2e_note_invalid");
            note = noteResult.Text;
            // A strict UTF-8 encoder throws on unpaired surrogates, which is reported as an
            // invalid note instead of an encoder error.
            try { if (note is not null) new UTF8Encoding(false, true).GetByteCount(note); } catch (EncoderFallbackException) { throw new ManualTransferE2eException("manual_e2e_note_invalid"); }
            // A null source means resume only: the retained state must exist and its context must
            // not yet have expired.
            if (sourcePath is null) {
                var cachedQueue = Path.Combine(OutboxPath(operationId), "state.json");
                ManualTransferE2eProtocol.Require(File.Exists(cachedQueue), "manual_e2e_payload_unavailable");
                ManualTransferE2eProtocol.Require(Read<ManualTransferPreparedPayload>(cachedQueue).Envelope.Admission.Context.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds(), "manual_e2e_prepared_operation_changed_or_expired");
            }
            // Marked before the gate and lock for the same reason as in
            // LoadPreparedBatchItemForResumeAsync: the marker call only TryLocks the lock file.
            RegisterBatchOutboxReference(operationId, clientBatchId!);
        }
        CheckCurrent(ct);
        await EnsureRegisteredAsync(control, ct);
        // Device and contact ids are trimmed, and the trimmed values feed the query, the bindings
        // and the binding hash.
        var device = receiverDeviceId.Trim();
        var contact = recipientUserId?.Trim() ?? "";
        var path = "/manual-transfers/e2e/preflight?receiverDeviceId=" + Uri.EscapeDataString(device) +
            "&recipientUserId=" + Uri.EscapeDataString(contact) +
            (_state?.SelectedLifetimeProfile is null ? "" : "&lifetimeProfile=manual-v1-lifetime-30d7d-v1");
        // Unlike GetPreflightAsync, this preflight includes the contact's recipient user id.
        var preflight = await RequestAsync<ManualTransferE2ePreflight>(control, HttpMethod.Get, path, null, ct);
        using var sender = await _loadLocal(ct);
        // The sender root must match the local key set before anything is encrypted under it.
        RequireLocal(sender); RequireRoot(preflight.Sender, sender.ExportPublic()); ManualTransferE2eProtocol.Require(preflight.ProtocolVersion == 1 && preflight.Relay == Relay, "manual_e2e_relay_upgrade_required");
        // Contact sends must resolve exactly the confirmed recipient account.
        if (contact.Length != 0) RequireRecipientBinding(contact, preflight, _observeBinding);
        // Device sends trust the local key set because the recipient is this account; contact
        // sends go through pinned trust, offering the preflight root for first-use pinning.
        var recipientTrust = contact.Length == 0 ? sender.ExportPublic() :
            await TrustedAsync(preflight.Recipient.ParticipantId, ct, preflight.Recipient, SenderTrust.FirstUsePin);
        var recipient = recipientTrust;
        // The recipient root must equal the trusted key set, and both epochs are recorded so a
        // rollback stops here.
        RequireRoot(preflight.Recipient, recipient); ObserveEpoch(preflight.Sender); ObserveEpoch(preflight.Recipient);
        // Device sends encrypt to the signed device certificate; contact
        // sends encrypt to the recipient's account receive key.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        byte[] receiverPublic;
        long keyRevision;
        // Device sends encrypt to the certificate's 65-byte key and carry its key revision.
        // Contact sends use the account receive key with revision 0, which ValidatePrepared later
        // compares.
        if (contact.Length == 0) {
            var certificate = preflight.Device ?? throw new ManualTransferE2eException("manual_e2e_recipient_upgrade_required");
            RequireDeviceRecipientBinding(device, preflight.Recipient.Epoch, certificate, recipient, now, _observeBinding);
            receiverPublic = ManualTransferE2eProtocol.B64(certificate.PublicKey, 65);
            keyRevision = certificate.KeyRevision;
        } else {
            var account = preflight.Account ?? throw new ManualTransferE2eException("manual_e2e_recipient_upgrade_required");
            RequireAccountRecipientBinding(device, preflight.Recipient.Epoch, account, recipient, now, _observeBinding);
            receiverPublic = recipient.ReceivePublicKey;
            keyRevision = 0;
        }
        // Example: with a null profile and a device certificate not spanning 30 days, the lifetime
        // is 86400, so a new context expires one day after creation.
        var lifetime = RequireLifetimePreflight(preflight, _state?.SelectedLifetimeProfile, device, contact, now);
        // The binding hash ties a reused prepare to the same operation, file, device, contact,
        // note and batch position; any change makes ValidatePrepared refuse the cached state.
        var binding = BindingHash(operationId, fileName, device, contact, note, clientBatchId, batchIndex);
        // Per-operation semaphore, taken and released around the whole prepare or reuse.
        var directory = OutboxPath(operationId); var gate = Gates.GetOrAdd(directory, _ => new SemaphoreSlim(1, 1)); await gate.WaitAsync(ct); try {
            // One directory per operation, serialized within this process
            // and across processes by the file lock.
            PrivateDirectory(Path.GetDirectoryName(directory)!);
            // The file lock serializes with other processes and with the sweepers, which skip a
            // held lock.
            await using var mutationLock = await AcquireFileLockAsync(directory + ".lock", ct);
            CheckCurrent(ct);
            // An existing directory is a completed prepare; it is published by one move, so its
            // state.json is complete.
            if (Directory.Exists(directory)) {
                var cached = Read<ManualTransferPreparedPayload>(Path.Combine(directory, "state.json"));
                var retainedSource = Path.Combine(directory, "source");
                try {
                // Revalidates the cached envelope against the current sender root, recipient root,
                // receiver key and revision, binding hash, wire path and expiry.
                ValidatePrepared(cached, binding, directory, preflight.Sender, preflight.Recipient, receiverPublic, keyRevision, now);
                // Example: a cached context spanning 604800 seconds when preflight now grants
                // 86400 is refused, so a longer-lived prepare is not reused under a shorter grant.
                ManualTransferE2eProtocol.Require(cached.Envelope.Admission.Context.ExpiresAt - cached.Envelope.Admission.Context.CreatedAt <= lifetime, "manual_e2e_recipient_upgrade_required");
                // A resumed batch item must keep its exact planned length,
                // hash and context.
                if (batchRecovery) {
                    // A batch item compares the cached values with its plan instead of restaging
                    // the source.
                    var cachedContext = cached.Envelope.Admission.Context;
                    ManualTransferE2eProtocol.Require(
                        cached.Logical.Length == expectedLength &&
                        cached.Logical.Hash == expectedHash &&
                        cached.Logical.Note == note &&
                        cachedContext.OperationId == operationId &&
                        cachedContext.FileName == fileName &&
                        cachedContext.ClientBatchId == clientBatchId &&
                        cachedContext.BatchIndex == batchIndex &&
                        cachedContext.ReceiverDevice == receiverDeviceId &&
                        cachedContext.SenderDeviceBinding == ManualTransferE2eProtocol.DeviceBinding(Relay, Participant, DeviceId, operationId) &&
                        cached.Envelope.Admission.WireLength == ManualTransferBatchLimits.WireLength(expectedLength!.Value),
                        "manual_e2e_prepared_operation_changed_or_expired");
                } else {
                    // A cached prepare is reused only for a byte-identical source.
                    await ValidateCachedSourceAsync(sourcePath!, directory, cached.Logical, ct);
                }
                // The retained ciphertext must still be intact before it is
                // reused instead of being silently re-signed.
                try { await ValidateFileAsync(cached.WirePath, cached.Envelope.Admission.WireLength, cached.Envelope.Admission.WireHash, ct); }
                catch (FileNotFoundException) when (batchRecovery) {
                    // Only batch recovery maps a missing ciphertext to payload-unavailable; for
                    // other sends the FileNotFoundException propagates.
                    throw new ManualTransferE2eException("manual_e2e_payload_unavailable");
                }
                CheckCurrent(ct);
                } finally {
                    // The staged source copy is transient and removed on every outcome.
                    if (File.Exists(retainedSource)) File.Delete(retainedSource);
                }
                // Reuse returns the stored payload unchanged, with no second encryption or
                // signature.
                return cached;
            }
            // With no existing prepare, a source path is required.
            ManualTransferE2eProtocol.Require(sourcePath is not null, "manual_e2e_payload_unavailable");
            // Creation time is now, and expiry is now plus the granted lifetime.
            var context = new ManualTransferContext(1, Relay, operationId, Participant, ManualTransferE2eProtocol.DeviceBinding(Relay, Participant, DeviceId, operationId), preflight.Recipient.ParticipantId, device, preflight.Sender.KeySetId, preflight.Sender.KeySetHash, preflight.Sender.Epoch, preflight.Recipient.KeySetId, preflight.Recipient.KeySetHash, preflight.Recipient.Epoch, ManualTransferE2eProtocol.Hex(System.Security.Cryptography.SHA256.HashData(receiverPublic)), keyRevision, clientBatchId!, batchIndex, now, now + lifetime, fileName);
            // The .preparing- infix is what both sweepers match on. The random suffix keeps
            // concurrent attempts from colliding.
            var preparing = directory + ".preparing-" + Guid.NewGuid().ToString("N");
            PrivateDirectory(preparing);
            try {
                // Batch items may be exactly their planned length; other sends are capped by
                // MaximumPlainBytesForRelay.
                var sourceLimit = batchRecovery ? expectedLength!.Value : MaximumPlainBytesForRelay();
                var retainedSource = Path.Combine(preparing, "source");
                // Encryption reads only the staged copy, whose length and hash StageSourceAsync
                // proved match the source at staging time.
                var snapshot = await StageSourceAsync(sourcePath!, retainedSource, sourceLimit, ct);
                // A batch item whose source no longer matches its plan fails here, before anything
                // is encrypted.
                if (batchRecovery) ManualTransferE2eProtocol.Require(snapshot.Length == expectedLength && snapshot.Hash == expectedHash, "manual_e2e_source_changed");
                using var source = new FileStream(retainedSource, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
                ManualTransferKeyEnvelope envelope;
                using (var wire = CreatePrivate(Path.Combine(preparing, "ciphertext"))) {
                    envelope = await ManualTransferE2eCipher.EncryptAsync(source, snapshot.Length, snapshot.Hash, note, wire, context, receiverPublic, sender, ct);
                    // Flush(true) pushes the ciphertext to disk before state.json refers to it.
                    wire.Flush(true);
                }
                // The staged source is no longer needed once encrypted.
                source.Dispose();
                File.Delete(retainedSource);
                var logical = new ManualTransferEncryptedManifest(snapshot.Length, snapshot.Hash, note);
                // WirePath names the final directory, which is valid once the move below succeeds.
                var value = new ManualTransferPreparedPayload(Path.Combine(directory, "ciphertext"), envelope, logical, binding, now);
                // The complete state is written inside the hidden preparing
                // directory and then published with a single move, so no
                // reader ever observes a partially prepared operation.
                if (batchRecovery) ManualTransferBatchStorage.Write(Path.Combine(preparing, "state.json"), value);
                else AtomicWrite(Path.Combine(preparing, "state.json"), value);
                CheckCurrent(ct);
                // The batch path moves with the batch storage helper and, outside Windows, flushes
                // the parent directory so the rename itself is durable.
                if (batchRecovery) { ManualTransferBatchStorage.Move(preparing, directory, false); if (!OperatingSystem.IsWindows()) ManualTransferBatchStorage.FlushDirectory(Path.GetDirectoryName(directory)!); } else Directory.Move(preparing, directory);
                // After a successful move the preparing path no longer exists, so the cleanup in
                // finally does nothing.
                return value;
            } finally { if (Directory.Exists(preparing)) Directory.Delete(preparing, true); }
        } finally { gate.Release(); }
    }

    /// <summary>
    /// Runs the upload checks inside the one-retry key verification wrapper; the true result only
    /// fits the generic signature.
    /// </summary>
    public async Task ValidateUploadAsync(ManualTransferControl control, ManualTransferKeyEnvelope envelope, CancellationToken ct) =>
        await RetryVerifiedReadAsync(async () => { await ValidateUploadCoreAsync(control, envelope, ct); return true; });

    /// <summary>
    /// Allows only this device's own unexpired prepared send. It verifies the admission with the
    /// local keys, checks the sender epoch against registration, and then checks the lifetime: a
    /// context over one day needs either a fresh own-device preflight or a freshly confirmed
    /// 30d7d-v1 state.
    /// </summary>
    private async Task ValidateUploadCoreAsync(ManualTransferControl control, ManualTransferKeyEnvelope envelope, CancellationToken ct) {
        // The key set is disposed in the finally below even when a check throws.
        CheckCurrent(ct); envelope.ValidateManifest(); var context = envelope.Admission.Context; var local = await _loadLocal(ct); try {
            RequireLocal(local); envelope.Admission.Verify(local.ExportPublic());
            // Only this device's own unexpired send may be uploaded.
            ManualTransferE2eProtocol.Require(context.Relay == Relay && context.SenderAccount == Participant && context.SenderDeviceBinding == ManualTransferE2eProtocol.DeviceBinding(Relay, Participant, DeviceId, context.OperationId) && context.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds(), "manual_e2e_send_binding_invalid");
            await EnsureRegisteredAsync(control, ct);
            ManualTransferE2eProtocol.Require(_state!.Root.Epoch == context.SenderEpoch, "manual_e2e_sender_key_changed");
            // Lifetime in seconds: 86400 is one basic day, and 604800 is the seven-day ceiling of
            // the unprofiled own-device case.
            var ttl = context.ExpiresAt - context.CreatedAt;
            // Ordinary shares keep their original basic lifetime surface. This deliberately fails closed on older relays: a basic descriptor cannot prove that exact thirty day reactivation support exists.
            if (ttl > 86400 && _state.SelectedLifetimeProfile is null) {
                // Without a selected profile, a long lifetime is allowed only for own-device
                // sends, with identical sender and receiver account, key id, hash and epoch, and
                // at most 604800 seconds.
                ManualTransferE2eProtocol.Require(context.ReceiverDevice.Length != 0 && context.SenderAccount == context.ReceiverAccount && context.SenderKeyId == context.ReceiverKeyId && context.SenderKeyHash == context.ReceiverKeyHash && context.SenderEpoch == context.ReceiverEpoch && ttl <= 604800, "manual_e2e_relay_upgrade_required");
                // A fresh preflight runs its own registration and trust checks.
                var recipient = await GetPreflightAsync(control, context.ReceiverDevice, ct);
                // Re-derives the granted lifetime from the fresh preflight. For example, a ttl of
                // 604800 passes only if the grant is also 604800.
                var recipientGrant = RequireLifetimePreflight(recipient, null, context.ReceiverDevice, "", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                // The fresh preflight must name exactly the keys this envelope was prepared for.
                ManualTransferE2eProtocol.Require(ttl <= recipientGrant && recipient.Sender.Epoch == context.SenderEpoch && recipient.Sender.KeySetId == context.SenderKeyId && recipient.Sender.KeySetHash == context.SenderKeyHash && recipient.Recipient.Epoch == context.ReceiverEpoch && recipient.Recipient.KeySetId == context.ReceiverKeyId && recipient.Recipient.KeySetHash == context.ReceiverKeyHash && recipient.Device!.KeyRevision == context.ReceiverKeyRevision && ManualTransferE2eProtocol.Hex(System.Security.Cryptography.SHA256.HashData(ManualTransferE2eProtocol.B64(recipient.Device.PublicKey, 65))) == context.ReceiverPublicHash, "manual_e2e_recipient_binding_invalid");
                CheckCurrent(ct);
                return;
            }
            // Past this point a long lifetime requires the 30d7d-v1 profile; short lifetimes pass.
            ManualTransferE2eProtocol.Require(ttl <= 86400 || _state.SelectedLifetimeProfile == "manual-v1-lifetime-30d7d-v1", "manual_e2e_relay_upgrade_required");
            if (ttl > 86400) {
                // Re-reads relay state rather than trusting the 60-second registration cache, and
                // requires the profile to still be selected for the same relay, device, epoch and
                // key hash.
                var confirmedState = await RequestAsync<ManualTransferE2eState>(control, HttpMethod.Get, "/manual-transfers/e2e/state?lifetimeProfile=manual-v1-lifetime-30d7d-v1", null, ct);
                ManualTransferE2eProtocol.Require(confirmedState.SelectedLifetimeProfile == "manual-v1-lifetime-30d7d-v1" && confirmedState.Relay == Relay && confirmedState.DeviceId == DeviceId && confirmedState.Root.Epoch == context.SenderEpoch && confirmedState.Root.KeySetHash == context.SenderKeyHash, "manual_e2e_relay_upgrade_required");
            }
        } finally { if (local is not null) ((IDisposable)local).Dispose(); }
    }
    /// <summary>
    /// Verifies a non-batch row sent by another device of this account. It returns true when either
    /// the poll keys or freshly loaded keys verify the admission, and false only when both report a
    /// changed sender key. Other failures propagate.
    /// </summary>
    public async Task<bool> VerifyAccountSentAsync(ManualTransferKeyEnvelope envelope, CancellationToken ct) {
        CheckCurrent(ct); envelope.ValidateManifest(); var context = envelope.Admission.Context;
        // The sender device binding must differ from this device's, so this path never vouches for
        // this device's own sends.
        ManualTransferE2eProtocol.Require(
            context.Relay == Relay && context.SenderAccount == Participant &&
            context.ClientBatchId.Length == 0 && context.BatchIndex == -1 &&
            context.SenderDeviceBinding != ManualTransferE2eProtocol.DeviceBinding(Relay, Participant, DeviceId, context.OperationId),
            "manual_e2e_send_binding_invalid");
        // The row was sent by another device of this account. Verify its
        // admission with the poll keys first, then retry once with freshly
        // loaded keys only for a changed sender key.
        var local = await _loadLocalForPoll(ct);
        // Freshly loaded keys are tried only for the sender_key_changed code, and the refreshed
        // set is disposed by its using.
        try { RequireLocal(local); try { envelope.Admission.Verify(local.ExportPublic()); } catch (ManualTransferE2eException error) when (error.Code == "manual_e2e_sender_key_changed") { using var refreshed = await _loadLocal(ct); RequireLocal(refreshed); try { envelope.Admission.Verify(refreshed.ExportPublic()); return true; } catch (ManualTransferE2eException replacement) when (replacement.Code == "manual_e2e_sender_key_changed") { return false; } } return true; }
        finally { if (local is not null) ((IDisposable)local).Dispose(); }
    }
    /// <summary>
    /// Verifies an incoming envelope for this participant and device, checks both key epochs and
    /// the sender's trust, authenticates the manifest, pins a first-seen sender when asked, and
    /// stores the inbox row. The acceptance check applies to contact offers only.
    /// </summary>
    public async Task<ManualTransferReceivedPayload> ReceiveMetadataAsync(ManualTransferControl control, string transferId, ManualTransferKeyEnvelope envelope, bool requireAcceptance, CancellationToken ct, SenderTrust senderTrust = SenderTrust.PinnedOnly, bool poll = false) {
        CheckCurrent(ct); ManualTransferE2eProtocol.Id(transferId);
        await EnsureRegisteredAsync(control, ct, poll); envelope.ValidateManifest(); var context = envelope.Admission.Context; var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Creation may be up to 300 seconds in the future to allow for clock skew; createdAt
        // now+301 fails. A device-targeted offer must name this device.
        ManualTransferE2eProtocol.Require(context.Relay == Relay && context.ReceiverAccount == Participant && context.CreatedAt <= now + 300 && context.ExpiresAt > now && (context.ReceiverDevice.Length == 0 || context.ReceiverDevice == DeviceId), "manual_e2e_wrong_recipient_or_expired");
        // Key loading failures are marked device-scoped; cancellation is left unmarked.
        var local = await DeviceScopedAsync(() => (poll ? _loadLocalForPoll : _loadLocal)(ct)); try {
            RequireLocal(local); bool own = context.SenderAccount == Participant;
            // Own-account offers use the registered root; other senders' roots are fetched from
            // the relay.
            var currentSender = own ? _state!.Root : await SenderKeyAsync(control, context.SenderAccount, ct);
            var firstSeen = false;
            // PinnedOnly passes no candidate, so first use is never consulted. The callback
            // records whether the sender was unpinned before this call.
            var trusted = own ? local.ExportPublic() : await TrustedAsync(context.SenderAccount, ct, senderTrust == SenderTrust.PinnedOnly ? null : currentSender, SenderTrust.FirstUsePreview, pinned => firstSeen = !pinned);
            // The signature is checked only after the sender root matches the trusted keys and its
            // epoch has been recorded.
            RequireRoot(currentSender, trusted); ObserveEpoch(currentSender); envelope.Admission.Verify(trusted);
            // A transfer that belonged to an earlier device generation is not
            // a protocol fault. It is the known account-lifecycle repair path
            // where only this actual receiver must re-enroll; contact expiry
            // remains a hard expired row. Check only the exact recipient epoch
            // that is being read from the relay - never the sender's key
            // history - so malformed or backwards payloads retain the normal
            // invalid-offer result.
            if (_state!.Root.Epoch != context.ReceiverEpoch ||
                _state.Root.KeySetHash != context.ReceiverKeyHash ||
                _state.Root.KeySetId != context.ReceiverKeyId ||
                (context.ReceiverDevice.Length != 0 && _state.DeviceKeyRevision != context.ReceiverKeyRevision))
            {
                // A receiver-side key mismatch gives offer_key_stale. It is marked device-scoped
                // only when the offer targets a newer epoch, or a newer device key revision at the
                // same epoch, than this device holds. With local epoch 3, an offer at epoch 4 is
                // device-scoped, while one at 2 is not.
                var error = new ManualTransferE2eException("manual_e2e_offer_key_stale");
                throw context.ReceiverEpoch > _state.Root.Epoch ||
                    (context.ReceiverEpoch == _state.Root.Epoch && context.ReceiverDevice.Length != 0 && context.ReceiverKeyRevision > _state.DeviceKeyRevision) ? MarkDeviceScoped(error) : error;
            }
            // The sender's current epoch must equal the epoch the envelope was signed under.
            ManualTransferE2eProtocol.Require(currentSender.Epoch == context.SenderEpoch, "manual_e2e_offer_key_stale");
            // The manifest decrypts only with the unwrapped content key, so an authenticated
            // manifest also proves the key opened correctly.
            var key = OpenKey(envelope, local); try { var logical = ManualTransferE2eCipher.OpenManifest(envelope, key);
                // A first-seen sender is pinned only after its manifest authenticated.
                if (firstSeen && senderTrust == SenderTrust.FirstUsePin) await PinFirstUseAsync(context.SenderAccount, trusted, ct);
                // Stored only after authentication and optional pinning, so the inbox never holds
                // an unauthenticated row.
                var value = await StoreInboxAsync(transferId, envelope, logical, ct);
                // Device offers skip acceptance; contact offers in download paths must already be
                // accepted.
                if (requireAcceptance && context.ReceiverDevice.Length == 0) ManualTransferE2eProtocol.Require(value.Accepted, "manual_e2e_accept_required"); return value; } finally { if (key is not null) ((IDisposable)key).Dispose(); }
        } finally { if (local is not null) ((IDisposable)local).Dispose(); }
    }

    /// <summary>
    /// Test-only hooks placed after the local inbox read and before the
    /// accept flag is published.
    /// </summary>
    internal Func<string, Task>? AfterInboxReadForTest { get; set; }
    internal Func<string, Task>? BeforeAcceptMarkForTest { get; set; }

    /// <summary>
    /// Tags the exception in place and returns it, so callers can throw the same instance.
    /// </summary>
    internal static T MarkDeviceScoped<T>(T exception) where T : Exception {
        exception.Data[DeviceScopedKey] = true;
        return exception;
    }
    internal static bool IsDeviceScoped(Exception exception) => exception.Data[DeviceScopedKey] is true;
    /// <summary>
    /// Wraps an async action so any non-cancellation failure leaves tagged as device-scoped and
    /// rethrown with its original stack.
    /// </summary>
    private static async Task<T> DeviceScopedAsync<T>(Func<Task<T>> action) {
        try { return await action(); }
        catch (Exception exception) when (exception is not OperationCanceledException) { MarkDeviceScoped(exception); throw; }
    }

    /// <summary>
    /// Serializes the inbox observation, rebind and state write so that a
    /// residual awaiter from an abandoned timed-out call can never
    /// interleave between the read and the write.
    /// </summary>
    private async Task<T> WithInboxLockAsync<T>(Func<Task<T>> body, CancellationToken ct) {
        // The key joins the scope root with /inbox, giving one semaphore per scope shared by every
        // inbox mutation.
        var gate = Gates.GetOrAdd(_root + "/inbox", _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct); try {
            PrivateDirectory(Path.Combine(_root, "inbox"));
            // The in-process gate comes first and the cross-process lock second; the session is
            // rechecked under both before the body runs.
            var mutationLock = await AcquireFileLockAsync(Path.Combine(_root, "inbox", ".lock"), ct);
            try { CheckCurrent(ct); return await body(); } finally { await mutationLock.DisposeAsync(); }
        } finally { gate.Release(); }
    }

    internal async Task<ManualTransferReceivedPayload> StoreInboxAsync(string transferId, ManualTransferKeyEnvelope envelope, ManualTransferEncryptedManifest logical, CancellationToken ct) {
        // The inbox file name is a hash of the transfer id.
        var context = envelope.Admission.Context; var path = InboxPath(transferId);
        return await WithInboxLockAsync(async () => {
            // Sharing one transfer identifier with a new operation is replay/collision. The operation identity is durable after a row is discarded.
            var operation = OperationPath(context.SenderAccount, context.OperationId);
            // The operation record is keyed by a hash of sender and operation id and stores
            // transferId:digest. A later offer for the same operation must match it exactly,
            // otherwise it is a replay. The first sight writes a retain-until of expiry plus 30
            // days in seconds.
            var operationIdentity = transferId + ":" + envelope.Admission.Digest(); if (File.Exists(operation)) ManualTransferE2eProtocol.Require(ReadLocalRecord<ReplayBinding>(operation).Identity == operationIdentity, "manual_e2e_operation_replay"); else AtomicWrite(operation, new ReplayBinding(operationIdentity, context.ExpiresAt + 30 * 86400));
            // An existing row for this transfer id must carry the same admission digest; a
            // different one means the id was reused.
            var old = File.Exists(path) ? ReadLocalRecord<ManualTransferReceivedPayload>(path) : null;
            // Compared by the digest of the whole admission, not just the id.
            if (old is not null) ManualTransferE2eProtocol.Require(old.TransferId == transferId && old.Envelope.Admission.Digest() == envelope.Admission.Digest(), "manual_e2e_transfer_id_reused");
            // Test hook placed between the read and the write, to exercise the inbox lock.
            if (AfterInboxReadForTest is { } afterRead) await afterRead(transferId);
            // An already accepted row keeps its acceptance and receipt across ordinary polling.
            var value = new ManualTransferReceivedPayload(transferId, envelope, logical, old?.Accepted == true, old?.Receipt); AtomicWrite(path, value); return value;
        }, ct);
    }
    /// <summary>
    /// Sets Accepted on the stored row under the inbox lock. It requires the row to still exist
    /// with the same id and digest, and writes nothing when the row is already accepted.
    /// </summary>
    internal Task MarkAcceptedAsync(string id, ManualTransferReceivedPayload received, CancellationToken ct) => WithInboxLockAsync(() => {
        var path = InboxPath(id);
        // Fail closed if the local row disappeared or changed under Accept.
        var current = File.Exists(path) ? Read<ManualTransferReceivedPayload>(path) : null;
        // Reads through Read, which throws local_state_unavailable for a missing or oversized
        // file, and then checks id and digest.
        ManualTransferE2eProtocol.Require(current is not null && current.TransferId == id && current.Envelope.Admission.Digest() == received.Envelope.Admission.Digest(), "manual_e2e_transfer_id_reused");
        if (!current!.Accepted) AtomicWrite(path, current with { Accepted = true });
        return Task.FromResult(true);
    }, ct);
    /// <summary>
    /// Fetches the envelope by id and verifies it for download: acceptance required, and only
    /// already pinned senders trusted.
    /// </summary>
    public async Task<ManualTransferReceivedPayload> LoadForDownloadAsync(ManualTransferControl control, string id, CancellationToken ct) { var envelope = await RequestAsync<ManualTransferKeyEnvelope>(control, HttpMethod.Get, "/manual-transfers/e2e/transfers/" + Uri.EscapeDataString(ManualTransferE2eProtocol.Id(id)), null, ct); return await ReceiveMetadataAsync(control, id, envelope, true, ct, SenderTrust.PinnedOnly); }
    /// <summary>
    /// Contact offers only: it verifies with first-use pinning, marks the row accepted, then signs
    /// a claim receipt with the local keys over the envelope digest and receiver key fields. The
    /// claim receipt is returned as a header and not stored.
    /// </summary>
    public async Task<string> AcceptProofAsync(ManualTransferControl control, string id, CancellationToken ct) { var envelope = await RequestAsync<ManualTransferKeyEnvelope>(control, HttpMethod.Get, "/manual-transfers/e2e/transfers/" + Uri.EscapeDataString(ManualTransferE2eProtocol.Id(id)), null, ct); ManualTransferE2eProtocol.Require(envelope.Admission.Context.ReceiverDevice.Length == 0, "manual_e2e_not_contact_offer"); var received = await ReceiveMetadataAsync(control, id, envelope, false, ct, SenderTrust.FirstUsePin); CheckCurrent(ct); if (BeforeAcceptMarkForTest is { } beforeMark) await beforeMark(id); await MarkAcceptedAsync(id, received, ct); using var local = await _loadLocal(ct); var unsigned = new ManualTransferE2eReceipt(id, envelope.Admission.Digest(), DeviceId, Participant, envelope.Admission.Context.ReceiverKeyHash, envelope.Admission.Context.ReceiverEpoch, ""); var receipt = unsigned with { Signature = Convert.ToBase64String(local.Sign(unsigned.SigningBytes(Relay, "claim"))) }; CheckCurrent(ct); return ManualTransferE2eProtocol.Header(receipt); }
    /// <summary>
    /// Returns the stored receipt or signs and stores one. The row must be bound to this
    /// participant's current root, accepted if it is a contact offer or targeted at this device,
    /// and backed by a native commit record with the same digest.
    /// </summary>
    public async Task<string> ReceiptAsync(ManualTransferControl control, string id, CancellationToken ct) {
        // Reads the inbox row before loading keys; a missing row throws local_state_unavailable.
        await EnsureRegisteredAsync(control, ct); var received = Read<ManualTransferReceivedPayload>(InboxPath(ManualTransferE2eProtocol.Id(id))); using var local = await _loadLocal(ct); RequireLocal(local); var context = received.Envelope.Admission.Context;
        ManualTransferE2eProtocol.Require(received.TransferId == id && context.ReceiverAccount == Participant && context.ReceiverKeyHash == _state!.Root.KeySetHash && context.ReceiverEpoch == _state.Root.Epoch && (context.ReceiverDevice.Length == 0 ? received.Accepted : context.ReceiverDevice == DeviceId), "manual_e2e_receipt_binding_invalid");
        // The commit record is written by RecordNativeCommitAsync only after the committed file
        // matched the manifest's length and hash.
        ManualTransferE2eProtocol.Require(Read<NativeCommit>(Path.Combine(_root, "commits", Name(id) + ".json")).Digest == received.Envelope.Admission.Digest(), "manual_e2e_native_commit_required");
        if (received.Receipt is not null) return ManualTransferE2eProtocol.Header(received.Receipt);
        var unsigned = new ManualTransferE2eReceipt(id, received.Envelope.Admission.Digest(), DeviceId, Participant, context.ReceiverKeyHash, context.ReceiverEpoch, "");
        // Signed outside the inbox lock, with "receipt" as the signing context.
        var receipt = unsigned with { Signature = Convert.ToBase64String(local.Sign(unsigned.SigningBytes(Relay, "receipt"))) };
        // Under the lock, the first stored receipt wins: a concurrent call returns the stored
        // receipt and discards the one it signed.
        CheckCurrent(ct); return ManualTransferE2eProtocol.Header(await WithInboxLockAsync(() => {
            var path = InboxPath(id); var current = Read<ManualTransferReceivedPayload>(path);
            ManualTransferE2eProtocol.Require(current.TransferId == id && current.Envelope.Admission.Digest() == received.Envelope.Admission.Digest(), "manual_e2e_receipt_binding_invalid");
            if (current.Receipt is not null) return Task.FromResult(current.Receipt);
            AtomicWrite(path, current with { Receipt = receipt }); return Task.FromResult(receipt);
        }, ct));
    }
    /// <summary>
    /// Decrypts into a private file and returns the open stream at position 0; the caller owns it.
    /// On failure the stream is disposed before rethrowing. The content key is unwrapped with
    /// contact or device keys by OpenKey.
    /// </summary>
    public async Task<FileStream> DecryptDownloadAsync(Stream wire, ManualTransferReceivedPayload received, CancellationToken ct) { CheckCurrent(ct); using var local = await _loadLocal(ct); RequireLocal(local); using var key = OpenKey(received.Envelope, local); var directory = Path.Combine(_root, "private-downloads"); PrivateDirectory(directory); var plainPath = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".plain"); var plain = _createPrivateDownload(plainPath); try { await ManualTransferE2eCipher.DecryptAsync(wire, plain, received.Envelope, key, ct); plain.Flush(true); CheckCurrent(ct); plain.Position = 0; return plain; } catch { await plain.DisposeAsync(); throw; } }
    /// <summary>
    /// Creates the plaintext file exclusively with no sharing. It is deleted on close on Windows,
    /// and created with owner-only read/write and unlinked at once elsewhere.
    /// </summary>
    internal static FileStream CreatePrivateDownload(string path) {
        // CreateNew throws when the file exists; the random file name chosen by the caller makes
        // that unlikely.
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.ReadWrite, Share = FileShare.None, Options = FileOptions.SequentialScan | FileOptions.Asynchronous | (OperatingSystem.IsWindows() ? FileOptions.DeleteOnClose : 0) };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        var stream = new FileStream(path, options);
        // Outside Windows the decrypted file is unlinked at once, so only this open handle can reach its bytes.
        try { if (!OperatingSystem.IsWindows()) File.Delete(path); return stream; } catch { stream.Dispose(); throw; }
    }

    /// <summary>
    /// Returns the prepared payload of an operation, or null when it has no state file.
    /// </summary>
    public ManualTransferPreparedPayload? LocalSent(string operationId) { var path = Path.Combine(OutboxPath(operationId), "state.json"); return File.Exists(path) ? Read<ManualTransferPreparedPayload>(path) : null; }
    /// <summary>
    /// Files may grow while the OS copies them; hash the one stable generation
    /// that satisfies the selected inner/wire budgets instead of a path snapshot.
    /// </summary>
    internal static async Task<SourceSnapshot> StageSourceAsync(string sourcePath, string stagedPath, long maxBytes, CancellationToken ct) {
        // Copies the source into a private staging file while hashing it, then reads the source a
        // second time and requires the same length, hash and file stamp. Any difference, or a file
        // larger than maxBytes, fails before the staged copy is used.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        if (maxBytes < 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        ct.ThrowIfCancellationRequested();
        // Length plus last-write and creation times; compared again after each read pass.
        var before = SourceStamp.Read(sourcePath);
        // Example: a 2000-byte file with maxBytes 1000 throws the too-large exception before
        // anything is copied.
        if (before.Length > maxBytes) throw new ManualTransferE2eFileTooLargeException(before.Length, maxBytes);
        var completed = false;
        try {
            using var staged = CreatePrivate(stagedPath);
            using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            using (var source = TransferFileAccess.OpenSequentialRead(sourcePath)) {
                // The open handle's length must equal the stamped length, or the file changed
                // between stat and open.
                ManualTransferE2eProtocol.Require(source.Length == before.Length, "manual_e2e_source_changed");
                var buffer = new byte[65536];
                var length = 0L;
                while (true) {
                    ct.ThrowIfCancellationRequested();
                    var read = await source.ReadAsync(buffer, ct);
                    if (read == 0) break;
                    // Fail before retaining or authenticating a post-scan append. Comparing both left operands against the scanned length avoids overflow on a grown large file.
                    if (read > maxBytes - length || read > before.Length - length) throw SourceChanged();
                    await staged.WriteAsync(buffer.AsMemory(0, read), ct);
                    hash.AppendData(buffer, 0, read);
                    length += read;
                }
                // Stops on a short read or a changed stamp after the copy.
                if (length != before.Length || SourceStamp.Read(sourcePath) != before) throw SourceChanged();
                // GetHashAndReset yields the 32-byte SHA-256 of exactly the bytes written to the
                // staged copy.
                var stagedHash = hash.GetHashAndReset();
                // The staged copy is flushed to disk before verification, so encryption reads
                // durable bytes.
                staged.Flush(true);
                var verifiedLength = 0L;
                using var verification = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                using (var reread = TransferFileAccess.OpenSequentialRead(sourcePath)) {
                    // The second pass starts from a fresh handle and must see the same length.
                    ManualTransferE2eProtocol.Require(reread.Length == length, "manual_e2e_source_changed");
                    int read;
                    while ((read = await reread.ReadAsync(buffer, ct)) != 0) {
                        ct.ThrowIfCancellationRequested();
                        verifiedLength += read;
                        verification.AppendData(buffer, 0, read);
                    }
                    ManualTransferE2eProtocol.Require(verifiedLength == length && SourceStamp.Read(sourcePath) == before, "manual_e2e_source_changed");
                    // Fixed-time comparison of the staged hash with the second-pass hash.
                    ManualTransferE2eProtocol.Require(System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(stagedHash, verification.GetHashAndReset()), "manual_e2e_source_changed");
                }
                // Set only on success, so the finally keeps the staged file; otherwise it deletes
                // it, ignoring IO and permission errors.
                completed = true;
                // The hash is lowercase hex, the form compared with expected hashes and manifests.
                return new SourceSnapshot(length, Convert.ToHexString(stagedHash).ToLowerInvariant());
            }
        } finally { if (!completed) { try { if (File.Exists(stagedPath)) File.Delete(stagedPath); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
    }
    internal sealed record SourceSnapshot(long Length, string Hash);
    /// <summary>
    /// Record equality compares length and both timestamps, so any change among them fails the
    /// stamp checks. A missing file throws FileNotFoundException.
    /// </summary>
    private sealed record SourceStamp(long Length, DateTime LastWriteTimeUtc, DateTime CreationTimeUtc) {
        public static SourceStamp Read(string path) { var info = new FileInfo(path); return info.Exists ? new(info.Length, info.LastWriteTimeUtc, info.CreationTimeUtc) : throw new FileNotFoundException("The source file was not found.", path); }
    }
    /// <summary>
    /// Maps a relay transfer id to the local operation id and admission digest; record equality is
    /// the duplicate check in ObserveSent.
    /// </summary>
    private sealed record SentIndex(string OperationId, string Digest);
    /// <summary>
    /// Written under commits/ by RecordNativeCommitAsync and required by ReceiptAsync.
    /// </summary>
    private sealed record NativeCommit(string Digest);
    /// <summary>
    /// Highest epoch seen for one participant and key set hash.
    /// </summary>
    private sealed record EpochRecord(long Epoch);
    /// <summary>
    /// Stored in the inbox operation file; Identity is transferId:digest.
    /// </summary>
    private sealed record ReplayBinding(string Identity, long RetainUntil);
    /// <summary>
    /// The user-facing text used when the source file changes during staging.
    /// </summary>
    private static IOException SourceChanged() => new("The file changed while preparing the send. Finish saving it, then try again.");
    /// <summary>Records which local operation and admission digest a relay transfer id belongs to; a conflicting reuse is refused.</summary>
    public void ObserveSent(string id, string operationId, string digest, string status, CancellationToken ct) {
        // Only the matching operation + authenticated row may be recorded.
        CheckCurrent(ct);
        // File name is a hash of the validated transfer id.
        var path = Path.Combine(_root, "sent", Name(ManualTransferE2eProtocol.Id(id)) + ".json");
        var record = new SentIndex(ManualTransferE2eProtocol.Id(operationId), digest);
        // A monitor on the per-path semaphore object makes the exists, read and write steps atomic
        // for threads in this process.
        lock (Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1))) {
            // A second call with the same transfer id must name the same operation and digest,
            // otherwise it is reuse.
            if (File.Exists(path)) ManualTransferE2eProtocol.Require(Read<SentIndex>(path) == record, "manual_e2e_transfer_id_reused");
            else AtomicWrite(path, record);
        }
    }
    /// <summary>Return the local authenticated manifest for this device's own transfer, never a relay opaque body.</summary>
    public ManualTransferEncryptedManifest? LocalSentByTransfer(string id, string status, CancellationToken ct) {
        CheckCurrent(ct);
        var path = Path.Combine(_root, "sent", Name(ManualTransferE2eProtocol.Id(id)) + ".json");
        if (!File.Exists(path)) return null;
        // Follows the sent index to the prepared state; null when either is missing.
        var index = Read<SentIndex>(path); var prepared = LocalSent(index.OperationId);
        if (prepared is null) return null;
        // The digest in the prepared state must still equal the one recorded at send time.
        ManualTransferE2eProtocol.Require(prepared.Envelope.Admission.Digest() == index.Digest, "manual_e2e_sent_row_changed");
        return prepared.Logical;
    }

    public ManualTransferLocalProjection? LocalProjectionByTransfer(string id, CancellationToken ct) {
        // Sent rows project the local prepared envelope and manifest; recipient rows project the already-authenticated inbox manifest.
        CheckCurrent(ct); id = ManualTransferE2eProtocol.Id(id);
        var sentPath = Path.Combine(_root, "sent", Name(id) + ".json");
        // Sent rows are checked first; a transfer id found in neither sent nor inbox yields null.
        if (File.Exists(sentPath)) {
            var index = Read<SentIndex>(sentPath); var prepared = LocalSent(index.OperationId);
            // A sent index whose prepared state is gone falls through to the inbox lookup.
            if (prepared is not null) { ManualTransferE2eProtocol.Require(prepared.Envelope.Admission.Digest() == index.Digest, "manual_e2e_sent_row_changed"); return new(prepared.Envelope, prepared.Logical); }
        }
        var inboxPath = InboxPath(id); if (!File.Exists(inboxPath)) return null;
        // An inbox row found under this id's hash must name the same transfer id.
        var received = Read<ManualTransferReceivedPayload>(inboxPath); ManualTransferE2eProtocol.Require(received.TransferId == id, "manual_e2e_transfer_id_reused");
        return new(received.Envelope, received.Logical);
    }
    /// <summary>
    /// Requires the committed file to match the manifest's plaintext length and hash, flushes it to
    /// disk, then writes the commit record ReceiptAsync depends on. A mismatch throws from
    /// ValidateFileAsync.
    /// </summary>
    public async Task RecordNativeCommitAsync(string id, string committedPath, CancellationToken ct) { CheckCurrent(ct); var received = Read<ManualTransferReceivedPayload>(InboxPath(ManualTransferE2eProtocol.Id(id))); await ValidateFileAsync(committedPath, received.Logical.Length, received.Logical.Hash, ct); using (var file = new FileStream(committedPath, FileMode.Open)) file.Flush(true); CheckCurrent(ct); PrivateDirectory(Path.Combine(_root, "commits")); AtomicWrite(Path.Combine(_root, "commits", Name(id) + ".json"), new NativeCommit(received.Envelope.Admission.Digest())); }
    /// <summary>
    /// Returns the stored manifest for a received transfer, or null when no inbox row exists.
    /// </summary>
    public ManualTransferEncryptedManifest? LocalReceived(string id) { var path = InboxPath(id); return File.Exists(path) ? Read<ManualTransferReceivedPayload>(path).Logical : null; }

    /// <summary>
    /// An empty receiver device means a contact offer, unwrapped with the account key set.
    /// Otherwise the device key pair unwraps it and is disposed afterwards.
    /// </summary>
    private TransferContentKey OpenKey(ManualTransferKeyEnvelope envelope, ContactClipboardKeySet local) {
        if (envelope.Admission.Context.ReceiverDevice.Length == 0) return ManualTransferE2eCipher.UnwrapForContact(envelope, local); using var device = _loadDevice(); return ManualTransferE2eCipher.UnwrapForDevice(envelope, device);
    }
    /// <summary>
    /// Returns the trusted key set for a participant. It uses the pin when one exists, and
    /// otherwise the first-use callback when a candidate is given, a callback exists and the mode
    /// is not PinnedOnly. The result must be valid, on this relay and for this participant, or the
    /// call throws.
    /// </summary>
    internal async Task<ContactClipboardPublicKeySet> TrustedAsync(
        string participant, CancellationToken ct,
        ManualTransferRoot? firstSeen = null,
        SenderTrust mode = SenderTrust.PinnedOnly,
        Action<bool>? pinnedBefore = null) {
        // Thrown when no trusted key set can be found, so the user is asked to review the
        // contact's security code.
        const string error = "manual_e2e_review_contact_security_code";
        var id = ManualTransferE2eProtocol.Participant(participant);
        var pinned = await _loadTrusted(id, ct);
        // The callback hears whether a pin existed before any first-use step.
        CheckCurrent(ct); pinnedBefore?.Invoke(pinned is not null);
        if (pinned is null && firstSeen is not null && _firstUse is not null && mode != SenderTrust.PinnedOnly) {
            // The candidate root must belong to the participant being resolved.
            ManualTransferE2eProtocol.Require(ManualTransferE2eProtocol.Participant(firstSeen.ParticipantId) == id, "manual_e2e_trust_scope_invalid");
            // FirstUsePreview admits the newly observed peer's candidate for
            // display only; FirstUsePin durably pins this already verified
            // root. PinnedOnly never consults first use.
            pinned = await _firstUse(id, firstSeen.PublicKeySet(Relay), mode == SenderTrust.FirstUsePin, ct);
            CheckCurrent(ct);
        }
        ManualTransferE2eProtocol.Require(pinned is not null, error);
        // The participant argument must equal the lowercase hyphenated D form of the pinned id, so
        // an uppercase spelling of the same Guid fails the scope check.
        pinned!.Validate(); ManualTransferE2eProtocol.Require(pinned.RelayDomain == Relay && pinned.ParticipantId.ToString("D") == participant, "manual_e2e_trust_scope_invalid"); return pinned;
    }

    /// <summary>
    /// Durably pins an already authenticated sender. It succeeds only if the callback's stored key
    /// set hashes identically to the verified one, and with no callback it fails with the review
    /// code.
    /// </summary>
    private async Task PinFirstUseAsync(string participant, ContactClipboardPublicKeySet verified, CancellationToken ct) {
        var id = ManualTransferE2eProtocol.Participant(participant);
        // The atomic publish path returns its conflict result. A CAS race is
        // accepted only when the winner is exactly this verified material.
        var durable = _firstUse is null ? null : await _firstUse(id, verified, true, ct);
        CheckCurrent(ct);
        // Hashes are compared in fixed time; a different winner of a concurrent pin is refused.
        ManualTransferE2eProtocol.Require(durable is not null && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(durable.Hash(), verified.Hash()), "manual_e2e_review_contact_security_code");
    }

    /// <summary>
    /// Fetches a sender's current root. A relay error that is not row-scoped is rethrown as
    /// row-scoped, so failing to resolve one sender affects only that row.
    /// </summary>
    private async Task<ManualTransferRoot> SenderKeyAsync(ManualTransferControl control, string sender, CancellationToken ct) { try { return await RequestAsync<ManualTransferRoot>(control, HttpMethod.Get, "/manual-transfers/e2e/keys/" + Uri.EscapeDataString(sender), null, ct); } catch (ManualTransferE2eHttpException error) when (!error.RowScoped) { throw new ManualTransferE2eHttpException(error.Status, error.Code, true); } }
    /// <summary>
    /// The local key set must belong to this relay and to this participant's lowercase D-form id.
    /// </summary>
    internal void RequireLocal(ContactClipboardKeySet key) => ManualTransferE2eProtocol.Require(key.RelayDomain == Relay && key.ParticipantId.ToString("D") == Participant, "manual_e2e_local_key_missing");
    /// <summary>
    /// The root must decode as a public key set for this relay and match the trusted set's
    /// participant, key set id and key set hash; a mismatch gives the key_changed review code.
    /// </summary>
    internal void RequireRoot(ManualTransferRoot root, ContactClipboardPublicKeySet trusted) { root.PublicKeySet(Relay); ManualTransferE2eProtocol.Require(root.ParticipantId == trusted.ParticipantId.ToString("D") && root.KeySetId == trusted.KeySetId.ToString("D") && root.KeySetHash == ManualTransferE2eProtocol.Hex(trusted.Hash()), "manual_e2e_key_changed_review_required"); }
    /// <summary>
    /// Sends one relay request through the control, which receives a request factory. Failures are
    /// parsed into a coded HTTP exception, and refusals invalidate the operation verification.
    /// Success bodies are capped at 32768 bytes, lifetime-validated and decoded.
    /// </summary>
    private async Task<T> RequestAsync<T>(ManualTransferControl control, HttpMethod method, string path, object? body, CancellationToken ct){
        // The body is serialized once; the factory builds a fresh request from these bytes each
        // time the control invokes it.
        CheckCurrent(ct); var bytes=body is null?null:JsonSerializer.SerializeToUtf8Bytes(body,ManualTransferE2eProtocol.Json);
        // Operation preparation uses this same metadata control. Send the
        // lifetime scope now; older relays simply ignore
        // the request header and return only their prior negotiated state.
        using var response=await control(()=>{var request=new HttpRequestMessage(method,BaseUrl+path);request.Headers.Add("X-VellaTor-Manual-E2E","1");request.Headers.Add("X-VellaTor-Manual-Lifetime","manual-v1-lifetime-30d7d-v1");if(bytes is not null){request.Content=new ByteArrayContent(bytes);request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");} return request;},ct);
        // Error bodies are parsed only as far as a string error code, refined by reasonCode, plus
        // a tri-state accountScope. A non-JSON body leaves the code null.
        if(!response.IsSuccessStatusCode){
            string? code=null;bool? accountScope=null;
            // When the body has no string error, a backpressure code is derived from the status
            // and body instead.
            try{using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));if(document.RootElement.ValueKind==JsonValueKind.Object&&document.RootElement.TryGetProperty("error",out var value)&&value.ValueKind==JsonValueKind.String){code=value.GetString();if(document.RootElement.TryGetProperty("accountScope",out var scope))accountScope=scope.ValueKind==JsonValueKind.True?true:scope.ValueKind==JsonValueKind.False?false:null;if(document.RootElement.TryGetProperty("reasonCode",out var reason)&&reason.ValueKind==JsonValueKind.String)code=ManualTransferE2eProtocol.RefineCode(code,reason.GetString());}if(code is null)code=ManualTransferE2eHttpException.ReadRelayBackpressureCode(response.StatusCode,document.RootElement);}catch(JsonException){}
            // Exactly one row/device body can enter operation-scoped
            // verification. An already verified or account-scoped operation
            // clears rather than raising one per row. Another KeyChanged in
            // a freshly verified operation is returned unchanged and terminal.
            var verificationRefusal = KeyVerificationRefusal(code)||response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden;
            // Refusals include 401 and 403 as well as the key codes. Invalidating here means the
            // next request re-registers and reloads keys.
            if (verificationRefusal) InvalidateOperationVerification();
            throw new ManualTransferE2eHttpException(response.StatusCode,code,false,accountScope:accountScope);
        }
        // A declared length above the cap fails before reading; the loop below enforces the cap
        // when no length is declared.
        if(response.Content.Headers.ContentLength>32768) throw new ManualTransferE2eException("manual_e2e_metadata_too_large");
        using var stream=await response.Content.ReadAsStreamAsync(ct);using var result=new MemoryStream();var buffer=new byte[4096];int read;
        // Written as a subtraction to avoid overflow: with 32000 bytes held, a further 1000-byte
        // read fails because 32000 exceeds 31768.
        while((read=await stream.ReadAsync(buffer,ct))!=0){ManualTransferE2eProtocol.Require(result.Length<=32768-read,"manual_e2e_metadata_too_large");result.Write(buffer,0,read);}
        // Lifetime validation receives the path without its query, whether lifetimeProfile was
        // requested, and whether an extended registration was sent.
        CheckCurrent(ct);var responseBytes=result.ToArray();ManualTransferLifetimeResponse.Validate(responseBytes,path.Split('?')[0],path.Contains("lifetimeProfile=",StringComparison.Ordinal),body is ManualTransferExtendedRegistration);return ManualTransferE2eProtocol.Decode<T>(responseBytes,32768);
    }

    /// <summary>
    /// Reuse check for a cached prepare: if the source still exists, it is restaged into a
    /// temporary sibling directory and must match the cached length and hash exactly. The temporary
    /// directory is removed in every case.
    /// </summary>
    private async Task ValidateCachedSourceAsync(string sourcePath, string directory, ManualTransferEncryptedManifest logical, CancellationToken ct) {
        // A missing original source leaves the retained prepare intact; the
        // relay decides whether that prepared operation can still resume.
        if (!File.Exists(sourcePath)) return;
        var maxBytes = MaximumPlainBytesForRelay();
        // A random suffix keeps concurrent checks apart; the name has no .preparing- infix, so the
        // sweepers do not touch it.
        var validationDirectory = directory + ".source-check-" + Guid.NewGuid().ToString("N");
        PrivateDirectory(validationDirectory); try {
            // Staging reuses the same limit and stability checks as a fresh prepare.
            var changed = await StageSourceAsync(sourcePath, Path.Combine(validationDirectory, "source"), maxBytes, ct);
            // Convergent prepare: only a byte-identical source reuses the existing operation, with no second signing/encrypt.
            ManualTransferE2eProtocol.Require(changed.Length == logical.Length && string.Equals(changed.Hash, logical.Hash, StringComparison.Ordinal), "manual_e2e_prepared_operation_changed_or_expired");
        } finally { if (Directory.Exists(validationDirectory)) Directory.Delete(validationDirectory,true); }
    }
    /// <summary>
    /// Plaintext cap: the relay upload cap minus 65536 bytes of envelope room, floored at 0 and
    /// capped at 1073741824. A 104857600-byte relay cap gives 104792064; a cap below 65536 gives 0.
    /// </summary>
    private long MaximumPlainBytesForRelay() => Math.Min(1073741824L, Math.Max(0, RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer(BaseUrl) - 65536L));
    /// <summary>
    /// The cached admission must verify under the given sender root and match binding hash, wire
    /// path, relay, sender, unexpired time, sender epoch, receiver hash, epoch, key revision and
    /// receiver key hash; any mismatch is changed_or_expired.
    /// </summary>
    private void ValidatePrepared(ManualTransferPreparedPayload cached, string binding, string directory, ManualTransferRoot sender, ManualTransferRoot recipient, byte[] receiverPublic, long keyRevision, long now) { cached.Envelope.ValidateManifest(); cached.Envelope.Admission.Verify(sender.PublicKeySet(Relay)); var context=cached.Envelope.Admission.Context; ManualTransferE2eProtocol.Require(cached.BindingHash==binding&&cached.WirePath==Path.Combine(directory,"ciphertext")&&context.Relay==Relay&&context.SenderAccount==Participant&&context.ExpiresAt>now&&context.SenderEpoch==sender.Epoch&&context.ReceiverKeyHash==recipient.KeySetHash&&context.ReceiverEpoch==recipient.Epoch&&context.ReceiverKeyRevision==keyRevision&&context.ReceiverPublicHash==ManualTransferE2eProtocol.Hex(System.Security.Cryptography.SHA256.HashData(receiverPublic)), "manual_e2e_prepared_operation_changed_or_expired"); }
    /// <summary>
    /// Binding hash over a domain-tagged encoding of scope and operation inputs. A null note
    /// encodes differently from an empty one, and the index is encoded as index+1 so -1 becomes 0.
    /// Path helpers hash identifiers into file names.
    /// </summary>
    private string BindingHash(string op,string name,string device,string contact,string? note,string? batch,int index)=>ManualTransferE2eProtocol.Hex(System.Security.Cryptography.SHA256.HashData(ManualTransferE2eProtocol.Encode("local-binding",ContactClipboardCanonical.Text(Relay),ContactClipboardCanonical.Text(Participant),ContactClipboardCanonical.Text(DeviceId),ContactClipboardCanonical.Text(op),ContactClipboardCanonical.Text(name),ContactClipboardCanonical.Text(device),ContactClipboardCanonical.Text(contact),ContactClipboardCanonical.U32(note is null?0u:1u),ContactClipboardCanonical.Text(note??""),ContactClipboardCanonical.Text(batch!),ContactClipboardCanonical.U32(checked((uint)(index+1)))))); private string OutboxPath(string op)=>Path.Combine(_root,"outbox",Name(ManualTransferE2eProtocol.Id(op))); private string InboxPath(string id)=>Path.Combine(_root,"inbox",Name(ManualTransferE2eProtocol.Id(id))+".json"); private string OperationPath(string sender,string operation)=>Path.Combine(_root,"inbox","op-"+Name(sender+":"+operation)+".json"); private static string Name(string text)=>ManualTransferE2eProtocol.Hex(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Stores the highest epoch seen per participant and key set hash. A lower epoch throws
    /// rollback, an equal one writes nothing, and a higher one replaces the record.
    /// </summary>
    internal void ObserveEpoch(ManualTransferRoot root) { // Durable sender-key supremum: relay replacement/restore cannot roll one device generation back. A per-path monitor makes the read/compare/write sequence atomic for concurrent tasks in this process.
        PrivateDirectory(Path.Combine(_root,"epochs")); var path=Path.Combine(_root,"epochs",Name(root.ParticipantId+":"+root.KeySetHash)+".json"); lock(Gates.GetOrAdd(path,_=>new SemaphoreSlim(1,1))){var observed=File.Exists(path)?Read<EpochRecord>(path).Epoch:0; ManualTransferE2eProtocol.Require(root.Epoch>=observed,"manual_e2e_key_epoch_rollback"); if(root.Epoch>observed) AtomicWrite(path,new EpochRecord(root.Epoch));}}
    /// <summary>
    /// Public entry to both sweepers, run after a session check.
    /// </summary>
    public async Task SweepExpiredBatchPayloadsAsync(CancellationToken ct) { CheckCurrent(ct); SweepExpiredLocal(DateTimeOffset.UtcNow.ToUnixTimeSeconds()); await SweepInterruptedPreparesAsync(ct); }
    /// <summary>
    /// Removes leftover staged sources and expired ciphertext from finished outbox operations. Each
    /// operation is skipped when its gate or lock is busy, and state.json is kept.
    /// </summary>
    private void SweepExpiredLocal(long now) { // Janitor; deletes only expired retained operation ciphertext after its relay expiry.
        // No outbox means nothing has been prepared yet in this scope.
        var root=Path.Combine(_root,"outbox"); if(!Directory.Exists(root))return;
        foreach(var directory in Directory.EnumerateDirectories(root)){
            // In-progress or abandoned prepares are left to SweepInterruptedPreparesAsync.
            if(Path.GetFileName(directory).Contains(".preparing-",StringComparison.Ordinal))continue;
            // Busy safe: never block the sweeper on a send's exclusive
            // directory; a later pass retires it.
            var gate=Gates.GetOrAdd(directory,static _=>new SemaphoreSlim(1,1));
            // continue inside the try still runs the finally, so the gate is released.
            if(!gate.Wait(0))continue;
            try{
                var lease=ManualTransferBatchStorage.TryLock(directory+".lock");
                if(lease is null)continue;
                try{
                    var path=Path.Combine(directory,"state.json"); if(!File.Exists(path))continue; var cached=Read<ManualTransferPreparedPayload>(path);
                    // A session change ends the whole sweep with an exception.
                    CheckCurrent(CancellationToken.None);
                    var retained=Path.Combine(directory,"source"); if(File.Exists(retained))File.Delete(retained);
                    // Deletes ciphertext only when no active batch marker exists and expiry passed
                    // more than 300 seconds ago. With ExpiresAt 1000, now 1300 keeps it and now
                    // 1301 deletes it.
                    if(!BatchReferenced(directory)&&cached.Envelope.Admission.Context.ExpiresAt<now-300&&File.Exists(Path.Combine(directory,"ciphertext")))File.Delete(Path.Combine(directory,"ciphertext"));
                }finally{lease.Dispose();}
            }finally{gate.Release();}
        }
    }
    /// <summary>
    /// Durably releases only prepare/rollback ciphertext locations whose
    /// original generation died before it could publish its next-step marker.
    /// The owning operation is normally serialized behind its own mutation
    /// lock; a held lock means that live or already-ready generation keeps it.
    /// </summary>
    private Task SweepInterruptedPreparesAsync(CancellationToken ct) {
        var root = Path.Combine(_root, "outbox"); if (!Directory.Exists(root)) return Task.CompletedTask;
        // Collects the operation token before each .preparing- infix, with duplicates removed, so
        // each operation's leftovers are handled once.
        foreach (var operationToken in Directory.EnumerateDirectories(root).Select(Path.GetFileName).Where((name) => name is not null && name.Contains(".preparing-", StringComparison.Ordinal)).Select((name) => name![..name.IndexOf(".preparing-", StringComparison.Ordinal)]).Distinct(StringComparer.Ordinal).ToArray()) {
            // The token names the operation directory whose gate and lock are used.
            var directory = Path.Combine(root, operationToken);
            var gate = Gates.GetOrAdd(directory, _ => new SemaphoreSlim(1, 1));
            // Blocking here would starve verifier sessions queued behind this
            // sweeper descriptor; retried passes sweep.
            if (!gate.Wait(0)) continue;
            try {
                // A prepare creates its .preparing- directory only while holding this lock, so a
                // free lock means any leftover belongs to a prepare that ended without cleanup.
                using var lease = ManualTransferBatchStorage.TryLock(directory + ".lock");
                if (lease is null) continue;
                CheckCurrent(ct);
                // Deletes every leftover preparing directory for this operation recursively.
                foreach (var preparing in Directory.EnumerateDirectories(root, operationToken + ".preparing-*")) Directory.Delete(preparing, true);
            } finally { gate.Release(); }
        }
        // The work is synchronous; the task is already complete when returned.
        return Task.CompletedTask;
    }
    /// <summary>
    /// Read rejects a missing file or one over 65536 bytes. Private directories and files get
    /// owner-only permissions outside Windows. AtomicWrite writes and flushes a temp file and then
    /// replaces the target in one move, deleting the temp file if anything fails.
    /// </summary>
    private static T Read<T>(string path)=>File.Exists(path)&&new FileInfo(path).Length<=65536?ManualTransferE2eProtocol.Decode<T>(File.ReadAllBytes(path),65536):throw new ManualTransferE2eException("manual_e2e_local_state_unavailable"); private static void PrivateDirectory(string path){Directory.CreateDirectory(path);if(!OperatingSystem.IsWindows())File.SetUnixFileMode(path,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);} private static FileStream CreatePrivate(string path){var options=new FileStreamOptions{Mode=FileMode.CreateNew,Access=FileAccess.ReadWrite,Share=FileShare.None,Options=FileOptions.SequentialScan|FileOptions.Asynchronous};if(!OperatingSystem.IsWindows())options.UnixCreateMode=UnixFileMode.UserRead|UnixFileMode.UserWrite;return new FileStream(path,options);} private static void AtomicWrite<T>(string path,T value){PrivateDirectory(Path.GetDirectoryName(path)!);var temp=path+".tmp-"+Guid.NewGuid().ToString("N");try{using(var stream=CreatePrivate(temp)){var bytes=JsonSerializer.SerializeToUtf8Bytes(value,ManualTransferE2eProtocol.Json);stream.Write(bytes);stream.Flush(true);}File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
    /// <summary>
    /// Exclusive open of the lock file with no sharing acts as the lock, retried every 100 ms on
    /// IOException until it succeeds or is cancelled. The lock file itself is kept after release.
    /// </summary>
    private static async Task<FileStream> AcquireFileLockAsync(string path,CancellationToken ct){while(true){ct.ThrowIfCancellationRequested();try{var options=new FileStreamOptions{Mode=FileMode.OpenOrCreate,Access=FileAccess.ReadWrite,Share=FileShare.None};if(!OperatingSystem.IsWindows())options.UnixCreateMode=UnixFileMode.UserRead|UnixFileMode.UserWrite;return new FileStream(path,options);}catch(IOException){await Task.Delay(100,ct);}}}
    /// <summary>
    /// Hashes the whole file with SHA-256; a length or lowercase hex hash mismatch throws
    /// staged_ciphertext_changed for both ciphertext and committed plaintext checks.
    /// </summary>
    public static async Task ValidateFileAsync(string path,long length,string hash,CancellationToken ct){using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);ManualTransferE2eProtocol.Require(stream.Length==length&&ManualTransferE2eProtocol.Hex(await System.Security.Cryptography.SHA256.HashDataAsync(stream,ct))==hash,"manual_e2e_staged_ciphertext_changed");}
}

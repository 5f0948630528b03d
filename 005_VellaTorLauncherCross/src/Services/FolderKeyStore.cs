using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Holds the folder, clipboard, account and device keys in one secure store. Every account-key
/// read, create or store first runs the pending reset clear for that account and refuses when it
/// cannot finish, so a key that a reset pledged to delete is never handed out again.
/// </summary>
internal sealed class FolderKeyStore
{
    private const string ClipboardKeyName = "clipboard-key";
    private const string LegacyClaimSuffix = ".claimed-account";
    private static readonly object FolderCreateGate = new();
    /// <summary>
    /// Static locks serialize the work across every instance in the process, not just within one.
    /// </summary>
    private static readonly object DeviceKeyPairGate = new();
    private static readonly object DeferredResetClearGate = new();
    private static readonly HashSet<string> StuckDeferredResetSlots =
        new(StringComparer.Ordinal);

    private readonly ISecureTokenStore _store;
    private readonly Action<string, string, string> _captureNotice;
    private bool _deviceKeyCorruptionReported;
    /// <summary>
    /// The denied note sits beside the pending record with a "-denied" suffix. With no pending path
    /// configured, there is no note, and nothing counts as denied.
    /// </summary>
    private string? ResetDeniedPath =>
        string.IsNullOrWhiteSpace(_resetPendingPath) ? null : _resetPendingPath + "-denied";
    private readonly string? _legacyOwnerRecordPath;
    private readonly string? _resetPendingPath;
    private readonly object _legacyAccountKeyMigrationGate = new();
    internal const string DeviceKeyPairName = "device-e2e-keypair";
    private string? _deviceKeyPairPrivateKeyBase64;
    private long _deviceKeyPairBackendGeneration = -1;
    private string? _deviceKeyPairScope;
    private int _unreadableDeniedReported;

    /// Other accounts' deferred clears are retried no more often than this.
    private long _otherDeferredResetRetryAfterTicks;

    private int _unreadablePendingReported;

    /// <summary>
    ///     Longest a DeferredResetClearGate acquisition may block its caller
    ///     for the *current* account only (other accounts always try
    ///     immediately and then defer). At 750 ms the wait blocked the
    ///     switch handler's continuation long enough to delay the
    ///     post-switch startup handshake -- the observed 6 s
    ///     switch-to-connect latency. Small positive: the only contender is
    ///     another operation holding the gate for at most one
    ///     PatchKeySlot round-trip, after which the clear is guaranteed to
    ///     proceed -- the key follows its account within this very call,
    ///     with no timer and no later trigger needed (invariant 21
    ///     preserved). Sole contender is the macOS retry path, which runs
    ///     outside any spine lock.
    /// </summary>
    internal const int DeferredResetClearGateWaitMs = 250;

    /// <summary>
    ///     Whether the current thread is the UI thread. A sync pass that
    ///     runs on the UI thread (automation SetAccount drives the handler
    ///     directly on it) must never queue-wait behind another operation
    ///     holding the gate for seconds -- its reset check may be the only
    ///     trigger of the key's clear, so deferring it would orphan the
    ///     key. On the UI thread the deferred check is therefore skipped
    ///     rather than waited on; background threads keep the bounded
    ///     queue-wait so a concurrent clear is guaranteed to see the
    ///     check's pin. Static member so tests can override the
    ///     thread verdict; internal so harnesses can reach the pin.
    /// </summary>
    // Production reads the Avalonia dispatcher (the UI thread of any window);
    // the try/catch covers a probe running before/without a dispatcher, where
    // the thin headless harness pins its own probe.
    internal static Func<bool>? UiThreadProbeForTests;

    /// <summary>
    ///     UI-thread deferred reset clear is paid off the UI thread, one
    ///     in flight at a time (the entire blocked-UI phase of a clipboard
    ///     switch was this clear pipeline). A failed attempt opens this
    ///     backoff window so a store answering fast-but-wrongly cannot spin
    ///     a busy loop of retries on every status sync.
    /// </summary>
    private int _uiClearInFlight;
    private long _uiClearBackoffUntilTicks;

    /// <summary>
    ///     Backoff window after a failed UI-thread background clear. Only a
    ///     store that answers quickly while still reporting failure ever
    ///     reaches it -- a store that blocks is bounded by its own backend
    ///     timeout on the background thread instead.
    /// </summary>
    internal const int UiClearBackoffMs = 5000;

    public FolderKeyStore(
        ISecureTokenStore store,
        Action<string, string, string>? captureNotice = null,
        string? legacyOwnerRecordPath = null,
        string? resetPendingPath = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        _legacyOwnerRecordPath = legacyOwnerRecordPath;
        _resetPendingPath = resetPendingPath;
        _captureNotice = captureNotice
            ?? ((message, category, fingerprint) => Telemetry.CaptureNotice(message, category, fingerprint));
    }

    internal bool HasVerifiedRecipientLane
    {
        get
        {
            IMacRecipientCustody? custody = _store as IMacRecipientCustody;
            return custody != null && custody.HasVerifiedRecipientLane;
        }
    }

    internal bool IsAccountRecipientPending(string accountId, string serverUrl, string deviceId, int version)
    {
        IMacRecipientCustody? custody = _store as IMacRecipientCustody;
        return custody != null
            && custody.IsRecipientPending(accountId, serverUrl, deviceId, AccountKeyName(accountId, version));
    }

    internal bool IsFolderRecipientPending(string accountId, string serverUrl, string deviceId, string folderId)
    {
        IMacRecipientCustody? custody = _store as IMacRecipientCustody;
        return custody != null
            && custody.IsRecipientPending(accountId, serverUrl, deviceId, FolderKeyName(folderId));
    }

    internal bool ImportAccountRecipient(
        string accountId,
        string serverUrl,
        string deviceId,
        ClipboardSyncService.AccountKeyEnvelopeImport envelope)
    {
        IMacRecipientCustody? custody = _store as IMacRecipientCustody;
        return custody != null
            && custody.ImportRecipient(
                accountId,
                serverUrl,
                deviceId,
                new MacRecipientEnvelope(
                    AccountKeyName(accountId, envelope.KeyVersion),
                    envelope.KeyVersion,
                    envelope.EphemeralPublicKey,
                    envelope.Ciphertext,
                    envelope.Nonce,
                    envelope.EnvelopeFingerprint,
                    envelope.RecipientPublicKeyFingerprint,
                    envelope.RecipientPublicKeyRevision));
    }

    internal bool ImportFolderRecipient(
        string accountId,
        string serverUrl,
        string deviceId,
        string folderId,
        int version,
        string ephemeral,
        string ciphertext,
        string nonce,
        string envelopeFingerprint)
    {
        IMacRecipientCustody? custody = _store as IMacRecipientCustody;
        return custody != null
            && custody.ImportRecipient(
                accountId,
                serverUrl,
                deviceId,
                new MacRecipientEnvelope(
                    FolderKeyName(folderId),
                    version,
                    ephemeral,
                    ciphertext,
                    nonce,
                    envelopeFingerprint,
                    null,
                    0L));
    }

    public static FolderKeyStore Create()
    {
        return new FolderKeyStore(
            SecureTokenStore.Create(),
            null,
            LegacyAccountKeyOwnerRecord.DefaultPath,
            AccountKeyResetPendingRecord.DefaultPath);
    }

    private static string FolderCreateIntentName(string accountId, string serverUrl, string requestId)
    {
        // The values are serialized as a JSON array before hashing, so field boundaries stay
        // unambiguous. For example ("a","b.c") and ("a.b","c") produce different hashes.
        string identity = JsonSerializer.Serialize(new[] { accountId, serverUrl, requestId });
        return "folder-create-intent."
            + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
    }

    internal MacFreshFolderOperation CreateFreshFolderOperation(
        string accountId,
        string serverUrl,
        string? requestId = null)
    {
        if (HasVerifiedRecipientLane)
        {
            IMacFreshFolderCustody? custody = _store as IMacFreshFolderCustody;
            SecureStoreRead<string> created = custody != null
                ? custody.CreateFreshFolderOperation(accountId, serverUrl, requestId)
                : SecureStoreRead<string>.Unavailable();
            MacFreshFolderOperation? operation =
                JsonSerializer.Deserialize<MacFreshFolderOperation>(Require(created));
            if (operation == null)
            {
                throw new SecureStoreException(SecureStoreState.Corrupt);
            }
            // A malformed key throws here instead of being handed out.
            FolderKey.FromBase64(operation.Key);
            return operation;
        }

        // Without a verified recipient lane, the folder id and its key are allocated locally under
        // a process-wide lock.
        lock (FolderCreateGate)
        {
            if (requestId == null)
            {
                string folderId = Guid.NewGuid().ToString("N");
                return new MacFreshFolderOperation(folderId, GetOrCreateFolderKey(folderId).ToBase64(), false);
            }

            ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
            ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
            string intentName = FolderCreateIntentName(accountId, serverUrl, requestId);
            string? allocatedId = null;
            // The intent secret makes a requestId idempotent. A retry with the same account,
            // server and request reads back the same folder id instead of allocating a second
            // folder.
            SecureStoreRead<string> intentRead = _store.CreateSecret(intentName, () =>
            {
                allocatedId = Guid.NewGuid().ToString("N");
                GetOrCreateFolderKey(allocatedId);
                return JsonSerializer.Serialize(
                    new FolderCreateIntent(accountId, serverUrl, requestId, allocatedId));
            });
            // The intent was not stored, yet a key was created for it. That key is deleted only
            // when the store confirms the intent is absent.
            if (intentRead.State != SecureStoreState.Found
                && allocatedId != null
                && _store.ReadSecretState(intentName).State == SecureStoreState.NotFound)
            {
                // The intent never landed: drop the key created for it.
                ClearFolderKey(allocatedId);
            }

            FolderCreateIntent? intent = JsonSerializer.Deserialize<FolderCreateIntent>(Require(intentRead));
            if (intent == null
                || intent.AccountId != accountId
                || intent.ServerUrl != serverUrl
                || intent.RequestId != requestId
                || !Guid.TryParseExact(intent.FolderId, "N", out _))
            {
                throw new SecureStoreException(SecureStoreState.Corrupt);
            }

            FolderKey key = Require(ReadFolderKey(intent.FolderId));
            // Another caller's intent won, so the key allocated here is an orphan and is dropped.
            // The flag on the return value is true only when this call's own allocation was used.
            if (allocatedId != null && allocatedId != intent.FolderId)
            {
                ClearFolderKey(allocatedId);
            }
            return new MacFreshFolderOperation(intent.FolderId, key.ToBase64(), allocatedId != intent.FolderId);
        }
    }

    internal bool CompleteFreshFolderOperation(string accountId, string serverUrl, string requestId, string folderId)
    {
        if (HasVerifiedRecipientLane)
        {
            IMacFreshFolderCustody? custody = _store as IMacFreshFolderCustody;
            return custody != null
                && custody.CompleteFreshFolderOperation(accountId, serverUrl, requestId, folderId);
        }

        lock (FolderCreateGate)
        {
            string intentName = FolderCreateIntentName(accountId, serverUrl, requestId);
            SecureStoreRead<string> state = _store.ReadSecretState(intentName);
            // An intent that is already absent counts as completed, so repeated completions
            // succeed.
            if (state.State == SecureStoreState.NotFound)
            {
                return true;
            }
            if (state.State != SecureStoreState.Found)
            {
                return false;
            }
            FolderCreateIntent? intent = JsonSerializer.Deserialize<FolderCreateIntent>(state.Value!);
            // The intent is cleared only if every field matches, so completing with the wrong
            // folder id leaves the intent in place.
            return intent != null
                && intent.AccountId == accountId
                && intent.ServerUrl == serverUrl
                && intent.RequestId == requestId
                && intent.FolderId == folderId
                && ClearNamedSecret(intentName);
        }
    }

    public bool IsSecureStoreAvailable => _store.IsAvailable;

    public SecureTokenBackendState SecureStoreBackendState => _store.BackendState;

    private static string FolderKeyName(string folderId)
    {
        return "folder-key." + folderId;
    }

    /// <summary>
    /// A folder id that can name a protected key slot: non-blank, already trimmed, at most 128
    /// characters of letters, digits, '-', '_' and '.', and not a dot path segment.
    /// </summary>
    internal static bool ValidFolderId(string? folderId)
    {
        if (string.IsNullOrEmpty(folderId) || folderId.Length > 128 || folderId is "." or "..")
        {
            return false;
        }
        foreach (char c in folderId)
        {
            if (!(char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.'))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The ids of every folder this store holds a key slot for, read from the protected store's
    /// own inventory. An inventory that cannot be read throws: a missing answer is no authority
    /// to report that no folder keys are held.
    /// </summary>
    internal IReadOnlyList<string> ReadAuthoritativeFolderIds()
    {
        SecureStoreRead<IReadOnlyList<string>> enumerated = _store.EnumerateSecretNames();
        if (enumerated.State != SecureStoreState.Found && enumerated.State != SecureStoreState.NotFound)
        {
            throw new SecureStoreException(enumerated.State);
        }
        const string prefix = "folder-key.";
        return (enumerated.Value ?? Array.Empty<string>())
            .Where(name => name.StartsWith(prefix, StringComparison.Ordinal))
            .Select(name => name[prefix.Length..])
            .Where(ValidFolderId)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    public SecureStoreRead<FolderKey> ReadFolderKey(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return SecureStoreRead<FolderKey>.NotFound();
        }
        return ParseRead(_store.ReadSecretState(FolderKeyName(folderId)), FolderKey.FromBase64);
    }

    public FolderKey? TryGetFolderKey(string folderId)
    {
        return ReadFolderKey(folderId).Value;
    }

    public FolderKey GetOrCreateFolderKey(string folderId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderId);
        SecureStoreRead<string> state = _store.CreateSecret(
            FolderKeyName(folderId),
            () => FolderKey.Generate().ToBase64());
        return Require(ParseRead(state, FolderKey.FromBase64));
    }

    public void StoreFolderKey(string folderId, FolderKey key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderId);
        ArgumentNullException.ThrowIfNull(key);
        PersistOrThrow(FolderKeyName(folderId), key.ToBase64());
    }

    public bool ClearFolderKey(string folderId)
    {
        SecureStoreRead<FolderKey> state = ReadFolderKey(folderId);
        if (state.State == SecureStoreState.NotFound)
        {
            return true;
        }
        // A clear succeeds only when a follow-up read confirms NotFound. An Unavailable or Corrupt
        // read fails without attempting to delete.
        if (state.State != SecureStoreState.Found || !_store.ClearSecret(FolderKeyName(folderId)))
        {
            return false;
        }
        return ReadFolderKey(folderId).State == SecureStoreState.NotFound;
    }

    public bool ClearClipboardKey()
    {
        SecureStoreRead<FolderKey> state = ReadClipboardKey();
        if (state.State == SecureStoreState.NotFound)
        {
            return true;
        }
        if (state.State != SecureStoreState.Found || !_store.ClearSecret(ClipboardKeyName))
        {
            return false;
        }
        return ReadClipboardKey().State == SecureStoreState.NotFound;
    }

    public bool ClearAllAccountContentKeys(IReadOnlyCollection<string>? currentFolderIds = null)
    {
        SecureStoreRead<IReadOnlyList<string>> enumerated = _store.EnumerateSecretNames();
        if (enumerated.IsFailure)
        {
            return false;
        }

        // The clipboard key and the given folder ids are always targeted, even when enumeration
        // does not list them.
        HashSet<string> names = new(StringComparer.Ordinal) { ClipboardKeyName };
        if (currentFolderIds != null)
        {
            foreach (string folderId in currentFolderIds)
            {
                if (!string.IsNullOrWhiteSpace(folderId))
                {
                    names.Add(FolderKeyName(folderId.Trim()));
                }
            }
        }
        foreach (string name in enumerated.Value ?? Array.Empty<string>())
        {
            if (IsAccountContentSlot(name))
            {
                names.Add(name);
            }
        }
        foreach (string name in names)
        {
            // The clear stops at the first slot that cannot be verified as deleted. Slots already
            // cleared stay cleared.
            if (!ClearNamedSecret(name))
            {
                return false;
            }
        }
        return true;
    }

    public SecureStoreRead<FolderKey> ReadClipboardKey()
    {
        return ParseRead(_store.ReadSecretState(ClipboardKeyName), FolderKey.FromBase64);
    }

    public FolderKey? TryGetClipboardKey()
    {
        return ReadClipboardKey().Value;
    }

    public FolderKey GetOrCreateClipboardKey()
    {
        SecureStoreRead<string> state = _store.CreateSecret(
            ClipboardKeyName,
            () => FolderKey.Generate().ToBase64());
        return Require(ParseRead(state, FolderKey.FromBase64));
    }

    public void StoreClipboardKey(FolderKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        PersistOrThrow(ClipboardKeyName, key.ToBase64());
    }

    internal long SecureStoreBackendGeneration => _store.BackendGeneration;

    private static string AccountKeyName(string accountId, int keyVersion)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // The account id is trimmed before hashing, so " a " and "a" map to the same slot. The
        // slot name contains the hash rather than the raw id.
        string hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(accountId.Trim()))).ToLowerInvariant();
        return $"account-key.{hash}.v{keyVersion}";
    }

    private static string LegacyAccountKeyName(int keyVersion)
    {
        return $"account-key.v{keyVersion}";
    }

    public DeviceKeyPair GetOrCreateDeviceKeyPair()
    {
        lock (DeviceKeyPairGate)
        {
            // Up to three attempts are made. A retry happens when the scope or backend generation
            // changes during the call. If all three attempts change, the method throws
            // Unavailable.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                long generation = _store.BackendGeneration;
                string? scope = _store.DeviceIdentityScope;
                // The cache holds only for the same backend generation and identity scope. A
                // change in either drops the cached key and forces a fresh read.
                if (_deviceKeyPairBackendGeneration != generation
                    || !string.Equals(_deviceKeyPairScope, scope, StringComparison.Ordinal))
                {
                    _deviceKeyPairPrivateKeyBase64 = null;
                    _deviceKeyPairBackendGeneration = generation;
                    _deviceKeyPairScope = scope;
                }
                else if (!string.IsNullOrWhiteSpace(_deviceKeyPairPrivateKeyBase64))
                {
                    DeviceKeyPair cached = DeviceKeyPair.FromPrivateKeyBase64(_deviceKeyPairPrivateKeyBase64);
                    // A cached key is returned only if the backend is still on the same generation
                    // and still available. Otherwise the copy is disposed and the method throws,
                    // instead of handing out a stale identity.
                    if (_store.BackendGeneration == generation && _store.IsAvailable)
                    {
                        return cached;
                    }
                    cached.Dispose();
                    _deviceKeyPairPrivateKeyBase64 = null;
                    throw new SecureStoreException(SecureStoreState.Unavailable);
                }

                SecureStoreRead<string> before = _store.ReadSecretState(DeviceKeyPairName);
                (SecureStoreRead<string> created, string? createdScope) = _store.CreateScopedSecret(
                    DeviceKeyPairName,
                    () =>
                    {
                        using DeviceKeyPair fresh = DeviceKeyPair.Generate();
                        return fresh.ExportPrivateKeyBase64();
                    });
                // The scope returned by CreateScopedSecret must equal the scope read before the
                // call. A mismatch means the key belongs to another identity scope.
                if (!string.Equals(createdScope, scope, StringComparison.Ordinal))
                {
                    // The identity scope moved under the call: forget the cache and retry.
                    _deviceKeyPairPrivateKeyBase64 = null;
                    _deviceKeyPairScope = null;
                    _deviceKeyPairBackendGeneration = long.MinValue;
                    continue;
                }

                SecureStoreRead<DeviceKeyPair> parsed = ParseRead(created, DeviceKeyPair.FromPrivateKeyBase64);
                if (parsed.State != SecureStoreState.Found)
                {
                    // A corrupt device key is kept and never replaced automatically. The notice is
                    // sent once, until a later successful read clears the flag.
                    if (parsed.State == SecureStoreState.Corrupt && !_deviceKeyCorruptionReported)
                    {
                        _deviceKeyCorruptionReported = true;
                        _captureNotice(
                            "corrupt E2E device key preserved; automatic identity replacement blocked",
                            "launcher",
                            "e2e-device-key-corrupt-preserved");
                    }
                    throw new SecureStoreException(parsed.State);
                }
                _deviceKeyCorruptionReported = false;

                // If the generation moved after the create, the key may come from the previous
                // backend, so it is disposed and the loop retries.
                if (_store.BackendGeneration != generation)
                {
                    parsed.Value!.Dispose();
                    _deviceKeyPairPrivateKeyBase64 = null;
                    _deviceKeyPairBackendGeneration = _store.BackendGeneration;
                    continue;
                }

                _deviceKeyPairPrivateKeyBase64 = parsed.Value!.ExportPrivateKeyBase64();
                _deviceKeyPairBackendGeneration = generation;
                // The slot was absent before this call, so the key was newly created here.
                if (before.State == SecureStoreState.NotFound
                    && _store.BackendState == SecureTokenBackendState.RecoveryBackend)
                {
                    Telemetry.CaptureNotice(
                        "A replacement E2E device identity was created inside the content-bound macOS Keychain recovery namespace; clipboard stays pending until its current account-key envelope is acknowledged.",
                        "launcher",
                        "e2e-device-identity-keychain-recovery-created");
                }
                return parsed.Value;
            }
            throw new SecureStoreException(SecureStoreState.Unavailable);
        }
    }

    public bool HasDeviceKeyPair()
    {
        lock (DeviceKeyPairGate)
        {
            long generation = _store.BackendGeneration;
            string? scope = _store.DeviceIdentityScope;
            if (_deviceKeyPairBackendGeneration != generation
                || !string.Equals(_deviceKeyPairScope, scope, StringComparison.Ordinal))
            {
                _deviceKeyPairPrivateKeyBase64 = null;
                _deviceKeyPairBackendGeneration = generation;
                _deviceKeyPairScope = scope;
            }
            else if (!string.IsNullOrWhiteSpace(_deviceKeyPairPrivateKeyBase64))
            {
                return true;
            }

            SecureStoreRead<DeviceKeyPair> read = ParseRead(
                _store.ReadSecretState(DeviceKeyPairName),
                DeviceKeyPair.FromPrivateKeyBase64);
            read.Value?.Dispose();
            // Found counts only if the generation did not move during the read.
            return _store.BackendGeneration == generation && read.State == SecureStoreState.Found;
        }
    }

    public AccountKey? TryGetAccountKey(string accountId, int keyVersion)
    {
        if (string.IsNullOrWhiteSpace(accountId) || keyVersion < 0)
        {
            return null;
        }
        return ReadAccountKey(accountId, keyVersion).Value;
    }

    public SecureStoreRead<AccountKey> ReadAccountKey(string accountId, int keyVersion)
    {
        if (string.IsNullOrWhiteSpace(accountId) || keyVersion < 0)
        {
            return SecureStoreRead<AccountKey>.NotFound();
        }
        if (!DeferredResetClearAllows(accountId))
        {
            return SecureStoreRead<AccountKey>.Unavailable();
        }

        string name = AccountKeyName(accountId, keyVersion);
        SecureStoreRead<string> state = _store.ReadSecretState(name);
        if (state.State == SecureStoreState.Found)
        {
            bool? denied = DeniedValue(name, state.Value);
            // A null result means the denied note could not be read, and the read is refused. A
            // true result means the value is tombstoned, and it reads as absent so a new key may
            // replace it.
            if (denied != false)
            {
                // A tombstoned value reads as absent; an unreadable note refuses the read.
                return denied.HasValue
                    ? SecureStoreRead<AccountKey>.NotFound()
                    : SecureStoreRead<AccountKey>.Unavailable();
            }
        }
        return ParseRead(state, AccountKey.FromBase64);
    }

    private static string DeniedValueDigest(string name, string value)
    {
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(name + "\n" + value.Trim()))).ToLowerInvariant();
    }

    private bool? DeniedValue(string name, string? value)
    {
        string? deniedPath = ResetDeniedPath;
        // With no reset path configured, or a blank value, nothing can be tombstoned, so the value
        // counts as not denied.
        if (deniedPath == null || string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        IReadOnlyList<string>? denied = AccountKeyResetPendingRecord.ReadAt(deniedPath);
        if (denied == null)
        {
            if (Interlocked.Exchange(ref _unreadableDeniedReported, 1) == 0)
            {
                _captureNotice(
                    "account key reset denied note could not be read; the key read is refused until it can",
                    "account-teardown",
                    "account-key-reset-denied-unreadable");
            }
            return null;
        }
        // The digest covers the slot name together with the trimmed value. The same key bytes
        // stored under another slot therefore do not match this tombstone.
        return denied.Contains(DeniedValueDigest(name, value), StringComparer.Ordinal);
    }

    private bool IsDeniedValue(string name, string? value)
    {
        return DeniedValue(name, value) != false;
    }

    /// <summary>
    /// The result is null when the slot is absent or not denied, and the caller then falls through
    /// to a normal create. A result of Unavailable means the note was unreadable or the replacement
    /// write could not be verified. Found means the tombstoned value was overwritten with a fresh
    /// one.
    /// </summary>
    private SecureStoreRead<string>? ReplaceDeniedValue(string name, Func<string> value)
    {
        SecureStoreRead<string> current = _store.ReadSecretState(name);
        if (current.State != SecureStoreState.Found)
        {
            return null;
        }
        bool? denied = DeniedValue(name, current.Value);
        if (denied == null)
        {
            return SecureStoreRead<string>.Unavailable();
        }
        if (denied == false)
        {
            return null;
        }

        string replacement = value();
        if (_store.WriteSecret(name, replacement))
        {
            SecureStoreRead<string> written = _store.ReadSecretState(name);
            // The write is accepted only when a read-back returns exactly the replacement value.
            if (written.State == SecureStoreState.Found
                && string.Equals(written.Value, replacement, StringComparison.Ordinal))
            {
                return SecureStoreRead<string>.Found(replacement);
            }
        }
        return SecureStoreRead<string>.Unavailable();
    }

    /// <summary>
    /// Returns true when the slot is already tombstoned or was tombstoned just now. stuckSlot is
    /// set only when an undeniable value could not be added to the note. It stays null when the
    /// slot is absent or the note is unreadable.
    /// </summary>
    private bool DenyStuckSlot(string name, out string? stuckSlot)
    {
        stuckSlot = null;
        SecureStoreRead<string> state = _store.ReadSecretState(name);
        if (state.State != SecureStoreState.Found)
        {
            return false;
        }
        bool? denied = DeniedValue(name, state.Value);
        if (denied == true)
        {
            return true;
        }
        if (denied == null)
        {
            return false;
        }

        string? deniedPath = ResetDeniedPath;
        if (deniedPath != null
            && AccountKeyResetPendingRecord.TryAdd(deniedPath, DeniedValueDigest(name, state.Value!)))
        {
            ReportDeniedDeferredResetSlot(name);
            return true;
        }
        stuckSlot = name;
        return false;
    }

    public bool RecordDeferredResetClear(string accountId)
    {
        return !string.IsNullOrWhiteSpace(_resetPendingPath)
            && AccountKeyResetPendingRecord.TryAdd(_resetPendingPath, accountId);
    }

    public void ForgetDeferredResetClear(string accountId)
    {
        if (!string.IsNullOrWhiteSpace(_resetPendingPath) && !string.IsNullOrWhiteSpace(accountId))
        {
            AccountKeyResetPendingRecord.Remove(_resetPendingPath, accountId.Trim());
        }
    }

    /// <summary>
    ///     Raised on the UI thread after a *background* (off-UI-thread)
    ///     deferred reset clear completes. Pass boundaries re-run the clear
    ///     themselves, but the off-UI-thread dispatch has no pass boundary:
    ///     a failed attempt inside the backoff window nothing re-runs it, so
    ///     a host enables content that clear is currently denying once it
    ///     lands -- preserving the original code's unconditional "enable
    ///     content now, reconcile in the background" shape at that
    ///     boundary. Fires only for the current account's success, and the
    ///     subscriber re-checks that its account is still current.
    /// </summary>
    internal static event Action? UiDeferredClearCompleted;

    private static bool OnUiThread()
    {
        Func<bool>? testProbe = UiThreadProbeForTests;
        if (testProbe != null)
        {
            return testProbe();
        }

        try
        {
            return Avalonia.Threading.Dispatcher.UIThread.CheckAccess();
        }
        catch (Exception)
        {
            // No dispatcher (headless/early call): not on a UI thread.
            return false;
        }
    }

    /// <summary>
    ///     Finishes the account's deferred reset key clear (invariant 21)
    ///     before its keys are handed out. Called fail-closed from every
    ///     account-key read/register - including the startup one the
    ///     account-key-unavailable shutdown auto-recovers through - so any
    ///     code path that can obtain one of the account's keys performs the
    ///     deferred clear first: the reset stops pledging deletion, keys
    ///     dying offline always die, and an *unfinished* clear blocks its
    ///     account's own key readout (it stayed on-device and is never
    ///     handed over) while every other account proceeds. A stuck other
    ///     slot is reported once and does not block - its own readout or
    ///     replace path fixes it; sweeping other accounts here would
    ///     re-couple flows by keychain latency.
    /// </summary>
    private bool DeferredResetClearAllows(string accountId)
    {
        if (string.IsNullOrWhiteSpace(_resetPendingPath))
        {
            return true;
        }

        accountId = accountId.Trim();
        IReadOnlyList<string>? pending = AccountKeyResetPendingRecord.ReadAt(
            _resetPendingPath, out bool unreadable);
        // The unreadable-record notice is sent at most once for each instance. An unreadable
        // record with no usable entries is then treated as having no pending resets.
        if ((pending == null || unreadable)
            && Interlocked.Exchange(ref _unreadablePendingReported, 1) == 0)
        {
            _captureNotice(
                "account key reset pending record could not be read; a reset account's old keys may be reused",
                "account-teardown",
                "account-key-reset-pending-unreadable");
        }
        if (pending == null || pending.Count <= 0)
        {
            return true;
        }

        // The current account's own entry is always processed. Other accounts' entries are
        // processed only once their retry window has passed, so a slow store cannot keep blocking
        // every account.
        bool mine = pending.Contains(accountId, StringComparer.Ordinal);
        bool othersDue =
            Environment.TickCount64 >= Interlocked.Read(ref _otherDeferredResetRetryAfterTicks);
        if (!mine && !othersDue)
        {
            return true;
        }

        // The clear pays keychain round-trips (clear + verify read per
        // slot). On the UI thread run it in the background while THIS call
        // still reports the truth so the page keeps its safe disabled
        // posture - the original dispatch shape ("enable content now,
        // reconcile in the background") preserved in one place. The
        // background attempt retries on every subsequent sync/tap.
        if (OnUiThread())
        {
            // Only one background clear runs at a time, and none starts during the backoff window.
            // Without this limit, each status sync on the UI thread could start another clear.
            if (Environment.TickCount64 >= Interlocked.Read(ref _uiClearBackoffUntilTicks)
                && Interlocked.CompareExchange(ref _uiClearInFlight, 1, 0) == 0)
            {
                _ = Task.Run(() =>
                {
                    bool done = false;
                    try
                    {
                        // Off the UI thread, this recursive call takes the bounded gate path below
                        // and cannot start a second background task.
                        done = DeferredResetClearAllows(accountId);
                    }
                    catch (Exception error)
                    {
                        Telemetry.CaptureError("deferred reset clear (background) threw", error);
                    }
                    finally
                    {
                        // Only a failed attempt opens the backoff window. After a success, the
                        // next attempt may start at once.
                        if (!done)
                        {
                            Interlocked.Exchange(
                                ref _uiClearBackoffUntilTicks,
                                Environment.TickCount64 + UiClearBackoffMs);
                        }
                        Interlocked.Exchange(ref _uiClearInFlight, 0);
                    }
                    // The event fires only when the current account's own clear succeeded. A
                    // success for other accounts alone does not fire it.
                    if (done && mine)
                    {
                        try
                        {
                            UiDeferredClearCompleted?.Invoke();
                        }
                        catch (Exception handlerError)
                        {
                            Telemetry.CaptureError(
                                "deferred clear completion handler threw", handlerError);
                        }
                    }
                });
            }
            // The UI-thread call never waits for the background clear. It reports the current
            // account as blocked while that account's entry is pending, and it always lets other
            // accounts through.
            return !mine;
        }

        // A concurrent foreground clear (macOS RecoverKeyAccess retry) must
        // have either finished or restored its pin before this reads the
        // pending set. Bounded so a stuck clear of ANOTHER account never
        // starves the current one: on timeout the current account keeps
        // the conservative posture (its reads refuse, the caller pledges)
        // rather than reporting a clear that may not have happened. The
        // wait is brief only for the current account, whose contender
        // finishes within one round-trip.
        if (!Monitor.TryEnter(
                DeferredResetClearGate,
                mine ? DeferredResetClearGateWaitMs : 0))
        {
            // On timeout the current account is refused, because the clear may not have happened
            // yet. Other accounts proceed.
            return !mine;
        }
        try
        {
            // The record is read again under the gate, because a concurrent clear may have removed
            // entries since the first read.
            pending = AccountKeyResetPendingRecord.ReadAt(_resetPendingPath);
            if (pending == null || pending.Count <= 0)
            {
                return true;
            }

            bool result = true;
            bool otherStuck = false;
            foreach (string entry in pending)
            {
                bool entryIsMine = string.Equals(entry, accountId, StringComparison.Ordinal);
                if (!entryIsMine && !othersDue)
                {
                    continue;
                }
                if (ClearScopedAccountKeys(entry, out string? stuckSlot))
                {
                    AccountKeyResetPendingRecord.Remove(_resetPendingPath, entry);
                    Diagnostics.DiagLog.Ok(
                        "ACCOUNT",
                        "deferred reset clear of an account's keys finished");
                    if (entryIsMine)
                    {
                        // RemoveFromPending's copy-back is best-effort: a
                        // restore failure left the entry, and reporting the
                        // clear complete then still re-orphaned the account
                        // on the next sync (observed on a live Mac). Report
                        // complete only after a read CONFIRMS the entry is
                        // gone; a read that cannot say keeps the conservative
                        // posture and the next sync retries the (now empty)
                        // record-only pass.
                        IReadOnlyList<string>? afterRemove =
                            AccountKeyResetPendingRecord.ReadAt(_resetPendingPath);
                        // The clear counts as complete only if a read confirms the entry is gone.
                        // A null read keeps the account refused, and the next call retries with
                        // the record alone.
                        bool gone = afterRemove != null
                            && !afterRemove.Contains(accountId, StringComparer.Ordinal);
                        if (gone)
                        {
                            continue;
                        }
                        result = false;
                        continue;
                    }
                    continue;
                }
                if (stuckSlot != null)
                {
                    ReportStuckDeferredResetClear(stuckSlot);
                }
                if (entryIsMine)
                {
                    result = false;
                }
                else
                {
                    otherStuck = true;
                }
            }
            // If another account's slot stayed stuck, other accounts are retried after 15,000 ms.
            // Otherwise the retry time resets to 0, so other accounts stay due on every call.
            if (othersDue)
            {
                Interlocked.Exchange(
                    ref _otherDeferredResetRetryAfterTicks,
                    otherStuck ? Environment.TickCount64 + 15_000 : 0);
            }
            return result;
        }
        finally
        {
            Monitor.Exit(DeferredResetClearGate);
        }
    }

    internal static event Action<string>? DeferredResetClearStuck;

    private void ReportDeniedDeferredResetSlot(string slot)
    {
        // Deliberately not raced into DeferredResetClearStuck (no operator
        // relaunch advice): the slot is already pinned, and the next
        // account-key read refuses the stale value and replaces it.
        lock (StuckDeferredResetSlots)
        {
            // The "denied:" prefix keeps these reports separate from stuck-slot reports for the
            // same slot. Each is sent once per process, because the set is static.
            if (!StuckDeferredResetSlots.Add("denied:" + slot))
            {
                return;
            }
        }
        _captureNotice(
            "deferred account key reset clear could not delete a slot; its old value is refused and replaced instead",
            "account-teardown",
            "account-key-reset-clear-denied");
    }

    private void ReportStuckDeferredResetClear(string slot)
    {
        lock (StuckDeferredResetSlots)
        {
            if (!StuckDeferredResetSlots.Add(slot))
            {
                return;
            }
        }
        _captureNotice(
            "deferred account key reset clear failed on a store that answers; the account's keys stay blocked",
            "account-teardown",
            "account-key-reset-clear-retry-failed");
        // The event is copied to a local before invoking, so an unsubscribe between the null check
        // and the call cannot cause a null invocation.
        Action<string>? stuck = DeferredResetClearStuck;
        stuck?.Invoke(slot);
    }

    /// <summary>
    ///     Clears every one of one account's own key slots: the account-key
    ///     slots beginning <c>account-key.&lt;sha256(accountId)&gt;.</c>
    ///     (all versions), plus LEGACY latest/single-account-key slots whose
    ///     durable owner marker says they belong to this account — those
    ///     predate scoping and have no account id in their name. Our slot
    ///     names are base-10 versions after [account-key.v] or
    ///     <c>[account-key.]</c>
    ///     hex-hash prefixes that cannot create a third match. Returns
    ///     whether the sweep COMPLETED (zero matches also counts): a read
    ///     or clear failing before the sweep finishes leaves the caller's
    ///     pending entry in place to be retried. A slot that refuses to
    ///     delete is tombstoned in the denied note where possible, and the
    ///     sweep carries on; one that can be neither deleted nor tombstoned
    ///     is reported to the caller as <paramref name="stuckSlot" /> and
    ///     the sweep stops, so the entry keeps retrying.
    /// </summary>
    private bool ClearScopedAccountKeys(string accountId, out string? stuckSlot)
    {
        stuckSlot = null;
        SecureStoreRead<IReadOnlyList<string>> enumerated = _store.EnumerateSecretNames();
        if (enumerated.IsFailure)
        {
            return false;
        }

        // For example "account-key.<hash>.v0" becomes the prefix "account-key.<hash>.v", which
        // matches every version of this one account. No other account can match it, because each
        // hash is a full 64-character hex digest.
        string scopedPrefix = AccountKeyName(accountId, 0)[..^1]; // drop the version zero: "account-key.<hash>.v"
        LegacyAccountKeyOwnerRecord.Read legacyOwner =
            string.IsNullOrWhiteSpace(_legacyOwnerRecordPath)
            ? default
            : LegacyAccountKeyOwnerRecord.ReadAt(_legacyOwnerRecordPath);
        foreach (string name in enumerated.Value ?? Array.Empty<string>())
        {
            if (name.StartsWith(scopedPrefix, StringComparison.Ordinal))
            {
                // When a slot cannot be deleted, its value is tombstoned in the denied note so
                // that reads refuse it. The sweep stops and returns false only when the slot can
                // be neither deleted nor tombstoned.
                if (!ClearNamedSecret(name) && !DenyStuckSlot(name, out stuckSlot))
                {
                    return false;
                }
                continue;
            }
            if (TryParseLegacyAccountKeyName(name, out _))
            {
                // The exact-account claim marker is decisive. It is stronger
                // than the latest-account shared owner record, which may not
                // have moved yet when this reset is first processed. A legacy
                // key without the marker remains governed by that shared
                // record; and if neither can prove an owner, no versioned key
                // is modified.
                string claimName = name + LegacyClaimSuffix;
                SecureStoreRead<string> stateClaim = _store.ReadSecretState(claimName);
                if (stateClaim.IsFailure)
                {
                    return false;
                }
                // A claim marker, when present, decides ownership on its own. Only when the marker
                // is absent does the shared owner record decide. If neither proves this account,
                // the slot is skipped and left untouched.
                bool ownedByAccount = stateClaim.State == SecureStoreState.Found
                    ? string.Equals(stateClaim.Value?.Trim(), accountId, StringComparison.Ordinal)
                    : legacyOwner.State == LegacyAccountKeyOwnerRecord.State.Found
                      && string.Equals(legacyOwner.Owner, accountId, StringComparison.Ordinal);
                if (!ownedByAccount)
                {
                    continue;
                }
                // The legacy key is cleared before its claim marker. If this fails partway, the
                // marker stays behind as proof of ownership, so a later retry of the sweep still
                // finds and clears the key.
                if (!ClearNamedSecret(name) && !DenyStuckSlot(name, out stuckSlot))
                {
                    return false;
                }
                if (stateClaim.State == SecureStoreState.Found
                    && !ClearNamedSecret(claimName)
                    && !DenyStuckSlot(claimName, out stuckSlot))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>Synchronized entry for host-owned migration after its binding moves to Ready.</summary>
    public bool TryAdoptLegacyAccountKey(string accountId, int keyVersion)
    {
        lock (_legacyAccountKeyMigrationGate)
        {
            return TryAdoptLegacyAccountKeyCore(accountId, keyVersion);
        }
    }

    /// <summary>
    ///     Pins every readable LEGACY account-key slot to the recorded
    ///     legacy owner, or else to <paramref name="accountId" />, through
    ///     an append-only claim marker, before the host binding is allowed
    ///     to become Ready. Prior launcher builds cleared the shared owner
    ///     marker on deregister-all, erasing the only durable proof that
    ///     unscoped v0-v7 keys belonged to a later account rather than the
    ///     first one migrated after upgrade.
    ///
    ///     An unreadable durable owner record is deliberately quarantined: a
    ///     host-random 404 is not proof of absence, so continuing would make a
    ///     readable legacy key claimable by a later account. The binding stays
    ///     non-Ready; a push that already owns that specific live host still
    ///     proves its session and may plan, but a transport outage retains its
    ///     owner/new-device repair without displaying fresh protected content
    ///     as ready.
    /// </summary>
    public bool PinLegacyAccountKeysTo(string accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId))
        {
            return false;
        }
        accountId = accountId.Trim();
        bool hasLegacyOwnerRecord = !string.IsNullOrWhiteSpace(_legacyOwnerRecordPath);
        if (hasLegacyOwnerRecord)
        {
            LegacyAccountKeyOwnerRecord.Read owner = LegacyAccountKeyOwnerRecord.ReadAt(_legacyOwnerRecordPath!);
            // An unreadable owner record returns true without pinning anything. The adopt path
            // will still refuse these slots later, because LegacyOwnerRecordAllows blocks on an
            // unreadable record.
            if (owner.State == LegacyAccountKeyOwnerRecord.State.Unreadable)
            {
                // Do not pin. A successful background push in this still-live
                // launcher may plan for the outgoing binding; the owner knows
                // who it is and can repair durable ownership once the record
                // is readable or recreated. An offline/transport outage must
                // retain reset-deniable funnelling instead of publishing
                // account-lacking protected content. After a restart lacking
                // live proof, the next account remains quarantined until the
                // record is repaired or its slots are explicitly recovered.
                return true;
            }
            if (owner.State == LegacyAccountKeyOwnerRecord.State.Found)
            {
                // A readable owner record overrides the account that was passed in, so each slot
                // is pinned to the recorded legacy owner.
                accountId = owner.Owner;
            }
        }
        lock (_legacyAccountKeyMigrationGate)
        {
            SecureStoreRead<IReadOnlyList<string>> enumerated = _store.EnumerateSecretNames();
            if (enumerated.IsFailure)
            {
                return false;
            }
            foreach (string name in enumerated.Value ?? Array.Empty<string>())
            {
                if (!TryParseLegacyAccountKeyName(name, out _))
                {
                    continue;
                }
                SecureStoreRead<string> state = _store.ReadSecretState(name);
                if (state.State == SecureStoreState.Found)
                {
                    bool? denied = DeniedValue(name, state.Value);
                    if (denied == true)
                    {
                        // A tombstoned pre-migration key is not pinnable, and
                        // its mere presence is not proof of an account owner.
                        continue;
                    }
                    if (denied == null)
                    {
                        return false;
                    }
                }
                SecureStoreRead<AccountKey> key = ParseRead(state, AccountKey.FromBase64);
                if (key.IsFailure)
                {
                    return false;
                }
                if (key.State != SecureStoreState.Found)
                {
                    continue;
                }
                string claimName = name + LegacyClaimSuffix;
                SecureStoreRead<string> existingClaim = _store.ReadSecretState(claimName);
                if (existingClaim.IsFailure)
                {
                    return false;
                }
                // A slot that already has a claim, whatever account it names, is left as it is.
                // The markers are append-only.
                if (existingClaim.State != SecureStoreState.NotFound)
                {
                    // An existing claim already pins this slot.
                    continue;
                }
                SecureStoreRead<string> created = _store.CreateSecret(claimName, () => accountId);
                if (created.State == SecureStoreState.Found
                    && string.Equals(created.Value?.Trim(), accountId, StringComparison.Ordinal))
                {
                    continue;
                }
                Telemetry.CaptureNotice(
                    "Legacy clipboard E2E account key slot could not be pinned to its outgoing owner; a later account switch may not migrate it.",
                    "launcher",
                    "e2e-account-key-pin-failed");
                return false;
            }
            return true;
        }
    }

    private static bool TryParseLegacyAccountKeyName(string name, out int version)
    {
        version = -1;
        const string prefix = "account-key.v";
        if (!name.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }
        string suffix = name[prefix.Length..];
        // The suffix must be digits only and non-negative. For example "v3" parses, while "v+3",
        // "v 3" and "v-1" are rejected, so a name matches only the canonical legacy form.
        return suffix.Length > 0
            && int.TryParse(
                suffix,
                // No sign, leading/trailing whitespace, or "+n" spelling can
                // collide with the canonical non-negative decimal key name.
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out version)
            && version >= 0;
    }

    private bool TryAdoptLegacyAccountKeyCore(string accountId, int keyVersion)
    {
        if (string.IsNullOrWhiteSpace(accountId) || keyVersion < 0)
        {
            return false;
        }
        accountId = accountId.Trim();
        // Account reset pledged this account's keys must not survive (the
        // server rows are already gone): finish any pending reset clear of
        // this account first, and if that clear cannot complete (unwritable
        // delete) leave its keys unadopted rather than resurrecting them.
        // Migrating never disturbs the pending entry.
        if (!DeferredResetClearAllows(accountId))
        {
            return false;
        }
        string legacyName = LegacyAccountKeyName(keyVersion);
        SecureStoreRead<string> stateLegacy = _store.ReadSecretState(legacyName);
        // A tombstoned legacy value is never migrated. Copying it into the scoped slot would bring
        // back a key that a reset pledged to delete.
        if (stateLegacy.State == SecureStoreState.Found && IsDeniedValue(legacyName, stateLegacy.Value))
        {
            // Account reset declined to delete this slot; its value is
            // tombstoned (see ReadAccountKey). Never migrate it: the pin +
            // delete below would resurrect the pledged key. The slot simply
            // stays refused until a fresh key replaces it.
            return false;
        }
        SecureStoreRead<AccountKey> legacy = ParseRead(stateLegacy, AccountKey.FromBase64);
        if (legacy.State != SecureStoreState.Found)
        {
            // Absence means the Ready host may genuinely create a first key.
            return false;
        }

        string claimName = legacyName + LegacyClaimSuffix;
        SecureStoreRead<string> existingClaim = _store.ReadSecretState(claimName);
        if (existingClaim.IsFailure)
        {
            return false;
        }
        if (existingClaim.State == SecureStoreState.Found)
        {
            bool owned = string.Equals(
                existingClaim.Value?.Trim(),
                accountId,
                StringComparison.Ordinal);
            if (!owned)
            {
                // A different account adopted this shared pre-scoping slot
                // first, and its one-time legacy delete may still be gone.
                return false;
            }
        }

        // An absent marker falls back to the shared owner record. If that record names another
        // account, LegacyOwnerRecordAllows also writes that owner into the marker.
        if (existingClaim.State == SecureStoreState.NotFound
            && !LegacyOwnerRecordAllows(claimName, accountId))
        {
            return false;
        }

        // The marker (not the old owner record) is now the durable,
        // account-specific conflict fence, so an external process cannot
        // contradict it between this check and the copy below.
        if (existingClaim.State == SecureStoreState.NotFound)
        {
            // The marker is created before the copy and read back to confirm it. A concurrent
            // adopter for another account then sees a conflicting owner and stops.
            existingClaim = _store.CreateSecret(claimName, () => accountId);
            if (existingClaim.State != SecureStoreState.Found
                || !string.Equals(
                    existingClaim.Value?.Trim(),
                    accountId,
                    StringComparison.Ordinal))
            {
                Telemetry.CaptureNotice(
                    "Legacy clipboard E2E account key migration could not reserve the legacy slot; it was preserved.",
                    "launcher",
                    "e2e-account-key-migration-claim-failed");
                return false;
            }
        }

        string scoped = AccountKeyName(accountId, keyVersion);
        string normalized = legacy.Value!.ToBase64();
        // CreateSecret keeps an existing scoped value. If that value differs from the legacy key,
        // the check below fails and both slots are preserved.
        SecureStoreRead<string> copied = _store.CreateSecret(scoped, () => normalized);
        if (copied.State != SecureStoreState.Found
            || !string.Equals(
                copied.Value?.Trim(),
                normalized,
                StringComparison.Ordinal))
        {
            // Both rows remain: the next read keeps failing closed instead
            // of inventing a new key.
            Telemetry.CaptureNotice(
                "Legacy clipboard E2E account key migration could not be persisted; the legacy slot was preserved.",
                "launcher",
                "e2e-account-key-migration-persistence-failed");
            // Leave the marker: it is the durable proof that this shared
            // pre-scoping slot already fed this account, so another account
            // cannot claim the same key across restarts or deployment drift.
            return false;
        }

        // The legacy slot is deleted only after the scoped copy is confirmed. The marker is spent
        // last, so a failure at any step leaves proof of who owns the key.
        if (!_store.ClearSecret(legacyName))
        {
            Telemetry.CaptureNotice(
                "Legacy clipboard E2E account key migration persisted the scoped key but could not clear the claimed legacy slot.",
                "launcher",
                "e2e-account-key-migration-clear-failed");
            return false;
        }

        // Only after the copy and the legacy delete succeeded is the claim
        // marker spent. A marker that cannot be verifiably cleared is
        // reported and the migration reports failure.
        bool claimCleared = _store.ClearSecret(claimName)
            && _store.ReadSecretState(claimName).State == SecureStoreState.NotFound;
        if (!claimCleared)
        {
            Telemetry.CaptureNotice(
                "Legacy clipboard E2E migration cleared the key but could not clear its claim marker.",
                "launcher",
                "e2e-account-key-claim-clear-failed");
            return false;
        }
        return true;
    }

    /// <summary>
    ///     Whether the durable legacy-owner record permits migrating a
    ///     pre-scoping slot for <paramref name="accountId" />. An absent
    ///     record allows it (never create a duplicate legacy key or invent
    ///     an account id); an unreadable or contradicting record blocks.
    ///     A contradicting record is also carried over into the stronger
    ///     per-account claim marker written here, because the old owner
    ///     record may have been cleared when that account was removed.
    /// </summary>
    private bool LegacyOwnerRecordAllows(string claimName, string accountId)
    {
        if (string.IsNullOrWhiteSpace(_legacyOwnerRecordPath))
        {
            return true;
        }
        LegacyAccountKeyOwnerRecord.Read owner = LegacyAccountKeyOwnerRecord.ReadAt(_legacyOwnerRecordPath);
        if (owner.State == LegacyAccountKeyOwnerRecord.State.Missing)
        {
            return true;
        }
        if (owner.State == LegacyAccountKeyOwnerRecord.State.Found
            && string.Equals(owner.Owner, accountId, StringComparison.Ordinal))
        {
            return true;
        }
        if (owner.State == LegacyAccountKeyOwnerRecord.State.Found)
        {
            // The result is ignored on purpose. Migration is refused either way, and the marker
            // only carries over the recorded owner when it can be written.
            _store.CreateSecret(claimName, () => owner.Owner);
        }
        return false;
    }

    /// <summary>
    ///     Removes this account's scoped slot for the given key generation
    ///     without generating a replacement (logout / account removal).
    ///     Returns whether the slot is verifiably absent afterwards.
    /// </summary>
    public bool ClearAccountKey(string accountId, int keyVersion)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        if (keyVersion < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(keyVersion));
        }
        return ClearNamedSecret(AccountKeyName(accountId, keyVersion));
    }

    public void StoreAccountKey(string accountId, int keyVersion, AccountKey key)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        if (keyVersion < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(keyVersion));
        }
        ArgumentNullException.ThrowIfNull(key);
        // Same fencing as the read paths: no write while a pending
        // account-key reset still owns this account's keys.
        if (!DeferredResetClearAllows(accountId))
        {
            throw new SecureStoreException(SecureStoreState.Unavailable);
        }
        string name = AccountKeyName(accountId, keyVersion);
        string base64 = key.ToBase64();
        // A tombstoned value is overwritten in place. Going through PersistOrThrow instead would
        // hit CreateSecret on the existing slot and report SlotHoldsDifferentValue.
        SecureStoreRead<string>? denied = ReplaceDeniedValue(name, () => base64);
        if (denied != null)
        {
            if (denied.Value.State != SecureStoreState.Found)
            {
                throw new SecureStoreException(denied.Value.State);
            }
            return;
        }
        PersistOrThrow(name, base64);
    }

    public AccountKey GetOrCreateAccountKey(string accountId, int keyVersion)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        if (keyVersion < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(keyVersion));
        }
        // Fail closed BEFORE the store.
        if (!DeferredResetClearAllows(accountId))
        {
            // Pledged deferred reset key clear still unfinished - the key
            // stays on-device until the clear succeeds.
            throw new SecureStoreException(SecureStoreState.Unavailable);
        }
        string name = AccountKeyName(accountId, keyVersion);
        SecureStoreRead<string>? denied = ReplaceDeniedValue(
            name,
            () => AccountKey.Generate().ToBase64());
        // CreateSecret keeps any value that already exists, so repeated calls return the same key.
        // A fresh key is generated only when the slot is absent.
        SecureStoreRead<string> state = denied ?? _store.CreateSecret(
            name,
            () => AccountKey.Generate().ToBase64());
        return Require(ParseRead(state, AccountKey.FromBase64));
    }

    private void PersistOrThrow(string name, string value)
    {
        // CreateSecret does not overwrite an existing value. A slot that already holds a different
        // value throws rather than being silently replaced.
        SecureStoreRead<string> persisted = _store.CreateSecret(name, () => value);
        if (persisted.State == SecureStoreState.Found)
        {
            if (string.Equals(persisted.Value?.Trim(), value, StringComparison.Ordinal))
            {
                return;
            }
            throw SecureStoreException.SlotHoldsDifferentValue();
        }

        _captureNotice(
            "E2E key secure-store persistence failed; automatic identity creation blocked",
            "launcher",
            "e2e-key-persistence-blocked");
        throw new SecureStoreException(persisted.State);
    }

    private bool ClearNamedSecret(string name)
    {
        SecureStoreRead<string> state = _store.ReadSecretState(name);
        if (state.State == SecureStoreState.NotFound)
        {
            return true;
        }
        if (state.State != SecureStoreState.Found || !_store.ClearSecret(name))
        {
            return false;
        }
        // Success is confirmed by a read-back. A ClearSecret call that reports success while the
        // value remains counts as failure.
        return _store.ReadSecretState(name).State == SecureStoreState.NotFound;
    }

    private static bool IsAccountContentSlot(string name)
    {
        // Both scoped and legacy account-key slots, and their claim markers, match the
        // "account-key." prefix.
        return !string.IsNullOrWhiteSpace(name)
            && (name.StartsWith("folder-key.", StringComparison.Ordinal)
                || name.StartsWith("folder-create-intent.", StringComparison.Ordinal)
                || name.StartsWith("account-key.", StringComparison.Ordinal)
                || string.Equals(name, ClipboardKeyName, StringComparison.Ordinal));
    }

    private static T Require<T>(SecureStoreRead<T> read) where T : class
    {
        // Any state other than Found throws with that state, which keeps callers failing closed.
        if (read.State != SecureStoreState.Found)
        {
            throw new SecureStoreException(read.State);
        }
        return read.Value!;
    }

    private static SecureStoreRead<T> ParseRead<T>(
        SecureStoreRead<string> read,
        Func<string, T> parse) where T : class
    {
        if (read.State == SecureStoreState.NotFound)
        {
            return SecureStoreRead<T>.NotFound();
        }
        if (read.State == SecureStoreState.Corrupt)
        {
            return SecureStoreRead<T>.Corrupt();
        }
        if (read.State != SecureStoreState.Found)
        {
            return SecureStoreRead<T>.Unavailable();
        }
        try
        {
            return SecureStoreRead<T>.Found(parse(read.Value!));
        }
        catch (Exception error) when (
            error is FormatException or ArgumentException or CryptographicException)
        {
            return SecureStoreRead<T>.Corrupt();
        }
    }

    private sealed record FolderCreateIntent(
        string AccountId,
        string ServerUrl,
        string RequestId,
        string FolderId);
}

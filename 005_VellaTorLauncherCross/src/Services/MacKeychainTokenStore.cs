using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.Versioning;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

[SupportedOSPlatform("macos")]
internal sealed class MacKeychainTokenStore : ISecureTokenStore
{
    private const string Service = "VellaTor Launcher";
    private const string LegacyTokenAccount = "api-token";

    // `errSecAuthFailed` (-25293): access to the generic password was
    // denied by the Keychain. Reads under this status stay affirmative-only:
    // they are never translated to NotFound and never followed by a write
    // over an item this binary merely cannot read.
    private const int ErrSecAuthFailed = -25293;

    private static readonly MacKeychainAvailabilityLatch ProcessLatch = new();
    private static readonly MacKeychainRecoveryState ProcessRecoveryState = new();
    private readonly ISecureTokenStore _fallback;
    private readonly IMacGenericPasswordApi _keychain;
    private readonly MacKeychainAvailabilityLatch _availability;
    private readonly MacKeychainRecoveryState _recoveryState;
    private readonly string _recoveryService;
    private readonly Func<string, bool> _freshAccountGrantAllows;
    private readonly Func<string?> _grantedIdentityDigest;
    private readonly object _gate = new();

    public MacKeychainTokenStore()
        : this(new NativeMacNoPromptGenericPasswordApi(), new FileSecureTokenStore(), ProcessLatch,
            FreshAccountKeyCustodyGrant.ProcessRecoveryService, ProcessRecoveryState,
            name => FreshAccountKeyCustodyGrant.AllowsForCurrentProfile(
                name, FreshAccountKeyCustodyGrant.ProcessRecoveryService),
            () => FreshAccountKeyCustodyGrant.GrantedIdentityDigestForCurrentProfile(
                FreshAccountKeyCustodyGrant.ProcessRecoveryService))
    {
    }

    /// <summary>
    /// Minimum number of consecutive `errSecAuthFailed` reads before the
    /// process-wide recovery latch engages. Two consecutive refusals are
    /// required, not one, so a single transient Keychain hiccup does not
    /// flip ordinary reads onto another namespace for the rest of the
    /// process's life.
    /// </summary>
    internal const int AuthFailedRefusalFailures = 2;

    internal MacKeychainTokenStore(
        IMacGenericPasswordApi keychain,
        ISecureTokenStore fallback,
        MacKeychainAvailabilityLatch availability,
        string? recoveryService = null,
        MacKeychainRecoveryState? recoveryState = null,
        Func<string, bool>? freshAccountGrantAllows = null,
        Func<string?>? grantedIdentityDigest = null)
    {
        _freshAccountGrantAllows = freshAccountGrantAllows ?? (static _ => false);
        _grantedIdentityDigest = grantedIdentityDigest ?? (static () => null);
        _keychain = keychain ?? throw new ArgumentNullException(nameof(keychain));
        _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        _availability = availability ?? throw new ArgumentNullException(nameof(availability));
        _recoveryState = recoveryState ?? new MacKeychainRecoveryState();
        _recoveryService = string.IsNullOrWhiteSpace(recoveryService)
            ? MacKeychainRecoveryIdentity.ResolveServiceName()
            : recoveryService.Trim();
    }

    public bool IsAvailable
    {
        get
        {
            lock (_gate)
            {
                HasEnteredRecoveryNamespace();
                return !ActiveAvailability.IsUnavailable;
            }
        }
    }

    public SecureTokenBackendState BackendState
    {
        get
        {
            lock (_gate)
            {
                if (HasEnteredRecoveryNamespace())
                    return ActiveAvailability.IsUnavailable
                        ? SecureTokenBackendState.Unavailable
                        : SecureTokenBackendState.RecoveryNamespace;
                return ActiveAvailability.IsUnavailable
                    ? SecureTokenBackendState.Unavailable
                    : SecureTokenBackendState.Primary;
            }
        }
    }

    public long BackendGeneration => _recoveryState.Generation;

    public bool PrimaryRefusedByCodeSigning
    {
        get
        {
            lock (_gate)
            {
                return _recoveryState.IsEntered || _availability.LastOsStatus == ErrSecAuthFailed;
            }
        }
    }

    public SecureStoreState? ProbePrimaryItemState(string name)
    {
        lock (_gate)
        {
            var read = _keychain.Read(Service, name);
            return read.Status switch
            {
                MacKeychainStatus.Success => string.IsNullOrWhiteSpace(read.Value) ? SecureStoreState.Corrupt : SecureStoreState.Found,
                MacKeychainStatus.NotFound => SecureStoreState.NotFound,
                MacKeychainStatus.Corrupt => SecureStoreState.Corrupt,
                _ => SecureStoreState.Unavailable
            };
        }
    }

    public string? DeviceIdentityScope
    {
        get
        {
            lock (_gate) return FreshIdentitySlot("device-e2e-keypair");
        }
    }

    public SecureStoreRead<string> CreateToken(Func<string> createValue) => CreateSecret(LegacyTokenAccount, createValue);

    public SecureStoreRead<string> ReadTokenState() => ReadSecretState(LegacyTokenAccount);
    public string? ReadToken() => ReadTokenState().Value;
    public bool WriteToken(string? token) => WriteSecret(LegacyTokenAccount, token);
    public bool ClearToken() => ClearSecret(LegacyTokenAccount);

    public SecureStoreRead<string> ReadSecretState(string name)
    {
        lock (_gate)
        {
            // Classify once; fresh material is received before any compatible
            // inherited reader can touch the certificate-free Keychain.
            return ReadSecretState(name, FreshIdentitySlot(name));
        }
    }

    private SecureStoreRead<string> ReadSecretState(string name, string? freshSlot)
    {
        lock (_gate)
        {
            if (freshSlot is not null)
                return ReadFreshIdentity(freshSlot);

            var native = ReadNative(name);
            if (native.State != SecureStoreState.NotFound) return native;

            // Original `errSecAuthFailed` (-25293) must not degrade into
            // absence or an unnamed future item. Entering the recovery
            // namespace is required to preserve explicitly granted historical
            // identities across the relaunch boundary.

            // The codesigned production store must not pre-open an unrelated
            // plaintext fallback. Native upgrade faults would otherwise be able
            // to fork E2E trust before migration can prove `NotFound` at the
            // same explicit generation.
            if (HasEnteredRecoveryNamespace())
                return name == LegacyTokenAccount
                    ? native
                    : FreshAccountGrantAllows(name)
                        ? ReadGrantedAbsence(name)
                        : ReadUnresolvedPrimary(name);
            var fallback = _fallback.ReadSecretState(name);
            // The API token never consults historical namespaces: a fallback failure or any
            // fallback answer for it is returned as is.
            if (fallback.IsFailure || name == LegacyTokenAccount)
                return fallback;
            var historical = ReadHistoricalSecret(name);
            if (historical.IsFailure) return historical;
            // Two sources holding different values for one name cannot be reconciled here, so the
            // read reports Corrupt instead of picking one.
            if (fallback.State == SecureStoreState.Found && historical.State == SecureStoreState.Found
                && fallback.Value != historical.Value)
                return SecureStoreRead<string>.Corrupt();
            // When the fallback has no copy, the historical answer (Found or NotFound) decides;
            // both were already checked for failure above.
            return fallback.State == SecureStoreState.Found ? fallback : historical;
        }
    }

    public SecureStoreRead<IReadOnlyList<string>> EnumerateSecretNames()
    {
        lock (_gate)
        {
            // The inherited device identity is live custody, not history.
            // Scanning the certificate-free recovery namespace here would
            // prompt for it before the fresh identity has been recognized.
            // Follow-up history migrations see the active slot through their
            // own explicit generation.
            if (HasEnteredRecoveryNamespace() || ActiveAvailability.IsUnavailable)
                return SecureStoreRead<IReadOnlyList<string>>.Unavailable();
            var services = _keychain.EnumerateOwnKeyServices();
            if (services.State != SecureStoreState.Found)
                return SecureStoreRead<IReadOnlyList<string>>.Unavailable();
            foreach (var service in services.Value!.Where(service => service != Service))
            {
                // Never read an unexpected service as if it were one of ours:
                // a malformed item must fail closed rather than feed opaque
                // data into E2E migration (and never be deleted or prompted
                // for).
                if (!MacOwnKeyMigration.IsOwnKeyService(service))
                    return SecureStoreRead<IReadOnlyList<string>>.Corrupt();
                var enumeration = _keychain.Enumerate(service);
                if (enumeration.Status is not (MacKeychainStatus.Success or MacKeychainStatus.NotFound) ||
                    enumeration.Accounts.Count != 0)
                {
                    // Historical namespaces are an initial convergence floor,
                    // not the live active identity. Any answer over those
                    // inherited or recovery slots is suppressed in this same
                    // no-certificate generation.
                    return SecureStoreRead<IReadOnlyList<string>>.Unavailable();
                }
            }
            var activeEnumeration = _keychain.Enumerate(ActiveService);
            if (activeEnumeration.Status == MacKeychainStatus.Unavailable)
            {
                MarkUnavailable(activeEnumeration.OsStatus);
                return SecureStoreRead<IReadOnlyList<string>>.Unavailable();
            }
            if (activeEnumeration.Status == MacKeychainStatus.Corrupt)
                return SecureStoreRead<IReadOnlyList<string>>.Corrupt();
            MarkAvailable();
            var fallback = _fallback.EnumerateSecretNames();
            if (fallback.IsFailure) return fallback;
            return SecureStoreRead<IReadOnlyList<string>>.Found(
                (activeEnumeration.Accounts ?? Array.Empty<string>()).Concat(fallback.Value ?? Array.Empty<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray());
        }
    }

    public string? ReadSecret(string name) => ReadSecretState(name).Value;

    public SecureStoreRead<string> CreateSecret(string name, Func<string> createValue)
        => CreateScopedSecret(name, createValue).Read;

    /// <summary>
    /// Creates (or reads) a secret and reports the fresh identity slot it
    /// lives in. Only the device key has such a scope; every other name
    /// returns a null scope.
    /// </summary>
    public (SecureStoreRead<string> Read, string? Scope) CreateScopedSecret(
        string name, Func<string> createValue)
    {
        lock (_gate)
        {
            var freshSlot = FreshIdentitySlot(name);
            return (CreateSecret(name, createValue, freshSlot),
                name == "device-e2e-keypair" ? freshSlot : null);
        }
    }

    private SecureStoreRead<string> CreateSecret(string name, Func<string> createValue, string? freshSlot)
    {
        lock (_gate)
        {
            // Cross-process serialization (same scheme as the file
            // store): two concurrent cold creators must not BOTH add
            // (a second add returns errSecDuplicateItem), and a writer
            // must not race a clear. Unavailable when the Security
            // directory itself is unreachable.
            using var mutex = SecureStoreMutex.TryAcquire($"mac:{Service}:{name}");
            if (mutex is null) return SecureStoreRead<string>.Unavailable();
            // Recovery can be entered by the read below itself, when a second consecutive
            // errSecAuthFailed trips the latch. Comparing before and after lets the read retry
            // once against the recovery service instead of returning the refusal.
            bool namespaceBefore = _recoveryState.IsEntered;
            var current = ReadSecretState(name, freshSlot);
            if (current.IsFailure && !namespaceBefore && _recoveryState.IsEntered)
                current = ReadSecretState(name, freshSlot);
            // Only confirmed absence proceeds to creation; Found is returned unchanged and any
            // failure is passed on, so an unreadable item is never overwritten by a new value.
            if (current.State != SecureStoreState.NotFound) return current;
            // The device key is created only in its digest-scoped slot of the recovery service,
            // never under the shared primary service.
            if (freshSlot is not null) return CreateFreshIdentity(freshSlot, createValue);
            string value;
            // A throwing factory counts as Unavailable, so no partial value is stored.
            try { value = createValue(); }
            catch { return SecureStoreRead<string>.Unavailable(); }
            if (string.IsNullOrWhiteSpace(value))
                return SecureStoreRead<string>.Corrupt();

            var add = _keychain.Add(ActiveService, name, value);
            // errSecDuplicateItem means another creator added the item between the read and the
            // add; the read-back returns that creator's value instead of overwriting it.
            if (add == MacKeychainStatus.Duplicate)
                return ReadNative(name);
            if (add == MacKeychainStatus.Unavailable)
            {
                MarkUnavailable();
                return SecureStoreRead<string>.Unavailable();
            }
            if (add == MacKeychainStatus.Corrupt)
                return SecureStoreRead<string>.Corrupt();
            if (add != MacKeychainStatus.Success)
                return SecureStoreRead<string>.Unavailable();
            // The stored value is confirmed by read-back instead of trusting the add status.
            return ReadNative(name);
        }
    }

    public bool WriteSecret(string name, string? value)
    {
        // A null, empty or whitespace value means a clear, never a write of an empty item.
        if (string.IsNullOrWhiteSpace(value))
            return ClearSecret(name);

        lock (_gate)
        {
            using var mutex = SecureStoreMutex.TryAcquire($"mac:{Service}:{name}");
            if (mutex is null) return false;
            var freshSlot = FreshIdentitySlot(name);
            // The device key is handled before the native read so that it never touches the
            // primary service.
            if (freshSlot is not null) return WriteFreshIdentity(freshSlot, value);
            bool namespaceBefore = _recoveryState.IsEntered;
            var current = ReadNative(name);
            // A first-window failure MUST open recovery before treating
            // ordinary absence as a migration ceiling, or the certificate-free
            // namespace can never be reached for a later write.
            if (current.IsFailure && !namespaceBefore && _recoveryState.IsEntered)
                current = ReadNative(name);
            if (current.IsFailure) return false;
            if (current.State == SecureStoreState.NotFound
                && HasEnteredRecoveryNamespace()
                && name != LegacyTokenAccount)
            {
                // Without a grant, absence in the recovery namespace cannot be told from a key
                // this binary simply cannot read, so nothing is written.
                if (!FreshAccountGrantAllows(name)) return false;
                var granted = ReadGrantedAbsence(name);
                // A granted value that already exists is not overwritten; the write succeeds only
                // when the caller asked for the same value.
                if (granted.State == SecureStoreState.Found)
                    return granted.Value == value;
                if (granted.State != SecureStoreState.NotFound) return false;
            }
            else if (current.State == SecureStoreState.NotFound
                && name != LegacyTokenAccount)
            {
                var historical = ReadHistoricalSecret(name);
                if (historical.IsFailure) return false;
                if (historical.State == SecureStoreState.Found)
                {
                    // A successful enumerator with ordinary absence is the
                    // initial migration ceiling: this empty generation may never
                    // inherit plaintext or another process identity sharing the
                    // Unix account. Any historical occupant must be promoted
                    // (exactly with CAS) before the first native envelope exists.
                    // An explicit file-fallback clear-then-write generation is
                    // already a ceiling and must be able to repeat unchanged.
                    var fallbackForConvergence = _fallback.ReadSecretState(name);
                    // Example: historical holds "k1" and the fallback is absent or also "k1";
                    // writing "k1" returns true without adding anything, while writing "k2"
                    // returns false.
                    return !fallbackForConvergence.IsFailure
                        && historical.Value == value
                        && (fallbackForConvergence.State == SecureStoreState.NotFound
                            || fallbackForConvergence.Value == historical.Value);
                }
            }
            // Outside the recovery namespace an existing fallback copy is
            // updated in place while no native item exists yet.
            if (current.State == SecureStoreState.NotFound && !HasEnteredRecoveryNamespace())
            {
                var fallback = _fallback.ReadSecretState(name);
                if (fallback.IsFailure) return false;
                if (fallback.State == SecureStoreState.Found)
                    return _fallback.WriteSecret(name, value);
            }
            // A Duplicate from Add means the item appeared after the read; the value then goes
            // through Update instead.
            var status = current.State == SecureStoreState.Found
                ? _keychain.Update(ActiveService, name, value)
                : _keychain.Add(ActiveService, name, value);
            if (status == MacKeychainStatus.Duplicate)
                status = _keychain.Update(ActiveService, name, value);
            if (status == MacKeychainStatus.Unavailable)
            {
                MarkUnavailable();
                return false;
            }
            if (status == MacKeychainStatus.Corrupt || status != MacKeychainStatus.Success)
                return false;
            var read = ReadNative(name);
            // Success is judged by an ordinal read-back comparison, not by the add or update
            // status alone.
            if (read.State != SecureStoreState.Found || !string.Equals(read.Value, value, StringComparison.Ordinal))
                return false;
            // Recovery mode never promotes an inherited unauthenticated cache:
            // the original native item remains the only possible instance root.
            if (HasEnteredRecoveryNamespace())
                return true;
            // Outside recovery, a native write is complete only once the plain fallback copy has
            // been cleared and is confirmed absent; otherwise false is returned and a notice is
            // sent, so the two stores cannot drift apart unnoticed.
            if (!_fallback.ClearSecret(name)
                || _fallback.ReadSecretState(name).State != SecureStoreState.NotFound)
            {
                Telemetry.CaptureNotice(
                    "macOS keychain write left a stale migration copy that could not be cleared",
                    "launcher-keystore", "mac-fallback-clear-failed");
                return false;
            }
            return true;
        }
    }

    public bool ClearSecret(string name)
    {
        lock (_gate)
        {
            // The device key is never cleared through this path; false is always returned for its
            // fresh slot.
            if (FreshIdentitySlot(name) is not null) return false;
            if (HasEnteredRecoveryNamespace() && name != LegacyTokenAccount)
                return ClearGrantedRecoverySecret(name);
            using var mutex = SecureStoreMutex.TryAcquire($"mac:{Service}:{name}");
            if (mutex is null) return false;
            bool namespaceBefore = _recoveryState.IsEntered;
            var native = ReadNative(name);
            // When this read is what trips recovery, only the API token may be retried in the new
            // namespace; other names return false because their original items are now unreadable.
            if (native.IsFailure && !namespaceBefore && _recoveryState.IsEntered)
            {
                if (name != LegacyTokenAccount) return false;
                native = ReadNative(name);
            }
            if (native.IsFailure) return false;
            // A name still present in any historical namespace is not cleared, since clearing the
            // active copy would let the historical value resurface on a later read.
            if (name != LegacyTokenAccount
                && ReadHistoricalSecret(name).State != SecureStoreState.NotFound) return false;
            if (native.State == SecureStoreState.Found)
            {
                var deleted = _keychain.Delete(ActiveService, name);
                if (deleted == MacKeychainStatus.Unavailable)
                {
                    MarkUnavailable();
                    return false;
                }
                if (deleted is MacKeychainStatus.Corrupt or not (MacKeychainStatus.Success or MacKeychainStatus.NotFound))
                    return false;
                // The delete counts only once a read-back confirms absence.
                if (ReadNative(name).State != SecureStoreState.NotFound)
                    return false;
            }
            // Recovery mode never consults/reinstalls an inherited plaintext
            // token. The active namespace is now absent and attributable; the
            // old identity (never decrypted here) may recover it later.
            if (HasEnteredRecoveryNamespace())
                return true;
            var fallback = _fallback.ReadSecretState(name);
            if (fallback.IsFailure)
                return false;
            // A fallback clear is likewise confirmed by a follow-up NotFound read.
            return _fallback.ClearSecret(name) &&
                   _fallback.ReadSecretState(name).State == SecureStoreState.NotFound;
        }
    }

    // Neither the API token nor the device key is eligible for a fresh-account
    // grant; every other account name defers to the grant lookup.
    private bool FreshAccountGrantAllows(string name)
    {
        try
        {
            return name != LegacyTokenAccount &&
                   name != "device-e2e-keypair" &&
                   _freshAccountGrantAllows(name);
        }
        catch (Exception)
        {
            // Grant lookup and signing metadata are private transport
            // details; the canonical Keychain answer decides fact vs absent.
            return false;
        }
    }

    // The primary service may still answer after errSecAuthFailed; only its
    // confirmed absence falls through to the historical namespaces.
    private SecureStoreRead<string> ReadGrantedAbsence(string name)
    {
        // An errSecAuthFailed latch does not block this read, because the primary service may
        // still answer; any other unavailability does.
        if (_availability.IsUnavailable && _availability.LastOsStatus != ErrSecAuthFailed)
            return SecureStoreRead<string>.Unavailable();
        var active = _keychain.Read(Service, name);
        if (active.Status == MacKeychainStatus.Success)
            return string.IsNullOrWhiteSpace(active.Value)
                ? SecureStoreRead<string>.Corrupt()
                : SecureStoreRead<string>.Found(active.Value);
        if (active.Status == MacKeychainStatus.Corrupt)
            return SecureStoreRead<string>.Corrupt();
        if (active.Status != MacKeychainStatus.NotFound)
            return SecureStoreRead<string>.Unavailable();
        // The active recovery service is excluded, so only namespaces other than the primary and
        // the current recovery service are searched.
        return ReadHistoricalSecret(name, excludeActive: true);
    }

#pragma warning disable CA1416
    private string? FreshIdentitySlot(string name)
    {
        if (name != "device-e2e-keypair") return null;
        string? digest;
        try
        {
            digest = _grantedIdentityDigest();
        }
        catch (Exception)
        {
            // Under granted metadata, an unreadable/absent digest keeps
            // both namespace-0 reads and generation creation closed rather
            // than letting one process silently use another device key.
            digest = null;
        }
        // Example: a digest "ab12" gives the slot "device-e2e-keypair.fresh.ab12". A blank digest
        // gives no slot, and the device key then follows the ordinary path.
        if (!string.IsNullOrWhiteSpace(digest)) return "device-e2e-keypair.fresh." + digest;
        return null;
    }

    private SecureStoreRead<string> ReadFreshIdentity(string slot)
    {
        var read = _keychain.Read(_recoveryService, slot);
        return read.Status switch
        {
            MacKeychainStatus.Success => string.IsNullOrWhiteSpace(read.Value)
                ? SecureStoreRead<string>.Corrupt()
                : SecureStoreRead<string>.Found(read.Value),
            MacKeychainStatus.NotFound => SecureStoreRead<string>.NotFound(),
            MacKeychainStatus.Corrupt => SecureStoreRead<string>.Corrupt(),
            _ => SecureStoreRead<string>.Unavailable()
        };
    }

    private SecureStoreRead<string> CreateFreshIdentity(string slot, Func<string> createValue)
    {
        string value;
        try { value = createValue(); }
        catch { return SecureStoreRead<string>.Unavailable(); }
        if (string.IsNullOrWhiteSpace(value)) return SecureStoreRead<string>.Corrupt();
        // A duplicate means another process added the slot first; the
        // read-back decides which value is live.
        var add = _keychain.Add(_recoveryService, slot, value);
        // Any status other than Success or Duplicate means the slot was not confirmed, so
        // Unavailable is returned without a read-back.
        if (add is not (MacKeychainStatus.Success or MacKeychainStatus.Duplicate))
            return SecureStoreRead<string>.Unavailable();
        return ReadFreshIdentity(slot);
    }

    private bool WriteFreshIdentity(string slot, string value)
    {
        var current = ReadFreshIdentity(slot);
        if (current.IsFailure) return false;
        var status = current.State == SecureStoreState.Found
            ? _keychain.Update(_recoveryService, slot, value)
            : _keychain.Add(_recoveryService, slot, value);
        // Success needs both an OK status and a read-back equal to the written value.
        return status == MacKeychainStatus.Success && ReadFreshIdentity(slot).Value == value;
    }

    private bool ClearGrantedRecoverySecret(string name)
    {
        if (name == "device-e2e-keypair" || !FreshAccountGrantAllows(name)) return false;
        using var mutex = SecureStoreMutex.TryAcquire($"mac:{Service}:{name}");
        if (mutex is null) return false;
        var active = ReadNative(name);
        if (active.IsFailure) return false;
        var granted = ReadGrantedAbsence(name);
        // Any granted value still present elsewhere, or any failure, blocks the clear so that the
        // granted copy cannot reappear.
        if (granted.State is not SecureStoreState.NotFound) return false;
        if (active.State == SecureStoreState.NotFound) return true;
        var deleted = _keychain.Delete(ActiveService, name);
        if (deleted == MacKeychainStatus.Unavailable)
        {
            MarkUnavailable();
            return false;
        }
        if (deleted is not (MacKeychainStatus.Success or MacKeychainStatus.NotFound)) return false;
        granted = ReadNative(name);
        return granted.State == SecureStoreState.NotFound;
    }
#pragma warning restore CA1416

    private SecureStoreRead<string> ReadHistoricalSecret(string name, bool excludeActive = false)
    {
        var services = _keychain.EnumerateOwnKeyServices();
        if (services.State != SecureStoreState.Found) return SecureStoreRead<string>.Unavailable();
        string? selected = null;
        foreach (var service in services.Value!.Where(service =>
            service != Service && (!excludeActive || service != ActiveService)))
        {
            // Any service outside our own-key pattern makes the whole lookup Corrupt instead of
            // being skipped.
            if (!MacOwnKeyMigration.IsOwnKeyService(service)) return SecureStoreRead<string>.Corrupt();
            var read = _keychain.Read(service, name);
            if (read.Status == MacKeychainStatus.NotFound) continue;
            if (read.Status == MacKeychainStatus.Corrupt
                || (read.Status == MacKeychainStatus.Success && string.IsNullOrWhiteSpace(read.Value)))
                return SecureStoreRead<string>.Corrupt();
            if (read.Status != MacKeychainStatus.Success)
                return SecureStoreRead<string>.Unavailable();
            // Historical namespaces may repeat a value, but two different values for one name are
            // a conflict and give Corrupt.
            if (selected is not null && selected != read.Value)
                return SecureStoreRead<string>.Corrupt();
            selected = read.Value;
        }
        return selected is not null
            ? SecureStoreRead<string>.Found(selected)
            : SecureStoreRead<string>.NotFound();
    }

    // Without a grant, absence in the recovery namespace is never trusted:
    // only an item still answering under the primary service name counts,
    // and its absence stays unavailable.
    private SecureStoreRead<string> ReadUnresolvedPrimary(string name)
    {
        if (_availability.IsUnavailable)
            return SecureStoreRead<string>.Unavailable();
        var read = _keychain.Read(Service, name);
        if (read.Status == MacKeychainStatus.Unavailable)
        {
            _availability.MarkUnavailable(read.OsStatus);
            return SecureStoreRead<string>.Unavailable();
        }
        _availability.MarkAvailable();
        if (read.Status == MacKeychainStatus.Success)
            return string.IsNullOrWhiteSpace(read.Value)
                ? SecureStoreRead<string>.Corrupt()
                : SecureStoreRead<string>.Found(read.Value);
        if (read.Status == MacKeychainStatus.Corrupt)
            return SecureStoreRead<string>.Corrupt();
        // Without a grant, NotFound and any other status here are reported as Unavailable, never
        // as absence.
        return SecureStoreRead<string>.Unavailable();
    }

    private SecureStoreRead<string> ReadNative(string name)
    {
        // Checking recovery first makes sure ActiveService and ActiveAvailability below point at
        // the namespace now in force.
        HasEnteredRecoveryNamespace();
        if (ActiveAvailability.IsUnavailable)
            return SecureStoreRead<string>.Unavailable();
        var read = _keychain.Read(ActiveService, name);
        switch (read.Status)
        {
            case MacKeychainStatus.Success:
                MarkAvailable();
                return string.IsNullOrWhiteSpace(read.Value)
                    ? SecureStoreRead<string>.Corrupt()
                    : SecureStoreRead<string>.Found(read.Value);
            case MacKeychainStatus.NotFound:
                MarkAvailable();
                return SecureStoreRead<string>.NotFound();
            case MacKeychainStatus.Corrupt:
                MarkAvailable();
                return SecureStoreRead<string>.Corrupt();
            default:
                MarkUnavailable(read.OsStatus);
                return SecureStoreRead<string>.Unavailable();
        }
    }

    private void MarkUnavailable(int osStatus = 0)
    {
        var latch = ActiveAvailability;
        var firstTransition = latch.MarkUnavailable(osStatus);
        var delay = MacKeychainAvailabilityLatch.RetryDelayFor(latch.ConsecutiveFailures);
        DiagLog.Warn("TOKEN",
            $"macOS keychain is inaccessible (OSStatus={osStatus}); secure reads are paused for {delay.TotalSeconds:0}s without opening a system prompt, then re-probed");
        if (firstTransition)
            Telemetry.CaptureNotice(
                "The macOS keychain refused access to this device's protected secrets " +
                $"(OSStatus={osStatus}). Shared clipboard and folder-key maintenance are paused " +
                $"until it answers again; the next probe is in {delay.TotalSeconds:0}s. No key " +
                "was replaced and nothing was written anywhere weaker.",
                "launcher-keystore", "mac-keychain-unavailable", osStatus.ToString(CultureInfo.InvariantCulture));
        // This can be the second consecutive errSecAuthFailed, so the recovery threshold is
        // checked right after the failure is recorded.
        HasEnteredRecoveryNamespace();
    }

    private void MarkAvailable()
    {
        // MarkAvailable returns true only on a transition, so the recovery log line is written
        // once, not on every read.
        if (!ActiveAvailability.MarkAvailable())
            return;
        DiagLog.Ok("TOKEN", "macOS keychain is answering again; secure reads resumed");
    }

    private string ActiveService => _recoveryState.IsEntered ? _recoveryService : Service;
    private MacKeychainAvailabilityLatch ActiveAvailability =>
        _recoveryState.IsEntered ? _recoveryState.Availability : _availability;

    private bool HasEnteredRecoveryNamespace()
    {
        if (_recoveryState.IsEntered)
            return true;
        // TryEnter is handed the primary latch's last OSStatus and failure count together with the
        // two-refusal threshold. While it declines, reads stay on the primary service.
        if (!_recoveryState.TryEnter(_availability.LastOsStatus, _availability.ConsecutiveFailures,
                AuthFailedRefusalFailures))
            return false;
        DiagLog.Warn("TOKEN",
            "macOS Keychain repeatedly rejected the previous app identity (OSStatus=-25293); using a content-bound Keychain recovery namespace");
        Telemetry.CaptureNotice(
            "The macOS Keychain repeatedly rejected the previous app identity (OSStatus=-25293). " +
            "VellaTor can read previously established keys in this binary's recovery namespace. " +
            "Missing encryption keys remain unavailable until the original custody is recovered; " +
            "no replacement encryption identity is generated.",
            "launcher-keystore", "mac-keychain-auth-recovery");
        return true;
    }
}

/// <summary>
/// Namespace identity for macOS's fallback probe. It stays binary-derived:
/// the service name carries a digest of the executable's content, or the
/// client version when the executable cannot be hashed.
/// </summary>
internal static class MacKeychainRecoveryIdentity
{
    internal static string ResolveServiceName(string? executablePath = null)
    {
        var path = string.IsNullOrWhiteSpace(executablePath)
            ? Environment.ProcessPath
            : executablePath;
        try
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                using var header = File.OpenRead(path);
                // The whole executable is hashed and 20 hex characters (80 bits) are kept, so each
                // different build gets its own recovery service name.
                var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(header))
                    .ToLowerInvariant();
                return "VellaTor Launcher Recovery " + digest[..20];
            }
        }
        catch
        {
            // The recovery probe remains available; an unhashable executable
            // falls back only within the fixed current-version constant below.
        }
        // With this fallback, builds that share a client version also share one recovery service
        // name.
        return "VellaTor Launcher Recovery " + VellaTor.Core.ClientVersionInfo.Version;
    }
}

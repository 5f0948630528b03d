/*
 * Gathers this profile's own-key secrets from macOS keychain services and legacy secret files, and
 * keeps them as one JSON archive in a contact secret store, tied to an account and device.
 * CaptureFreshSnapshot reads every source twice and returns a sorted, digested snapshot only when
 * both reads agree. Prepare also captures twice, splitting the data into key values and renewable
 * credentials, and checks them against any archive already stored. It then writes a version 2
 * archive and confirms it by reading it back, optionally through a caller-supplied gate.
 * VerifyRecovery reloads a matching archive and lets the caller test its values. All three entry
 * points serialize on one named mutex derived from the normalized profile path.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Launcher.Cross.Services.ContactSecurity;

namespace VellaTor.Launcher.Cross.Services;

internal sealed class MacOwnKeyMigration
{
    /// <summary>
    /// Single destination slot for the archive: Prepare writes it, and both Prepare and ReadArchive
    /// read it.
    /// </summary>
    internal const string ArchiveSlot = "mac-own-key-preparation-v1";
    /// <summary>
    /// Scanned on every capture even when the keychain does not list it, and always accepted by
    /// IsOwnKeyService.
    /// </summary>
    internal const string PrimaryService = "VellaTor Launcher";
    private readonly IMacGenericPasswordApi _keychain;
    private readonly ISecureTokenStore _legacyFiles;
    private readonly IContactSecretStore _destination;
    /// <summary>
    /// Full profile path with the system-root alias normalized and no trailing separator; it feeds
    /// the mutex name, each item digest and the binding hash, so equivalent spellings of one
    /// profile share a lock and a binding.
    /// </summary>
    private readonly string _scope;

    internal MacOwnKeyMigration(
        IMacGenericPasswordApi keychain,
        ISecureTokenStore legacyFiles,
        IContactSecretStore destination,
        string profilePath)
    {
        _keychain = keychain;
        _legacyFiles = legacyFiles;
        _destination = destination;
        _scope = Path.TrimEndingDirectorySeparator(
            LauncherRuntimeOptions.NormalizeMacSystemRootAlias(Path.GetFullPath(profilePath)));
    }

    internal SecureStoreRead<MacOwnKeyCapturedSnapshot> CaptureFreshSnapshot(
        CancellationToken cancellationToken)
    {
        // Same mutex name as Prepare and VerifyRecovery; when TryAcquire yields null the call
        // reports Unavailable instead of waiting.
        using var mutex = SecureStoreMutex.TryAcquire("mac-key-preparation:" + _scope);
        if (mutex is null) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
        // Cancellation is rethrown, an InvalidDataException from AddSource becomes Corrupt, and
        // any other failure becomes Unavailable.
        try
        {
            // Two full passes must agree on digest and on item sequence; a source that changes
            // between passes yields Corrupt rather than a mixed snapshot.
            var first = CaptureSources(cancellationToken);
            if (first.State != SecureStoreState.Found) return first;
            var second = CaptureSources(cancellationToken);
            if (second.State != SecureStoreState.Found) return second;
            return first.Value!.SnapshotDigest == second.Value!.SnapshotDigest
                && first.Value.Items.SequenceEqual(second.Value.Items)
                    ? second
                    : SecureStoreRead<MacOwnKeyCapturedSnapshot>.Corrupt();
        }
        catch (OperationCanceledException) { throw; }
        catch (InvalidDataException) { return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Corrupt(); }
        catch { return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable(); }
    }

    private SecureStoreRead<MacOwnKeyCapturedSnapshot> CaptureSources(
        CancellationToken cancellationToken)
    {
        var items = new List<MacOwnKeyCapturedItem>();
        // Throws on a blank name or value, a 4097th item, or a repeated service/name pair. Each
        // item digest hashes the JSON array of scope, service, name and value, so the same secret
        // in another profile gets a different digest.
        void AddSource(string service, string name, string value)
        {
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(value)
                || items.Count >= 4096
                || items.Any(item => item.Service == service && item.Name == name))
                throw new InvalidDataException("Own-key source inventory is invalid.");
            var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(new[] { _scope, service, name, value })))).ToLowerInvariant();
            items.Add(new MacOwnKeyCapturedItem(service, name, value, digest));
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Every listed service must pass IsOwnKeyService and appear once, otherwise the inventory
        // is Corrupt.
        var enumerated = _keychain.EnumerateOwnKeyServices();
        if (enumerated.State != SecureStoreState.Found || enumerated.Value is null)
            return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
        if (enumerated.Value.Any(service => !IsOwnKeyService(service))
            || enumerated.Value.Distinct(StringComparer.Ordinal).Count() != enumerated.Value.Count)
            return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Corrupt();
        // The primary service is added, deduplicated and ordered ordinally, so both passes read
        // the keychain in the same order.
        foreach (var service in enumerated.Value.Append(PrimaryService).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var names = _keychain.Enumerate(service);
            if (names.Status is not (MacKeychainStatus.Success or MacKeychainStatus.NotFound))
                return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
            // NotFound together with accounts is inconsistent, and blank or repeated account names
            // are rejected as Corrupt.
            if ((names.Status == MacKeychainStatus.NotFound && names.Accounts.Count != 0)
                || names.Accounts.Any(string.IsNullOrWhiteSpace)
                || names.Accounts.Distinct(StringComparer.Ordinal).Count() != names.Accounts.Count)
                return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Corrupt();
            foreach (var account in names.Accounts.Order(StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var read = _keychain.Read(service, account);
                if (read.Status != MacKeychainStatus.Success)
                    return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
                AddSource("keychain:" + service, account, read.Value);
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        var listed = _legacyFiles.EnumerateSecretNames();
        if (listed.State != SecureStoreState.Found || listed.Value is null)
            return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
        // The three fixed names are probed even when unlisted and may be absent. A listed name
        // that then reads NotFound means the store changed mid-read, so the pass is Unavailable.
        foreach (var name in listed.Value.Concat(new[] { "api-token", "device-e2e-keypair", "clipboard-key" })
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = _legacyFiles.ReadSecretState(name);
            if (read.IsFailure || (read.State == SecureStoreState.NotFound && listed.Value.Contains(name)))
                return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
            if (read.State == SecureStoreState.Found) AddSource("legacy:named-file", name, read.Value!);
        }
        var token = _legacyFiles.ReadTokenState();
        if (token.IsFailure) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
        // The token file is a separate source from a named "api-token" secret, so both can appear
        // without clashing.
        if (token.State == SecureStoreState.Found) AddSource("legacy:token-file", "api-token", token.Value!);
        cancellationToken.ThrowIfCancellationRequested();
        // Ordering by service then name makes the serialized bytes, and so the digest, depend only
        // on content.
        var data = items
            .OrderBy(item => item.Service, StringComparer.Ordinal)
            .ThenBy(item => item.Name, StringComparer.Ordinal)
            .ToArray();
        // The serialized bytes carry secret values; they are zeroed in the finally block on every
        // path, including the over-1 MiB rejection.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(data);
        try
        {
            if (bytes.Length > 1_048_576)
                return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
            var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Found(
                new MacOwnKeyCapturedSnapshot(data, digest));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Returns Prepared only after the archive is written and read back unchanged. Other outcomes
    /// are WrongBinding, Unavailable, Corrupt, Conflict, NoExistingKeys and Superseded.
    /// </summary>
    internal MacOwnKeyPreparation Prepare(
        string accountId,
        string deviceId,
        Func<Func<bool>, bool>? publishIfCurrent = null,
        bool requireExistingKeys = false,
        bool negotiate = false)
    {
        // A negotiated recovery (MacKeyOwnershipRecovery) reports NoExistingKeys the same way.
        requireExistingKeys |= negotiate;
        // Blank account or device ids fail before any lock or store access.
        if (!TryBinding(accountId, deviceId, out var binding)) return MacOwnKeyPreparation.WrongBinding;

        using var mutex = SecureStoreMutex.TryAcquire("mac-key-preparation:" + _scope);
        if (mutex is null) return MacOwnKeyPreparation.Unavailable;

        try
        {
            // ReadArchive gives Prepared for a matching archive, and Corrupt or WrongBinding stop
            // here. Unavailable continues only when the slot truly reads Missing; any other read
            // status keeps Unavailable, so no new archive is written over it.
            var existing = ReadArchive(binding, out var archive);
            if (existing is not (MacOwnKeyPreparation.Unavailable or MacOwnKeyPreparation.Prepared)) return existing;
            if (existing == MacOwnKeyPreparation.Unavailable
                && _destination.Read(ArchiveSlot).Status != ContactSecretReadStatus.Missing)
                return existing;

            // Two captures must yield identical values and credentials, otherwise the sources
            // moved and the result is Conflict.
            var captured = Capture(out var firstValues, out var firstCredentials);
            if (captured != MacOwnKeyPreparation.Prepared) return captured;
            captured = Capture(out var secondValues, out var secondCredentials);
            if (captured != MacOwnKeyPreparation.Prepared) return captured;
            if (!Same(firstValues, secondValues) || !Same(firstCredentials, secondCredentials))
                return MacOwnKeyPreparation.Conflict;
            // An archive already stored must hold exactly the freshly captured key values.
            // Credentials are not compared here; they are merged below.
            if (archive is not null && !Same(archive.Values, firstValues))
                return MacOwnKeyPreparation.Conflict;

            if (requireExistingKeys && firstValues.Count == 0)
                return MacOwnKeyPreparation.NoExistingKeys;

            // TryAdd keeps the fresh credential when a key exists in both, so archived credentials
            // only fill in keys the sources no longer have.
            if (archive?.RenewableCredentials is not null)
                foreach (var entry in archive.RenewableCredentials)
                    firstCredentials.TryAdd(entry.Key, entry.Value);
            var payload = JsonSerializer.Serialize(new Archive(2, binding, firstValues, firstCredentials));
            MacOwnKeyPreparation result = MacOwnKeyPreparation.Unavailable;
            // Finish returns true even when the write fails, leaving result at Unavailable.
            // Prepared needs a readback that is Found and equal to the payload.
            bool Finish()
            {
                if (!_destination.Write(ArchiveSlot, payload)) return true;
                var readback = _destination.Read(ArchiveSlot);
                result = readback.Status == ContactSecretReadStatus.Found && readback.Value == payload
                    ? MacOwnKeyPreparation.Prepared
                    : MacOwnKeyPreparation.Unavailable;
                return true;
            }
            // The gate receives Finish and reports whether it committed; false gives Superseded.
            // True without running Finish leaves result at Unavailable.
            var committed = publishIfCurrent is null ? Finish() : publishIfCurrent(Finish);
            return committed ? result : MacOwnKeyPreparation.Superseded;
        }
        catch { return MacOwnKeyPreparation.Unavailable; }
    }

    /// <summary>
    /// Takes the same lock and binding check as Prepare and only hands the archived key values to
    /// the caller; credentials are not passed.
    /// </summary>
    internal MacOwnKeyPreparation VerifyRecovery(
        string accountId,
        string deviceId,
        Func<IReadOnlyDictionary<string, string>, bool> decryptExistingPayload)
    {
        if (!TryBinding(accountId, deviceId, out var binding)) return MacOwnKeyPreparation.WrongBinding;
        using var mutex = SecureStoreMutex.TryAcquire("mac-key-preparation:" + _scope);
        if (mutex is null) return MacOwnKeyPreparation.Unavailable;
        try
        {
            var state = ReadArchive(binding, out var archive);
            if (state != MacOwnKeyPreparation.Prepared) return state;
            // The callback's answer decides between Prepared and Corrupt; an exception it throws
            // becomes Unavailable.
            return decryptExistingPayload(archive!.Values)
                ? MacOwnKeyPreparation.Prepared
                : MacOwnKeyPreparation.Corrupt;
        }
        catch { return MacOwnKeyPreparation.Unavailable; }
    }

    /// <summary>
    /// A keychain account named "api-token" becomes a credential keyed "keychain:" plus service.
    /// Other accounts become values keyed by name alone, so one name in two services must carry
    /// equal values. For example, "clipboard-key" holding different secrets in the primary and a
    /// recovery service yields Conflict.
    /// </summary>
    private MacOwnKeyPreparation Capture(
        out Dictionary<string, string> values,
        out Dictionary<string, string> credentials)
    {
        values = new Dictionary<string, string>(StringComparer.Ordinal);
        credentials = new Dictionary<string, string>(StringComparer.Ordinal);
        var enumerated = _keychain.EnumerateOwnKeyServices();
        // A repeated service name is not rejected here; Distinct below reads it once.
        if (enumerated.IsFailure || enumerated.State != SecureStoreState.Found || enumerated.Value is null)
            return MacOwnKeyPreparation.Unavailable;
        if (enumerated.Value.Any(service => !IsOwnKeyService(service)))
            return MacOwnKeyPreparation.Corrupt;
        foreach (var service in enumerated.Value.Append(PrimaryService)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(service => service, StringComparer.Ordinal))
        {
            var names = _keychain.Enumerate(service);
            if (names.Status is not (MacKeychainStatus.Success or MacKeychainStatus.NotFound))
                return MacOwnKeyPreparation.Unavailable;
            foreach (var name in names.Accounts)
            {
                if (string.IsNullOrWhiteSpace(name)) return MacOwnKeyPreparation.Corrupt;
                var read = _keychain.Read(service, name);
                if (read.Status != MacKeychainStatus.Success)
                    return MacOwnKeyPreparation.Unavailable;
                var added = name == "api-token"
                    ? Add(credentials, "keychain:" + service, read.Value)
                    : Add(values, name, read.Value);
                if (added != MacOwnKeyPreparation.Prepared) return added;
            }
        }
        var listed = _legacyFiles.EnumerateSecretNames();
        if (listed.State != SecureStoreState.Found) return MacOwnKeyPreparation.Unavailable;
        // Unlike CaptureSources, a listed name that reads NotFound is skipped rather than failing
        // the capture.
        foreach (var name in listed.Value!.Concat(new[] { "api-token", "device-e2e-keypair", "clipboard-key" })
            .Distinct(StringComparer.Ordinal))
        {
            var read = _legacyFiles.ReadSecretState(name);
            if (read.IsFailure) return MacOwnKeyPreparation.Unavailable;
            if (read.State == SecureStoreState.Found)
            {
                var added = name == "api-token"
                    ? Add(credentials, "legacy:api-token-secret", read.Value!)
                    : Add(values, name, read.Value!);
                if (added != MacOwnKeyPreparation.Prepared) return added;
            }
        }
        var token = _legacyFiles.ReadTokenState();
        if (token.IsFailure) return MacOwnKeyPreparation.Unavailable;
        // With no token file the capture ends Prepared; otherwise the file is stored as
        // "legacy:api-token-file" and may still Conflict.
        return token.State != SecureStoreState.Found
            ? MacOwnKeyPreparation.Prepared
            : Add(credentials, "legacy:api-token-file", token.Value!);
    }

    /// <summary>
    /// Returns Unavailable whenever the slot is not Found, which Prepare uses to tell a missing
    /// slot from a failed read.
    /// </summary>
    private MacOwnKeyPreparation ReadArchive(string binding, out Archive? archive)
    {
        archive = null;
        var stored = _destination.Read(ArchiveSlot);
        if (stored.Status != ContactSecretReadStatus.Found) return MacOwnKeyPreparation.Unavailable;
        try
        {
            using var document = JsonDocument.Parse(stored.Value);
            // The raw document is checked for repeated property names before deserializing, so a
            // repeated key is Corrupt and never depends on how the deserializer would resolve it.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || Duplicated(document.RootElement)
                || !document.RootElement.TryGetProperty("Values", out var values)
                || values.ValueKind != JsonValueKind.Object
                || Duplicated(values))
                return MacOwnKeyPreparation.Corrupt;
            archive = JsonSerializer.Deserialize<Archive>(stored.Value);
            if (archive is null || archive.Version is not (1 or 2) || archive.Values is null
                || archive.Values.Any(x => string.IsNullOrWhiteSpace(x.Key) || string.IsNullOrWhiteSpace(x.Value)))
                return MacOwnKeyPreparation.Corrupt;
            // Version 2 needs a RenewableCredentials object without repeats or blank entries, and
            // Values must not contain "api-token".
            if (archive.Version == 2 && (!document.RootElement.TryGetProperty(
                "RenewableCredentials", out var renewable)
                || renewable.ValueKind != JsonValueKind.Object || Duplicated(renewable)
                || archive.RenewableCredentials is null
                || archive.RenewableCredentials.Any(x => string.IsNullOrWhiteSpace(x.Key)
                    || string.IsNullOrWhiteSpace(x.Value)) || archive.Values.ContainsKey("api-token")))
                return MacOwnKeyPreparation.Corrupt;
            // Version 1 is upgraded in memory only: its "api-token" value moves into credentials
            // under "preparation:v1". Prepare then writes version 2 with that credential merged
            // in.
            if (archive.Version == 1)
            {
                var credentials = new Dictionary<string, string>(StringComparer.Ordinal);
                if (archive.Values.Remove("api-token", out var token))
                    credentials.Add("preparation:v1", token);
                archive = archive with { RenewableCredentials = credentials };
            }
            // A well-formed archive made for another account, device or profile yields
            // WrongBinding.
            return archive.Binding == binding
                ? MacOwnKeyPreparation.Prepared
                : MacOwnKeyPreparation.WrongBinding;
        }
        catch (JsonException)
        {
            return MacOwnKeyPreparation.Corrupt;
        }
    }

    /// <summary>
    /// Ids are trimmed before hashing, so " acct " and "acct" give the same binding. The hex is
    /// uppercase, unlike the lowercase item and snapshot digests.
    /// </summary>
    private bool TryBinding(string accountId, string deviceId, out string binding)
    {
        binding = string.Empty;
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(deviceId)) return false;
        binding = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            new[] { _scope, accountId.Trim(), deviceId.Trim() }))));
        return true;
    }

    /// <summary>
    /// Counts names once with ordinal distinctness and once raw; any difference means a property
    /// name occurs twice.
    /// </summary>
    private static bool Duplicated(JsonElement value) =>
        value.EnumerateObject().Select(x => x.Name).Distinct(StringComparer.Ordinal).Count()
        != value.EnumerateObject().Count();

    /// <summary>
    /// Re-adding the same name with an equal value is accepted. A differing value is Conflict, and
    /// a blank name or value is Corrupt.
    /// </summary>
    private static MacOwnKeyPreparation Add(
        Dictionary<string, string> values,
        string name,
        string value)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(value)) return MacOwnKeyPreparation.Corrupt;
        if (values.TryGetValue(name, out var existing) && existing != value) return MacOwnKeyPreparation.Conflict;
        values[name] = value;
        return MacOwnKeyPreparation.Prepared;
    }

    /// <summary>
    /// Equal counts plus every key of the first found in the second with an ordinally equal value
    /// means equal contents, whatever the insertion order.
    /// </summary>
    private static bool Same(
        Dictionary<string, string> first,
        Dictionary<string, string> second) =>
        first.Count == second.Count && first.All(x => second.TryGetValue(x.Key, out var value) && value == x.Value);

    /// <summary>
    /// The suffix after the recovery prefix must be non-empty: "VellaTor Launcher Recovery " alone
    /// fails, and "VellaTor Launcher Recovery 2" passes.
    /// </summary>
    internal static bool IsOwnKeyService(string? service) =>
        service == PrimaryService
        || service?.StartsWith("VellaTor Launcher Recovery ", StringComparison.Ordinal) == true
            && service.Length > "VellaTor Launcher Recovery ".Length;

    /// <summary>
    /// Binding is the uppercase hex hash from TryBinding. RenewableCredentials is absent in version
    /// 1 archives and required in version 2.
    /// </summary>
    private sealed record Archive(
        int Version,
        string Binding,
        Dictionary<string, string> Values,
        Dictionary<string, string>? RenewableCredentials = null);
}

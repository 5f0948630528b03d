/*
 * Decides whether a launcher key name may be read for a fresh account while the keystore refuses
 * it, using three files side by side: a grant file of account, device and service digest triples,
 * a marks file of triples flagged identity-absent, and an alias file mapping triples to slot
 * digests. Record and RecordIdentityAlias put the newest line first, cap each file at Capacity
 * lines, rewrite it through a temporary file and read it back to confirm. Read, ReadAliases and
 * Allows parse the files again on every call and compare digests only. The current account and
 * device come from an injected delegate when one is set, and otherwise from the launcher settings
 * file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Auth;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Grants that let a fresh account reach its own folder, share-link and
/// device keys while the platform keystore refuses them. Every grant is
/// stored as digests only, bound to account, device and recovery service.
/// </summary>
internal static class FreshAccountKeyCustodyGrant
{
    /// <summary>
    /// Base file name; the marks and alias files add a suffix to the path built from it.
    /// </summary>
    internal const string FileName = "fresh-account-key-grants";
    /// <summary>
    /// Line cap for the grant and alias files. Reads take at most this many lines and writes keep
    /// the newest this many, so a 33rd grant drops the oldest one.
    /// </summary>
    internal const int Capacity = 32;

    /// <summary>
    /// The device key: reachable only through a grant marked identity-absent.
    /// </summary>
    internal const string DeviceKeyName = "device-e2e-keypair";
    /// <summary>
    /// Optional fourth token on a grant line. Read also treats a triple listed in the marks file as
    /// identity-absent.
    /// </summary>
    internal const string IdentityAbsentMark = "identity-absent";
    /// <summary>
    /// Sentinel stored in place of a slot when one triple maps to two different slots. It is not 64
    /// hex characters, so it can never equal a real slot digest.
    /// </summary>
    internal const string AliasConflict = "conflict";

    /// <summary>
    /// Set by UseCurrentBinding. While it is null, the binding is read from the settings file on
    /// every call.
    /// </summary>
    private static Func<(string? User, string? Device)>? _currentBinding;

    /// <summary>
    /// All three fields hold lowercase hex SHA-256 digests in the form Digest produces.
    /// </summary>
    internal readonly record struct Grant(
        string AccountDigest,
        string DeviceDigest,
        string ServiceDigest,
        bool IdentityAbsent = false)
    {
        /// <summary>
        /// IdentityAbsent is ignored here, so a grant with the mark and one without it count as the
        /// same binding.
        /// </summary>
        internal bool SameBinding(Grant other) =>
            AccountDigest == other.AccountDigest
            && DeviceDigest == other.DeviceDigest
            && ServiceDigest == other.ServiceDigest;
    }

    internal static string DefaultPath =>
        LauncherRuntimeOptions.GetVellaTorPath(FileName);

    /// <summary>
    /// The Keychain service resolved for this process.
    /// </summary>
    internal static string ProcessRecoveryService => ProcessService.Value;

    internal static void UseCurrentBinding(Func<(string? User, string? Device)> binding) =>
        _currentBinding = binding;

    /// <summary>
    /// Hashes the two digests joined by a space, or returns null when either id is blank. Callers
    /// also use the null result as a check that both ids are present.
    /// </summary>
    internal static string? BindingDigest(string? accountId, string? deviceId) =>
        !string.IsNullOrWhiteSpace(accountId) && !string.IsNullOrWhiteSpace(deviceId)
            ? Digest(Digest(accountId) + " " + Digest(deviceId))
            : null;

    /// <summary>
    /// Returns early on a missing or empty grant file, before the settings file is read.
    /// </summary>
    internal static bool AllowsForCurrentProfile(string name, string recoveryService)
    {
        var grants = Read(DefaultPath);
        if (grants.Count == 0)
            return false;
        var (account, device) = CurrentBinding();
        return Allows(name, grants, account, device, recoveryService);
    }

    /// <summary>
    /// The slot digest aliased to the current binding, or else the binding's
    /// digest when its grant is marked identity-absent; null otherwise,
    /// including for a conflicting alias.
    /// </summary>
    internal static string? GrantedIdentityDigestForCurrentProfile(string recoveryService)
    {
        var (account, device) = CurrentBinding();
        return GrantedIdentityDigest(DefaultPath, account, device, recoveryService);
    }

    internal static string? GrantedIdentityDigest(
        string path,
        string? account,
        string? device,
        string recoveryService) =>
        GrantedIdentityDigest(Read(path), account, device, recoveryService, ReadAliases(path));

    internal static string? GrantedIdentityDigest(
        IReadOnlyList<Grant> grants,
        string? account,
        string? device,
        string recoveryService,
        IReadOnlyDictionary<string, string>? aliases = null)
    {
        // A recorded alias takes precedence over the grants. Once a triple has an alias, the
        // device-key grant is not consulted, even when the alias is a conflict.
        if (aliases is { Count: > 0 }
            && BindingDigest(account, device) is not null
            && !string.IsNullOrWhiteSpace(recoveryService)
            && aliases.TryGetValue(
                Triple(Digest(account!), Digest(device!), Digest(recoveryService)), out var slot))
        {
            return slot == AliasConflict ? null : slot;
        }
        // With no alias, the binding digest is returned only when the device key is allowed, which
        // needs an identity-absent grant for this exact binding.
        if (!Allows(DeviceKeyName, grants, account, device, recoveryService))
            return null;
        return BindingDigest(account, device);
    }

    /// <summary>
    /// True only for an Empty or NotFound identity, and then only on the recovery backend or when
    /// the primary store was refused by code signing. An identity in any other state never
    /// qualifies.
    /// </summary>
    internal static bool IdentityMayBeCreatedFresh(
        SecureTokenBackendState backend,
        SecureStoreState identity,
        bool primaryRefusedByCodeSigning = false) =>
        identity is SecureStoreState.Empty or SecureStoreState.NotFound
        && (backend == SecureTokenBackendState.RecoveryBackend || primaryRefusedByCodeSigning);

    /// <summary>
    /// An email account qualifies only with no folders and this device as the
    /// sole active roster device, and then either after a reset on this device
    /// or when the device row is new and no earlier owner names this account.
    /// </summary>
    internal static bool EmailAccountQualifies(
        string? accountId,
        string? deviceId,
        IReadOnlyList<string> activeRosterDeviceIds,
        int folderCount,
        string? priorOwnerAnchor,
        string? legacyKeyOwner,
        bool resetOnThisDevice,
        bool deviceRowNewToAccount)
    {
        // Example: one roster device equal to deviceId, zero folders, no reset and a new device
        // row still fail when priorOwnerAnchor is " acct " and accountId is "acct", because both
        // sides are trimmed before comparing.
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(deviceId) || folderCount != 0)
            return false;
        if (activeRosterDeviceIds.Count != 1
            || !string.Equals(activeRosterDeviceIds[0], deviceId, StringComparison.Ordinal))
            return false;
        if (resetOnThisDevice)
            return true;
        if (!deviceRowNewToAccount)
            return false;
        return !string.Equals(priorOwnerAnchor?.Trim(), accountId.Trim(), StringComparison.Ordinal)
            && !string.Equals(legacyKeyOwner?.Trim(), accountId.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Resolved on first use and cached for the rest of the process.
    /// </summary>
    private static readonly Lazy<string> ProcessService = new(
        () => MacKeychainRecoveryIdentity.ResolveServiceName(null));
    /// <summary>
    /// Cap on the marks lines read. It is larger than Capacity, so every mark for a full grant file
    /// is still read.
    /// </summary>
    private const int IdentityAbsentLimit = 64;

    internal static string MarksPath(string path) => path + ".identity-absent";

    /// <summary>
    /// The fallback applies only when no delegate is set. A delegate that returns (null, null) is
    /// used as it is and yields no binding.
    /// </summary>
    private static (string? User, string? Device) CurrentBinding() =>
        _currentBinding?.Invoke() ?? ReadSettingsBinding();

    /// <summary>
    /// The signed-in user and device from the launcher's settings file; any
    /// failure reads as no binding.
    /// </summary>
    private static (string? User, string? Device) ReadSettingsBinding()
    {
        try
        {
            var settings = LauncherRuntimeOptions.GetVellaTorPath("launcher-settings.json");
            if (!File.Exists(settings))
                return (null, null);
            using var stream = File.OpenRead(settings);
            // A settings file over 4 MiB is treated as no binding and is not parsed.
            if (stream.Length > 4L * 1024 * 1024)
                return (null, null);
            using var document = JsonDocument.Parse(stream);
            // Property names match case-insensitively and the first match wins. A missing property
            // or a non-string value yields null, and a root that is not an object throws and is
            // caught below.
            string? Probe(string field)
            {
                var value = document.RootElement.EnumerateObject()
                    .FirstOrDefault(property => string.Equals(
                        property.Name, field, StringComparison.OrdinalIgnoreCase)).Value;
                return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            }
            return (Probe("UserId"), Probe("DeviceId"));
        }
        catch (Exception) { return (null, null); }
    }

    internal static string Digest(string value)
    {
        // The value is trimmed before hashing, so " abc" and "abc" give the same digest. The
        // output is 64 lowercase hex characters, the only form IsDigest accepts.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim()));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Matches on binding alone, so the stored grant's IdentityAbsent flag does not matter. Any
    /// blank input yields false.
    /// </summary>
    internal static bool Has(
        IReadOnlyList<Grant> grants,
        string? accountId, string? deviceId, string recoveryService) =>
        !string.IsNullOrWhiteSpace(accountId)
        && !string.IsNullOrWhiteSpace(deviceId)
        && !string.IsNullOrWhiteSpace(recoveryService)
        && grants.Any(new Grant(
            Digest(accountId),
            Digest(deviceId),
            Digest(recoveryService)).SameBinding);

    /// <summary>
    /// Records a grant once; an existing grant for the same binding is kept
    /// as it is.
    /// </summary>
    internal static bool Record(
        string path,
        string accountId,
        string deviceId,
        string recoveryService,
        bool identityAbsent)
    {
        // Placeholder device ids are refused, so no grant is ever bound to one.
        if (string.IsNullOrWhiteSpace(accountId)
            || string.IsNullOrWhiteSpace(deviceId)
            || string.IsNullOrWhiteSpace(recoveryService)
            || AuthTokenService.IsPlaceholderDeviceId(deviceId))
        {
            return false;
        }

        var grant = new Grant(
            Digest(accountId),
            Digest(deviceId),
            Digest(recoveryService),
            identityAbsent);
        var current = Read(path);
        // An existing grant for this binding returns true without writing anything, whatever
        // identityAbsent is passed this time.
        if (current.Any(grant.SameBinding))
            return true;

        // This only reports the eviction. The drop itself happens in Take(Capacity) below, which
        // cuts the last and oldest line.
        if (current.Count >= Capacity)
            Telemetry.CaptureNotice(
                "The oldest fresh-account key grant was evicted; "
                + "that account's keys stay refused under a refused macOS Keychain.",
                "launcher-keystore",
                ["fresh-account-key-grant-evicted"]);
        // The new grant goes at the front, so each file lists its entries from newest to oldest.
        var lines = current.Prepend(grant).Take(Capacity).ToArray();
        try
        {
            // The marks first, so a written grant never lacks its mark.
            if (!WriteAtomically(
                    MarksPath(path),
                    lines
                        .Where(entry => entry.IdentityAbsent)
                        .Select(entry => Triple(entry.AccountDigest, entry.DeviceDigest, entry.ServiceDigest))))
            {
                return false;
            }
            // Then the grant file itself.
            if (!WriteAtomically(
                    path,
                    lines.Select(entry => Triple(
                        entry.AccountDigest,
                        entry.DeviceDigest,
                        entry.ServiceDigest))))
            {
                return false;
            }
            // Grant lines are written as plain triples, so a read-back flag can come only from the
            // marks file written first. The read-back confirms both the binding and its flag.
            var confirmed = Read(path).Any(entry =>
                grant.SameBinding(entry) && entry.IdentityAbsent == identityAbsent);
            return confirmed;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool WriteAtomically(string path, IEnumerable<string> lines)
    {
        // A new random suffix on each call, opened with CreateNew, keeps two writers from sharing
        // one temporary file.
        var temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                var bytes = Encoding.UTF8.GetBytes(string.Concat(lines.Select(line => line + "\n")));
                stream.Write(bytes);
                // The data is flushed to disk before the move, so the target is replaced only by
                // content that has been written out.
                stream.Flush(flushToDisk: true);
            }
            // Readers see the new content only once this move has replaced the target.
            File.Move(temporaryPath, path, overwrite: true);
            return true;
        }
        catch (Exception)
        {
            // A failed durable write is not recorded as if it were durable.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch (Exception) { }
            return false;
        }
    }

    private static HashSet<string> ReadMarks(string path)
    {
        var marks = new HashSet<string>(StringComparer.Ordinal);
        var marksPath = MarksPath(path);
        if (!File.Exists(marksPath))
            return marks;
        // A line is kept only when it has exactly three parts of 64 lowercase hex characters each.
        // Any other line is skipped without error.
        foreach (var rawLine in File.ReadLines(marksPath).Take(IdentityAbsentLimit))
        {
            var parts = rawLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 3
                    && parts.All(value => value.Length == 64)
                    && parts.All(value => value.All(character =>
                        (character >= '0' && character <= '9')
                        || (character >= 'a' && character <= 'f'))))
            {
                marks.Add(Triple(parts[0], parts[1], parts[2]));
            }
        }
        return marks;
    }

    internal static IReadOnlyList<Grant> Read(string path)
    {
        if (!File.Exists(path))
            return [];

        try
        {
            // Marks are applied per matching entry only; a mark matching no
            // grant creates none.
            var marks = ReadMarks(path);
            var grants = new List<Grant>();
            // Only the first Capacity lines count. Because writes put the newest line first, these
            // are the newest grants.
            foreach (var entry in File.ReadLines(path).Take(Capacity))
            {
                var parts = entry.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A line is identity-absent when its fourth token is the mark or its triple is in
                // the marks file. Any other fourth token leaves the line unmarked.
                if (parts.Length is 3 or 4
                    && parts.Take(3).All(IsDigest))
                {
                    grants.Add(new Grant(
                        parts[0],
                        parts[1],
                        parts[2],
                        parts.Length == 4 && parts[3] == IdentityAbsentMark
                        || marks.Contains(Triple(parts[0], parts[1], parts[2]))));
                }
            }
            return grants;
        }
        catch (Exception)
        {
            // Any failure while reading, including the file vanishing after the existence check,
            // yields no grants.
            return [];
        }
    }

    private static string Triple(string account, string device, string service)
        => $"{account} {device} {service}";

    internal static bool Allows(
        string name,
        IReadOnlyList<Grant> grants,
        string? currentAccountId,
        string? currentDeviceId,
        string recoveryService)
    {
        if (string.IsNullOrWhiteSpace(name) || grants.Count == 0
            || string.IsNullOrWhiteSpace(recoveryService))
            return false;
        var service = Digest(recoveryService);

        // Account-scoped keys carry the account digest in their name.
        if (name.StartsWith("account-key.", StringComparison.Ordinal))
        {
            // Names of the form account-key.<digest>.<suffix> are checked against the digest
            // inside the name, not the current binding. Any grant with that account digest under
            // this service allows such a name, whatever its device. "account-key..x" fails,
            // because the separator sits at index 0.
            var rest = name["account-key.".Length..];
            var separator = rest.IndexOf('.');
            if (separator <= 0) return false;
            var accountDigest = rest[..separator];
            return IsDigest(accountDigest)
                && grants.Any(grant => grant.AccountDigest == accountDigest
                    && grant.ServiceDigest == service);
        }

        if (BindingDigest(currentAccountId, currentDeviceId) is null) return false;
        var expected = new Grant(
            Digest(currentAccountId!),
            Digest(currentDeviceId!),
            service);
        // A default Grant has null strings, so a null AccountDigest means no grant matched the
        // current binding.
        var exact = grants.FirstOrDefault(expected.SameBinding);
        if (exact.AccountDigest is null) return false;
        // The device key is reachable only through a grant marked
        // identity-absent, never through a plain matching binding.
        if (name == DeviceKeyName) return exact.IdentityAbsent;
        // Other names need a plain matching binding and one of these four prefixes. Any other name
        // is refused.
        return name.StartsWith("folder-key.", StringComparison.Ordinal)
            || name.StartsWith("folder-create-intent.", StringComparison.Ordinal)
            || name.StartsWith("share-link-key.", StringComparison.Ordinal)
            || name.StartsWith("sharelink-e2e-v1-", StringComparison.Ordinal);
    }

    // ------------------------------------------------------------------
    // Identity aliases: each line maps a grant's triple digest to a slot
    // digest. Two different slots for one triple read as a conflict.
    // ------------------------------------------------------------------

    internal static IReadOnlyDictionary<string, string> ReadAliases(string path)
    {
        // A later line with the same slot changes nothing. A line with a different slot turns the
        // entry into the conflict sentinel, and any later line cannot clear it.
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var file = AliasesPath(path);
            if (!File.Exists(file))
                return aliases;
            var lines = File.ReadLines(file).Take(Capacity).ToList();
            foreach (var line in lines)
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length is 4 && parts.All(IsDigest))
                {
                    var key = Triple(parts[0], parts[1], parts[2]);
                    if (!aliases.TryAdd(key, parts[3]) && aliases[key] != parts[3])
                        aliases[key] = AliasConflict;
                }
            }
        }
        catch (Exception) { aliases.Clear(); }
        // A read failure clears any partial result, so no alias applies.
        return aliases;
    }

    /// <summary>
    /// Alias file path companion to the grant file.
    /// </summary>
    internal static string AliasesPath(string path) => path + ".identity-alias";

    internal enum AliasRecord { Recorded, Conflict, Failed }

    internal static AliasRecord RecordIdentityAlias(string path, string accountId,
        string deviceId, string recoveryService, string slotDigest)
    {
        if (string.IsNullOrWhiteSpace(accountId)
            || string.IsNullOrWhiteSpace(deviceId)
            || string.IsNullOrWhiteSpace(recoveryService)
            || slotDigest is null
            || !IsDigest(slotDigest)
            || AuthTokenService.IsPlaceholderDeviceId(deviceId))
            return AliasRecord.Failed;

        var trip = Triple(
            Digest(accountId),
            Digest(deviceId),
            Digest(recoveryService));
        try
        {
            var existing = ReadAliases(path);
            // existed is true when the triple already maps to a different slot or to the conflict
            // sentinel. A triple that already maps to this slot returns Recorded without a write.
            var existed = existing.TryGetValue(trip, out var current)
                && current != slotDigest;
            if (existing.ContainsKey(trip) && !existed)
                return AliasRecord.Recorded;
            // Once a triple is in conflict, nothing more is written for it.
            if (current == AliasConflict) return AliasRecord.Conflict;

            var file = AliasesPath(path);
            var current_lines = File.Exists(file)
                ? File.ReadLines(file).ToList()
                : new List<string>();
            // Malformed lines are dropped when the file is rewritten.
            var survivors = current_lines.Where(line =>
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return parts is not null && parts.Length is 4 && parts.All(IsDigest);
            }).ToList();
            if (survivors.Count >= Capacity)
                Telemetry.CaptureNotice(
                    "The oldest fresh-account identity alias was evicted; "
                    + "that account's device identity is no longer its merged anonymous account's.",
                    "launcher-keystore",
                    ["fresh-account-identity-alias-evicted"]);
            // Prepending a different slot for an existing triple deliberately leaves two slots in
            // the file, which reads back as a conflict.
            // A differing slot moves the earlier lines for this triple to the front, so eviction
            // cannot drop them.
            var ordered = existed
                ? survivors.OrderByDescending(line => string.Join(' ',
                    line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(3)) == trip)
                : (IEnumerable<string>)survivors;
            // The new line goes first. Take(Capacity) then cuts from the end, which drops the
            // oldest lines that were not moved forward.
            var lines = ordered.Prepend(trip + " " + slotDigest).Take(Capacity).ToList();
            if (!WriteAtomically(file, lines))
                return AliasRecord.Failed;
            var resolved = ReadAliases(path).TryGetValue(trip, out var final)
                ? final
                : null;
            // For a differing slot, success means the file now reads as a conflict, so Conflict is
            // returned. For a new triple, success means it reads back as the given slot.
            return existed
                ? resolved == AliasConflict ? AliasRecord.Conflict : AliasRecord.Failed
                : resolved == slotDigest ? AliasRecord.Recorded : AliasRecord.Failed;
        }
        catch (Exception)
        {
            return AliasRecord.Failed;
        }
    }

    /// <summary>
    /// Only lowercase hex is accepted, matching the output of Digest. An uppercase digest is
    /// rejected.
    /// </summary>
    private static bool IsDigest(string value) =>
        value.Length == 64
        && value.All(character =>
            (character >= '0' && character <= '9')
            || (character >= 'a' && character <= 'f'));
}

using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// The desktop agent's conversion point for keyed content identities: plaintext digests computed by
/// the scanner are encoded before they are sent to the relay, and relay-supplied values are decoded
/// before reaching the engine.
///
/// The folder key comes from the managed-service root handoff for the configured folder root, or from
/// the VELLATOR_FOLDER_KEY_PATH override in the per-user direct runner. Every incoming keyed value
/// is decoded under the cached key where one is held.
/// </summary>
internal static class KeyedContentIdentity
{
    private static string? _folderRoot;
    private static string? _folderId;
    private static Func<FolderKey?>? _keyProviderOverride;
    private static FolderKey? _lastKey;
    private static int _reportedNoKey;
    private static int _reportedUndecodable;
    private const string PolicyUnknownCause = "policy-unknown";

    /// <summary>Sets the folder directory the running instance syncs and the folder id its key is scoped to.</summary>
    public static void Configure(string folderRoot, string? folderId)
    {
        Volatile.Write(ref _folderRoot, folderRoot);
        // A blank or whitespace folder id is stored as null, which MayDisclosePlaintextHash reads
        // as no folder configured.
        Volatile.Write(ref _folderId, string.IsNullOrWhiteSpace(folderId) ? null : folderId.Trim());
        // Dropping the cached key keeps a key resolved for the previous folder from decoding or
        // encoding values for the new one.
        Volatile.Write(ref _lastKey, null);
    }

    /// <summary>
    /// Encodes a plaintext content identity for the relay, or returns it unchanged when the folder's
    /// policy does not declare the keyed-identity capability ready for this folder. That
    /// is the policy-preceded-content migration gate: the agent may hold a key (and typically does)
    /// while relay-side negotiation is not ready.
    /// </summary>
    public static string ToRelay(string plaintextHash, FolderKey key, string? folderId)
        => ToRelay(plaintextHash, key, folderId, E2ePolicyState.KeyedContentHashAllowed);

    /// <summary>Encodes a plaintext content identity under an explicitly supplied keyed-identity gate.</summary>
    internal static string ToRelay(string plaintextHash, FolderKey key, string? folderId, bool keyedAllowed)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (!keyedAllowed)
        {
            ReportGateClosed(folderId);
            return plaintextHash;
        }

        try
        {
            // folderId may be null here; an ArgumentException from the encoder is caught below and
            // the value goes out unkeyed.
            return KeyedContentHash.Encode(plaintextHash, key.AsSpan(), folderId!);
        }
        catch (ArgumentException)
        {
            Telemetry.CaptureNotice(
                "An encrypted upload's content identity was not a SHA-256 and was sent unkeyed.",
                "agent-sync",
                new[] { "keyed-content-hash-encode-refused" });
            return plaintextHash;
        }
    }

    /// <summary>Reports one folder whose keyed-identity gate is closed (idempotently, naming the cause).</summary>
    private static void ReportGateClosed(string? folderId)
    {
        // Without a folder id there is nothing to key the once-per-folder report by, so nothing is
        // reported.
        var folder = (folderId ?? string.Empty).Trim();
        if (folder.Length == 0)
        {
            return;
        }

        var cause = E2ePolicyState.KeyedGateClosedCause;
        if (!ShouldReportGateClosed(folder, cause))
        {
            return;
        }

        Console.WriteLine($"[sync][E2E] Encrypted folder {folder} declares bare content hashes to the relay: keyed-identity gate closed cause={cause}");
        Telemetry.CaptureNotice(
            GateClosedNotice(folder, cause),
            "agent-sync",
            new[] { "keyed-content-hash-gate-closed", cause });
    }

    /// <summary>The folders whose closed keyed-identity gate has been reported, with the cause last reported.</summary>
    private static readonly Dictionary<string, string> ReportedGateClosedFolders = new(StringComparer.Ordinal);

    /// <summary>
    /// Whether the closed gate for this folder must be reported: the first observation, or the first
    /// known cause after an earlier report made while the policy was still unknown. Any other later
    /// observation for the same folder is already known and suppressed rather than repeated.
    /// </summary>
    internal static bool ShouldReportGateClosed(string folderId, string cause)
    {
        lock (ReportedGateClosedFolders)
        {
            // Suppressed when a real cause was already reported, or when the policy is still
            // unknown again; only an upgrade from policy-unknown to a known cause reports a second
            // time.
            if (ReportedGateClosedFolders.TryGetValue(folderId, out var issuedCause)
                && (issuedCause != PolicyUnknownCause || cause == PolicyUnknownCause))
            {
                return false;
            }

            // Overwrites the cause, so after policy-unknown then folder-not-e2e, a later
            // policy-unknown stays silent.
            ReportedGateClosedFolders[folderId] = cause;
            return true;
        }
    }

    /// <summary>The capture message for each closed-gate cause, naming the cause verbatim so the alert is the operator's diagnosis.</summary>
    internal static string GateClosedNotice(string folderId, string cause)
    {
        var detail = cause switch
        {
            PolicyUnknownCause => "the relay has not answered the folder's E2E policy yet",
            "folder-not-e2e" => "the relay's policy says the folder is not end-to-end encrypted",
            "device-without-e2e" => "a device on the folder does not support end-to-end encryption",
            "relay-without-keyed-capability" => "the relay does not report the keyed-identity capability (relay older than migration 101)",
            "device-without-keyed-identity" => "a device on the folder does not read keyed identities (an older desktop, an Android device, or a dormant device)",
            _ => $"cause {cause}",
        };

        return $"End-to-end encrypted folder {folderId} still declares bare content hashes to the relay: "
               + $"its keyed-identity gate is closed because {detail}. cause={cause}";
    }

    /// <summary>
    /// Computes the relay's folder/selection convergence digest over plaintext index rows, projecting
    /// content identities through the same keyed encoding uploads use. Returns the plain digest when
    /// the gate is closed, and null when the gate is open but no key or folder id is available: a
    /// digest computed over unkeyed identities could never match the relay's keyed one.
    /// </summary>
    public static FolderDigestResult? ComputeFolderDigest(IEnumerable<FolderManifestEntry> entries)
    {
        var keyedAllowed = E2ePolicyState.KeyedContentHashAllowed;
        return ComputeFolderDigest(
            entries,
            keyedAllowed,
            keyedAllowed ? ResolveKey() : null,
            Volatile.Read(ref _folderId));
    }

    internal static FolderDigestResult? ComputeFolderDigest(
        IEnumerable<FolderManifestEntry> entries,
        bool keyedAllowed,
        FolderKey? key,
        string? folderId)
    {
        if (!keyedAllowed)
        {
            return FolderDigest.Compute(entries);
        }

        // Returning null instead of a plain digest keeps an unkeyed digest from being compared
        // with the relay's keyed one and reported as divergent.
        if (key is null || string.IsNullOrWhiteSpace(folderId))
        {
            return null;
        }

        using var encoder = KeyedContentHash.CreateEncoder(key.AsSpan(), folderId);
        // An identity the encoder refuses stays plaintext rather than failing the whole digest.
        var result = FolderDigest.Compute(entries, hash => encoder.TryEncode(hash, out var encoded) ? encoded : hash);
        // The kd1: prefix keeps a keyed digest from ever being equal to a plain digest of the same
        // rows.
        return result with { Digest = "kd1:" + result.Digest };
    }

    /// <summary>
    /// Whether plaintext identity values may be sent to this folder's relay: true when no folder id is
    /// configured, or when the folder's known policy says it is not end-to-end encrypted; false while
    /// the policy is unknown or the folder is encrypted.
    /// </summary>
    public static bool MayDisclosePlaintextHash
        => Volatile.Read(ref _folderId) is null || (E2ePolicyState.PolicyKnown && !E2ePolicyState.FolderEnabled);

    /// <summary>
    /// Decodes one relay-supplied keyed content identity. Values that are not keyed resolve to
    /// themselves and values that authenticate resolve to their plaintext; a keyed value that fails to
    /// authenticate resolves to itself, so callers compare it to nothing and fail closed rather than
    /// throwing mid-scan.
    /// </summary>
    public static string FromRelay(string? relayValue)
    {
        // Plain values skip the key read entirely; the null-forgiving return passes a null input
        // straight through.
        if (!KeyedContentHash.IsKeyed(relayValue))
        {
            return relayValue!;
        }

        return FromRelay(relayValue, ResolveKey(), Volatile.Read(ref _folderId));
    }

    internal static string FromRelay(string relayValue, FolderKey? key, string? folderId)
    {
        if (!KeyedContentHash.IsKeyed(relayValue))
        {
            return relayValue;
        }

        if (key is null || string.IsNullOrWhiteSpace(folderId))
        {
            // Reported once per process (until reset for tests) so a whole response of keyed rows
            // produces one notice.
            if (Interlocked.Exchange(ref _reportedNoKey, 1) == 0)
            {
                Telemetry.CaptureNotice(
                    "A keyed content identity arrived for a folder this device holds no key for. Those items are treated as unknown content until the folder key arrives.",
                    "folder-key-grant",
                    new[] { "keyed-content-hash-no-folder-key" });
            }

            // The keyed value is returned as is; it matches no plaintext hash, so the item reads
            // as unknown content.
            return relayValue;
        }

        if (KeyedContentHash.TryDecode(relayValue, key.AsSpan(), folderId, out var plaintext))
        {
            return plaintext;
        }

        if (Interlocked.Exchange(ref _reportedUndecodable, 1) == 0)
        {
            Telemetry.CaptureNotice(
                "A keyed content identity from the relay did not authenticate under this folder's key (wrong key, another folder's value, or a forged record). The item is treated as unknown content and its download fails closed.",
                "agent-sync",
                new[] { "keyed-content-hash-undecodable" });
        }

        return relayValue;
    }

    /// <summary>Decodes both content identity fields of one relay record, leaving unrelated fields untouched.</summary>
    public static ServerFileRecord FromRelay(ServerFileRecord record) =>
        FromRelay(record, ResolveKeyIfNeeded(record.ContentHash, record.LogicalContentHash), Volatile.Read(ref _folderId));

    internal static ServerFileRecord FromRelay(ServerFileRecord record, FolderKey? key, string? folderId) =>
        !KeyedContentHash.IsKeyed(record.ContentHash) && !KeyedContentHash.IsKeyed(record.LogicalContentHash)
            ? record
            : record with
            {
                ContentHash = FromRelay(record.ContentHash, key, folderId) ?? string.Empty,
                LogicalContentHash = FromRelay(record.LogicalContentHash, key, folderId),
            };

    /// <summary>Decodes both content identities on every record of a relay response.</summary>
    /// <remarks>
    /// The folder's key is resolved at most once per response and only when a keyed value is actually
    /// present, so plaintext responses pay no key read at all.
    /// </remarks>
    public static List<ServerFileRecord> FromRelay(IEnumerable<ServerFileRecord> records)
    {
        FolderKey? key = null;
        var resolved = false;
        var folderId = Volatile.Read(ref _folderId);
        var decoded = new List<ServerFileRecord>();
        foreach (var record in records)
        {
            // The key is resolved on the first keyed record only, and the same key is reused for
            // the rest of the response.
            if (!resolved && (KeyedContentHash.IsKeyed(record.ContentHash) || KeyedContentHash.IsKeyed(record.LogicalContentHash)))
            {
                key = ResolveKey();
                resolved = true;
            }

            decoded.Add(FromRelay(record, key, folderId));
        }

        return decoded;
    }

    /// <summary>Decodes the logical rename identity on one download material entry, leaving the rest untouched.</summary>
    public static BatchDownloadManifestEntry FromRelay(BatchDownloadManifestEntry entry) =>
        !KeyedContentHash.IsKeyed(entry.LogicalContentHash)
            ? entry
            : entry with { LogicalContentHash = FromRelay(entry.LogicalContentHash) };

    /// <summary>Decodes the content identity on one restage entry, leaving the rest untouched.</summary>
    public static RestageNeededEntry FromRelay(RestageNeededEntry entry) =>
        !KeyedContentHash.IsKeyed(entry.ContentHash)
            ? entry
            : entry with { ContentHash = FromRelay(entry.ContentHash) };

    private static FolderKey? ResolveKeyIfNeeded(string? first, string? second) =>
        KeyedContentHash.IsKeyed(first) || KeyedContentHash.IsKeyed(second) ? ResolveKey() : null;

    /// <summary>Whether this device holds the folder key integrity recovery decodes keyed paths with.</summary>
    internal static bool HasKeyForHistoryRecovery => ResolveKey() is not null;

    /// <summary>
    /// The folder key: the test override when set, then the configured folder root's handoff, then the
    /// per-user direct-runner override. The most recent non-null read is kept so one failed refresh
    /// never flips which plaintext this device will announce; an absent key leaves the last resolved
    /// one in place.
    /// </summary>
    private static FolderKey? ResolveKey()
    {
        var fresh = ReadKey();
        if (fresh is not null)
        {
            // Only a successful read replaces the cache, so one failed refresh falls back to the
            // previous key instead of losing it.
            Volatile.Write(ref _lastKey, fresh);
            return fresh;
        }

        return Volatile.Read(ref _lastKey);
    }

    private static FolderKey? ReadKey()
    {
        var provider = Volatile.Read(ref _keyProviderOverride);
        if (provider is not null)
        {
            // A test provider wins even when it returns null; no handoff or environment fallback
            // is tried then.
            return provider();
        }

        var folderRoot = Volatile.Read(ref _folderRoot);
        if (!string.IsNullOrWhiteSpace(folderRoot))
        {
            // With a configured root the environment override is never consulted, even when the
            // handoff yields no key.
            return FolderKeyHandoff.TryReadConfigured(folderRoot);
        }

        var keyPath = Environment.GetEnvironmentVariable("VELLATOR_FOLDER_KEY_PATH");
        return string.IsNullOrWhiteSpace(keyPath) ? null : FolderKeyHandoff.TryReadPath(keyPath);
    }

    /// <summary>Derives the local sync folder a service file belongs to: the parent of its enclosing .vellator directory.</summary>
    internal static string? SyncRootForServiceFile(string path)
    {
        var directory = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty);
        // Walks upward from the file's directory; with no .vellator ancestor the walk ends at null
        // and the result is null.
        while (directory is not null && !string.Equals(directory.Name, ".vellator", StringComparison.Ordinal))
        {
            directory = directory.Parent;
        }

        return directory?.Parent?.FullName;
    }

    /// <summary>Replaces the configured folder, folder id, and key source for focused tests.</summary>
    internal static void ConfigureForTests(string? folderId, Func<FolderKey?> keyProvider)
    {
        Volatile.Write(ref _folderRoot, null);
        Volatile.Write(ref _folderId, folderId);
        Volatile.Write(ref _keyProviderOverride, keyProvider);
        Volatile.Write(ref _lastKey, null);
        // Resetting the once-only flags lets each test observe its own first notice.
        Interlocked.Exchange(ref _reportedNoKey, 0);
        Interlocked.Exchange(ref _reportedUndecodable, 0);
        lock (ReportedGateClosedFolders)
        {
            ReportedGateClosedFolders.Clear();
        }
    }
}

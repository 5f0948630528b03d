/*
 * Keeps a JSON file of pending Share Link create requests ("retry intents") and the end-to-end key
 * material tied to each request's operation id. Key material stays in the injected secure token
 * store under a name hashed from account scope and operation id, while the request details go to
 * the file. Every file operation reads the whole list, changes it in memory and writes it back
 * under two locks taken in the same order everywhere. The first lock is per instance; the second
 * is shared by all instances whose paths resolve to the same full path. Keys are returned only if
 * the store's backend generation is unchanged, and, on the production profile, only if the current
 * process still holds custody.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Durable local record for an in-flight Share Link create request.</summary>
internal sealed class ShareLinkRetryIntentStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading the
    /// file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One lock object per full file path, shared across instances, so two stores built on the same
    /// file cannot interleave their read-modify-write cycles.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> PathGates =
        new(StringComparer.Ordinal);
    private readonly string _path;
    private readonly object _pathGate;
    private readonly ISecureTokenStore _secureStore;
    private readonly bool _usesProductionCustodyProfile;
    private readonly object _gate = new();

    internal ShareLinkRetryIntentStore(string? path = null, ISecureTokenStore? secureStore = null)
    {
        // The production custody profile applies only when both the path and the secure store are
        // defaulted; passing either one turns off the process-custody checks below.
        _usesProductionCustodyProfile = path is null && secureStore is null;
        _path = path ?? LauncherRuntimeOptions.GetVellaTorPath("share-link-retry-intent.json");
        // Keyed by the full path, so a relative path and its absolute form resolve to the same
        // gate.
        _pathGate = PathGates.GetOrAdd(
            Path.GetFullPath(_path),
            _ => new object());
        _secureStore = secureStore ?? SecureTokenStore.Create();
    }

    /// <summary>
    /// Gets a new operation id together with a 32-byte key and an 8-byte nonce prefix. When the
    /// secure store implements IMacFreshShareCustody, it uses that. If that store reports failure,
    /// the call returns false; if it reports anything other than Found, the call falls through to a
    /// random id and TryLoadOrCreateE2eKeys. On any failure, every out value is emptied.
    /// </summary>
    internal bool TryCreateFreshE2eKeys(
        string accountScope,
        string serverUrl,
        out string operationId,
        out byte[] key,
        out byte[] noncePrefix)
    {
        operationId = "";
        key = [];
        noncePrefix = [];
        try
        {
            if (_usesProductionCustodyProfile && !MacOwnKeyCustody.IsCurrentProcessCustody())
                return false;
            // Captured before any read so a backend switch during this call can be detected
            // afterwards.
            var generation = _secureStore.BackendGeneration;
            if (_secureStore is IMacFreshShareCustody freshCustody)
            {
                // Never publish a key/id pair generated outside the app-owned
                // Keychain/file boundary.
                var record = freshCustody.CreateFreshShareOperation(accountScope, serverUrl);
                if (record.IsFailure)
                    return false;
                if (record.State == SecureStoreState.Found)
                {
                    // A record without an operation id in 32-hex-digit "N" form, or with the
                    // all-zero GUID, is rejected.
                    var value = JsonSerializer.Deserialize<MacFreshShareOperation>(record.Value!, (JsonSerializerOptions?)null);
                    if (value is null
                        || !Guid.TryParseExact(value.OperationId, "N", out var parsedOperationId)
                        || parsedOperationId == Guid.Empty)
                        return false;
                    // The packed value holds 40 bytes: bytes 0 to 31 become the key and bytes 32
                    // to 39 the nonce prefix. The range slices are new arrays, so zeroing the
                    // decoded buffer in the finally block leaves them intact.
                    var keys = Convert.FromBase64String(value.PackedKeys);
                    try
                    {
                        if (keys.Length != 40)
                            return false;
                        key = keys[..32];
                        noncePrefix = keys[32..];
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(keys);
                    }
                    // If the backend generation moved or custody was lost while reading, the
                    // copies already handed out are wiped and the call fails.
                    if (_secureStore.BackendGeneration != generation
                        || (_usesProductionCustodyProfile && !MacOwnKeyCustody.IsCurrentProcessCustody()))
                    {
                        CryptographicOperations.ZeroMemory(key);
                        CryptographicOperations.ZeroMemory(noncePrefix);
                        key = [];
                        noncePrefix = [];
                        return false;
                    }
                    operationId = value.OperationId;
                    return true;
                }
            }
            operationId = Guid.NewGuid().ToString("N");
            if (TryLoadOrCreateE2eKeys(accountScope, operationId, allowCreate: true, out key, out noncePrefix))
                return true;
        }
        catch
        {
            // Also reached on bad Base64 or JSON; any key slices already made are wiped before the
            // values are reset below.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(noncePrefix);
        }
        operationId = "";
        key = [];
        noncePrefix = [];
        return false;
    }

    /// <summary>
    /// Reads the key material stored for this scope and operation. It creates it only when the
    /// store reports NotFound and allowCreate is true. Any other read state, such as a failure,
    /// gives no value and returns false.
    /// </summary>
    internal bool TryLoadOrCreateE2eKeys(
        string accountScope,
        string operationId,
        bool allowCreate,
        out byte[] key,
        out byte[] noncePrefix)
    {
        key = [];
        noncePrefix = [];
        var name = E2eKeyName(accountScope, operationId);
        try
        {
            if (_usesProductionCustodyProfile && !MacOwnKeyCustody.IsCurrentProcessCustody())
                return false;
            var generation = _secureStore.BackendGeneration;
            var read = _secureStore.ReadSecretState(name);
            var existing = read.State == SecureStoreState.Found
                ? read.Value
                : null;
            if (read.State == SecureStoreState.NotFound && allowCreate)
            {
                // The factory packs a fresh key followed by a nonce prefix into one buffer,
                // Base64-encodes it, and zeroes every intermediate array. Only the encoded string
                // leaves the lambda.
                var created = _secureStore.CreateSecret(name, () =>
                {
                    var generated = (
                        VellaTor.Core.Transfers.ShareLinkE2eProtocol.CreateKey(),
                        VellaTor.Core.Transfers.ShareLinkE2eProtocol.CreateNoncePrefix());
                    var packed = new byte[generated.Item1.Length + generated.Item2.Length];
                    generated.Item1.CopyTo(packed, 0);
                    generated.Item2.CopyTo(packed, generated.Item1.Length);
                    CryptographicOperations.ZeroMemory(generated.Item1);
                    CryptographicOperations.ZeroMemory(generated.Item2);
                    var value = Convert.ToBase64String(packed);
                    CryptographicOperations.ZeroMemory(packed);
                    return value;
                });
                // Whatever CreateSecret reports as Found is used as the material; any other state
                // yields false at the next check.
                existing = created.State == SecureStoreState.Found ? created.Value : null;
            }
            if (string.IsNullOrWhiteSpace(existing))
                return false;
            var material = Convert.FromBase64String(existing);
            // A stored value that decodes to anything but 40 bytes is treated as unusable rather
            // than truncated or padded.
            if (material.Length != 40)
            {
                CryptographicOperations.ZeroMemory(material);
                return false;
            }
            key = material[..32];
            noncePrefix = material[32..];
            CryptographicOperations.ZeroMemory(material);
            // Same generation and custody recheck as in TryCreateFreshE2eKeys, so keys are never
            // returned across a backend change.
            if (_secureStore.BackendGeneration != generation
                || (_usesProductionCustodyProfile && !MacOwnKeyCustody.IsCurrentProcessCustody()))
            {
                CryptographicOperations.ZeroMemory(key);
                CryptographicOperations.ZeroMemory(noncePrefix);
                key = [];
                noncePrefix = [];
                return false;
            }
            return true;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(noncePrefix);
            key = [];
            noncePrefix = [];
            return false;
        }
    }

    /// <summary>
    /// Counts an already-missing secret as success. Any read state other than Found or NotFound, or
    /// an exception, reports false so the caller knows the secret may still exist.
    /// </summary>
    internal bool TryClearE2eKeys(string accountScope, string operationId)
    {
        try
        {
            var name = E2eKeyName(accountScope, operationId);
            var current = _secureStore.ReadSecretState(name);
            return current.State switch
            {
                SecureStoreState.Found => _secureStore.ClearSecret(name),
                SecureStoreState.NotFound => true,
                _ => false
            };
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The newline separates the two parts, so scope "ab" with id "c" and scope "a" with id "bc"
    /// hash differently. The name is the prefix followed by 64 uppercase hex digits.
    /// </summary>
    internal static string E2eKeyName(string accountScope, string operationId)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(
            accountScope + "\n" + operationId));
        return "sharelink-e2e-v1-" + Convert.ToHexString(hash);
    }

    /// <summary>
    /// The success flag separates an unreadable or corrupt file (false with an empty list) from a
    /// missing or empty one (true with an empty list).
    /// </summary>
    internal ShareLinkRetryIntentLoad Load()
    {
        lock (_gate)
        {
            lock (_pathGate)
            {
                try
                {
                    return new ShareLinkRetryIntentLoad(
                        true,
                        ReadIntents());
                }
                catch (Exception ex)
                {
                    VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail(
                        "SHARELINK",
                        "retry-intent-load",
                        "retry intent store unreadable",
                        ex);
                    return new ShareLinkRetryIntentLoad(
                        false,
                        Array.Empty<ShareLinkRetryIntent>());
                }
            }
        }
    }

    internal bool TrySave(ShareLinkRetryIntent intent)
        => TrySave(intent, out _);

    /// <summary>
    /// Replaces every stored intent that matches the same request with the given one, which is
    /// appended last. The out list names the operation ids that were displaced. For example, if
    /// stored matches carry ids A and B and the new intent's id is B, the out list is just [A].
    /// </summary>
    internal bool TrySave(
        ShareLinkRetryIntent intent,
        out IReadOnlyList<string> replacedOperationIds)
    {
        replacedOperationIds = [];
        lock (_gate)
        {
            lock (_pathGate)
            {
                var temporaryPath = _path + ".tmp-" + Guid.NewGuid().ToString("N");
                try
                {
                    var intents = ReadIntents();
                    var replaced = intents
                        .Where(existing => MatchesRequest(existing, intent))
                        .Select(existing => existing.OperationId)
                        .Where(id => !string.Equals(id, intent.OperationId, StringComparison.Ordinal))
                        .Distinct(StringComparer.Ordinal)
                        .ToArray();
                    // Removal reuses the same predicate as the replaced-id query, so the two stay
                    // consistent.
                    intents.RemoveAll(existing => MatchesRequest(existing, intent));
                    intents.Add(intent);

                    WriteIntents(temporaryPath, intents);
                    replacedOperationIds = replaced;
                    return true;
                }
                catch (Exception ex)
                {
                    VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail(
                        "SHARELINK",
                        "retry-intent-save",
                        "recording the retry intent failed",
                        ex);
                    return false;
                }
                finally
                {
                    // Only a write that failed before the move leaves the temporary file behind;
                    // errors while deleting it are ignored so they cannot change the result.
                    try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
                }
            }
        }
    }

    internal bool TryClear(ShareLinkRetryIntent intent)
        => TryClear(intent, out _);

    /// <summary>
    /// Unlike TrySave, every matching operation id is reported, including any that equals the given
    /// intent's id. If nothing is left, the file is deleted instead of writing an empty list.
    /// </summary>
    internal bool TryClear(
        ShareLinkRetryIntent intent,
        out IReadOnlyList<string> removedOperationIds)
    {
        removedOperationIds = [];
        lock (_gate)
        {
            lock (_pathGate)
            {
                var temporaryPath = _path + ".tmp-" + Guid.NewGuid().ToString("N");
                try
                {
                    var intents = ReadIntents();
                    var removed = intents
                        .Where(existing => MatchesRequest(existing, intent))
                        .Select(existing => existing.OperationId)
                        .Distinct(StringComparer.Ordinal)
                        .ToArray();
                    intents.RemoveAll(existing => MatchesRequest(existing, intent));
                    if (intents.Count == 0)
                    {
                        if (File.Exists(_path))
                            File.Delete(_path);
                    }
                    else
                    {
                        WriteIntents(temporaryPath, intents);
                    }
                    removedOperationIds = removed;
                    return true;
                }
                catch (Exception ex)
                {
                    VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail(
                        "SHARELINK",
                        "retry-intent-clear",
                        "clearing the retry intent failed",
                        ex);
                    return false;
                }
                finally
                {
                    try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
                }
            }
        }
    }

    /// <summary>
    /// Drops every intent whose IsComplete is false. When all are complete, it returns true without
    /// touching the file; when none are, it deletes the file.
    /// </summary>
    internal bool TryRetireUnsafeIntents()
    {
        lock (_gate)
        {
            lock (_pathGate)
            {
                var temporaryPath = _path + ".tmp-" + Guid.NewGuid().ToString("N");
                try
                {
                    var intents = ReadIntents();
                    var safe = intents
                        .Where(intent => intent.IsComplete)
                        .ToList();
                    if (safe.Count == intents.Count)
                        return true;
                    if (safe.Count == 0)
                    {
                        if (File.Exists(_path))
                            File.Delete(_path);
                    }
                    else
                    {
                        WriteIntents(temporaryPath, safe);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail(
                        "SHARELINK",
                        "retry-intent-retire",
                        "retiring unsafe retry intents failed",
                        ex);
                    return false;
                }
                finally
                {
                    try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
                }
            }
        }
    }

    /// <summary>
    /// Removes legacy-shaped intents matching the given request and returns false when none
    /// matched, leaving the file untouched. The list named legacy holds the intents that are kept.
    /// </summary>
    internal bool TryRetireLegacyMatch(
        string serverUrl,
        string filePath,
        string recipientEmail,
        int expiresInHours)
    {
        lock (_gate)
        {
            lock (_pathGate)
            {
                var temporaryPath = _path + ".tmp-" + Guid.NewGuid().ToString("N");
                try
                {
                    var intents = ReadIntents();
                    var legacy = intents
                        .Where(intent =>
                            !IsLegacyMatch(
                                intent,
                                serverUrl,
                                filePath,
                                recipientEmail,
                                expiresInHours))
                        .ToList();
                    if (legacy.Count == intents.Count)
                        return false;
                    if (legacy.Count == 0)
                    {
                        if (File.Exists(_path))
                            File.Delete(_path);
                    }
                    else
                    {
                        WriteIntents(temporaryPath, legacy);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail(
                        "SHARELINK",
                        "retry-intent-legacy-retire",
                        "retiring the matching legacy retry intent failed",
                        ex);
                    return false;
                }
                finally
                {
                    try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
                }
            }
        }
    }

    /// <summary>
    /// A lookup failure is logged and reported as a match, so callers see true whenever the file
    /// cannot be read or parsed.
    /// </summary>
    internal bool HasLegacyMatch(
        string serverUrl,
        string filePath,
        string recipientEmail,
        int expiresInHours)
    {
        lock (_gate)
        {
            lock (_pathGate)
            {
                try
                {
                    return ReadIntents().Any(intent =>
                        IsLegacyMatch(
                            intent,
                            serverUrl,
                            filePath,
                            recipientEmail,
                            expiresInHours));
                }
                catch (Exception ex)
                {
                    VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail(
                        "SHARELINK",
                        "retry-intent-legacy",
                        "legacy retry intent lookup failed",
                        ex);
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// Matches only intents flagged IsLegacy. The path counts as equal on an exact ordinal match or
    /// when ShareLinkPathIdentity treats the two paths as equivalent.
    /// </summary>
    private static bool IsLegacyMatch(
        ShareLinkRetryIntent intent,
        string serverUrl,
        string filePath,
        string recipientEmail,
        int expiresInHours)
        => intent.IsLegacy &&
            string.Equals(intent.ServerUrl, serverUrl, StringComparison.Ordinal) &&
            string.Equals(intent.RecipientEmail, recipientEmail, StringComparison.Ordinal) &&
            intent.ExpiresInHours == expiresInHours &&
            (string.Equals(intent.FilePath, filePath, StringComparison.Ordinal) ||
             ShareLinkPathIdentity.PathsEquivalent(intent.FilePath, filePath));

    /// <summary>
    /// Reads the current list shape first. If the JSON has no intents array, it rereads the text as
    /// the single-object legacy shape and wraps it as one intent, filling the fields that shape
    /// lacks with empty strings, true and null. A JSON null yields an empty list.
    /// </summary>
    private List<ShareLinkRetryIntent> ReadIntents()
    {
        if (!File.Exists(_path))
            return [];

        var json = File.ReadAllText(_path);
        var state = JsonSerializer.Deserialize<ShareLinkRetryIntentState>(json, JsonOptions);
        if (state?.Intents is not null)
            return state.Intents.ToList();

        var legacy = JsonSerializer.Deserialize<LegacyShareLinkRetryIntent>(json, JsonOptions);
        return legacy is null
            ? []
            : [new ShareLinkRetryIntent(
                string.Empty,
                legacy.ServerUrl,
                legacy.FilePath,
                legacy.RecipientEmail,
                legacy.ExpiresInHours,
                legacy.OperationId,
                string.Empty,
                true,
                null)];
    }

    /// <summary>
    /// The list is written in full to a unique temporary file and then moved over the target, so
    /// the target is replaced by one move rather than rewritten in place.
    /// </summary>
    private void WriteIntents(string temporaryPath, IReadOnlyList<ShareLinkRetryIntent> intents)
    {
        var directory = Path.GetDirectoryName(_path);
        if (string.IsNullOrWhiteSpace(directory))
            throw new InvalidOperationException("Retry intent path has no directory.");
        Directory.CreateDirectory(directory);
        File.WriteAllText(
            temporaryPath,
            JsonSerializer.Serialize(new ShareLinkRetryIntentState(intents), JsonOptions));
        File.Move(temporaryPath, _path, overwrite: true);
    }

    /// <summary>
    /// Two intents describe the same request when scope, server, recipient and expiry match
    /// ordinally, the paths are equivalent, and the content hashes match ignoring case, so hex "AB"
    /// equals "ab". The operation id plays no part.
    /// </summary>
    private static bool MatchesRequest(
        ShareLinkRetryIntent left,
        ShareLinkRetryIntent right)
        => string.Equals(left.AccountScope, right.AccountScope, StringComparison.Ordinal) &&
            string.Equals(left.ServerUrl, right.ServerUrl, StringComparison.Ordinal) &&
            PathsEquivalent(left.FilePath, right.FilePath) &&
            string.Equals(left.RecipientEmail, right.RecipientEmail, StringComparison.Ordinal) &&
            left.ExpiresInHours == right.ExpiresInHours &&
            string.Equals(left.ContentHash, right.ContentHash, StringComparison.OrdinalIgnoreCase);

    private static bool PathsEquivalent(string left, string right)
        => ShareLinkPathIdentity.PathsEquivalent(left, right);

    /// <summary>
    /// Top-level shape of the file: a single object whose intents property holds the list.
    /// </summary>
    private sealed record ShareLinkRetryIntentState(
        IReadOnlyList<ShareLinkRetryIntent> Intents);

    /// <summary>
    /// Single-object file shape without account scope or content hash, read only as a fallback in
    /// ReadIntents.
    /// </summary>
    private sealed record LegacyShareLinkRetryIntent(
        string ServerUrl,
        string FilePath,
        string RecipientEmail,
        int ExpiresInHours,
        string OperationId);
}

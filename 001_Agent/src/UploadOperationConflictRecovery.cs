using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;

/// <summary>
/// An Agent upload whose operation id was reserved for a different identity form (an actually-keyed id vs its
/// plaintext form) is a terminal 409 operation_conflict the queue can never clear on its own. This asks the relay
/// whether the holding entry is satisfied by the bytes this client already has, keeps restage hints when it is not,
/// and otherwise re-mints the operation id a bounded number of times per (path, content hash).
/// Any other 409 path is unchanged.
/// </summary>
internal static class UploadOperationConflictRecovery
{
    public const int MaxRemintsPerEntry = 3;
    private static int _reported;
    private static int _reportedExhausted;

    /// <summary>Process-lifetime per-(path, content hash) re-mint counter; after the bound the recovery path stops
    /// retrying and the entry just stays queued under the folder backoff.</summary>
    private static readonly Dictionary<string, int> Remints =
        new Dictionary<string, int>(StringComparer.Ordinal);

    private sealed record ProofAuthority(string Relay, string Credential, string Device, string Folder);
    private sealed record EntryIdentity(string Operation, string ObjectPath, string Path, string Hash);
    private sealed record RelaySatisfaction(string Status, ServerFileRecord Head);

    private sealed class RestageContext
    {
        public ProofAuthority? Authority;
        public readonly Dictionary<EntryIdentity, int> Versions = new Dictionary<EntryIdentity, int>();
    }

    private static readonly object HeadReadGate = new object();
    private static UploadConflictRecoveryScope? _activeScope;

    internal static Action<string, string, string[]> NoticeSink = (message, category, fingerprint) => Telemetry.CaptureNotice(message, category, fingerprint);

    private const int MaxRestageHints = 128;

    /// <summary>
    /// Hints are keyed weakly by the queue store, so they vanish with the store; ForgetQueue drops
    /// them earlier.
    /// </summary>
    private static ConditionalWeakTable<DurableUploadQueueStore, RestageContext> RestageContexts = new();

    public static UploadConflictRecoveryScope BeginScope(string serverUrl, string folderId, string accountId, string deviceId)
    {
        // Replacing the active scope makes every earlier scope stale for IsCurrentScope and
        // HeadUnreadable.
        lock (HeadReadGate) return _activeScope = new UploadConflictRecoveryScope(ServerOrigin(serverUrl), folderId, accountId, deviceId);
    }

    public static UploadConflictRecoveryScope CaptureScope(string serverUrl, string folderId)
    {
        lock (HeadReadGate)
        {
            var origin = ServerOrigin(serverUrl);
            var active = _activeScope;
            // A folder or origin other than the active one gets a detached scope with blank
            // account and device, which is never current and so never reports.
            return active != null && active.ServerOrigin == origin && active.FolderId == folderId ? active : new(origin, folderId, string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Query and fragment are dropped and a trailing slash trimmed, so URLs differing only there
    /// map to the same scope.
    /// </summary>
    private static string ServerOrigin(string serverUrl) => new Uri(serverUrl).GetLeftPart(UriPartial.Path).TrimEnd('/');

    public static bool IsCurrentScope(UploadConflictRecoveryScope scope)
    {
        lock (HeadReadGate) return ReferenceEquals(scope, _activeScope);
    }

    public static void NoteRelayHeadsRead(UploadConflictRecoveryScope scope)
    {
        lock (HeadReadGate)
        {
            if (ReferenceEquals(scope, _activeScope)) scope.HeadReadReported = false;
        }
    }

    /// <summary>A complete bounded listing's head for this identity. Callers at report/exit points (no re-list is in
    /// flight there) use this to retract an optimistic delta hold instead of reporting data-safety work as outstanding.</summary>
    public static RelayHeadLookupResult LookupRelayHead(IEnumerable<ServerFileRecord>? decodedRecords, string relativePath, string plaintextHash)
    {
        // A null listing means the listing could not be read, which differs from an empty listing
        // (NoMatch).
        if (decodedRecords == null) return new(RelayHeadLookupState.Unreadable, null);
        // The newest version for the path wins; a deleted newest record means NoMatch even when an
        // older version holds the hash.
        var head = decodedRecords.Where(r => string.Equals(r.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase)).MaxBy(r => r.Version);
        // A live head that is malformed or still carries a keyed hash cannot be compared with the
        // plaintext hash, so it is Unverifiable, not NoMatch.
        if (head is { IsDeleted: false } && (!ValidHeadShape(head) || KeyedContentHash.IsKeyed(head.ContentHash))) return new(RelayHeadLookupState.Unverifiable, null);
        return head is { IsDeleted: false }
               && !string.IsNullOrWhiteSpace(plaintextHash) && string.Equals(head.ContentHash, plaintextHash, StringComparison.OrdinalIgnoreCase)
            ? new(RelayHeadLookupState.Holds, head)
            : new(RelayHeadLookupState.NoMatch, null);
    }

    /// <summary>Terminal operation_conflict is a 409 whose body carries the "operation_conflict" token.</summary>
    public static bool IsOperationConflict(HttpStatusCode status, string? body) =>
        status == HttpStatusCode.Conflict && body != null && body.Contains("\"operation_conflict\"", StringComparison.Ordinal);

    /// <summary>The newest listed record for the path when it is live and carries the given plaintext hash;
    /// otherwise null.</summary>
    public static ServerFileRecord? RelayHeadHolding(IEnumerable<ServerFileRecord> decodedRecords,
        string relativePath, string plaintextHash) =>
        decodedRecords
            .Where(r => string.Equals(r.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase))
            .MaxBy(r => r.Version) is { IsDeleted: false } head
            && !string.IsNullOrWhiteSpace(plaintextHash)
            && string.Equals(head.ContentHash, plaintextHash, StringComparison.OrdinalIgnoreCase)
            ? head
            : null;

    /// <summary>True when keyed content identity may not disclose the plaintext hash, so an operation conflict may be
    /// the same content in the other identity form.</summary>
    public static bool OperationConflictMayBeOtherForm => !KeyedContentIdentity.MayDisclosePlaintextHash;

    private static string Header(HttpClient client, string name) =>
        client.DefaultRequestHeaders.TryGetValues(name, out var values) ? string.Join("\n", values) : string.Empty;

    private static ProofAuthority Authority(HttpClient client, string serverUrl)
    {
        // Only a SHA-256 hex of the Authorization and X-Api-Token values is kept, so the context
        // can tell when credentials change without holding the raw token.
        string raw = (client.DefaultRequestHeaders.Authorization?.ToString() ?? string.Empty) + "\n" + Header(client, "X-Api-Token");
        return new ProofAuthority(serverUrl.TrimEnd('/'), System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw))), Header(client, "X-Device-Id"), Header(client, "X-Folder-Id"));
    }

    /// <summary>
    /// Path and hash are upper-cased and the object path is made absolute, so the same entry gives
    /// an equal key however its case or path form arrives; ForgetRetiredEntry must upper-case the
    /// same way to match.
    /// </summary>
    private static EntryIdentity Identity(DurableUploadQueueEntry entry) => new(entry.OperationId, Path.GetFullPath(entry.ObjectPath), entry.RelativePath.ToUpperInvariant(), entry.ContentHash.ToUpperInvariant());

    private static RestageContext Context(DurableUploadQueueStore queue, ProofAuthority authority)
    {
        var context = RestageContexts.GetValue(queue, _ => new());
        // A change of authority (token hash, device, folder or relay URL) discards every retained
        // hint, because a base version seen under one credential or folder must not seed a
        // reservation under another. Records compare by value, so an identical header set keeps
        // the hints.
        lock (context) { if (context.Authority != authority) { context.Versions.Clear(); context.Authority = authority; } }
        return context;
    }

    /// <summary>Whether a restage base version is retained for this entry under the current authority.</summary>
    public static bool HasRestageBaseVersion(HttpClient client, string serverUrl, DurableUploadQueueStore queue, DurableUploadQueueEntry entry)
    {
        var authority = Authority(client, serverUrl);
        var context = Context(queue, authority);
        lock (context) return context.Authority == authority && context.Versions.ContainsKey(Identity(entry));
    }

    /// <summary>Supplies the observed base for a fresh reservation: the declared base raised to a retained restage
    /// base version, when one is held for this entry.</summary>
    public static int? ResolveRestageBaseVersion(HttpClient client, string serverUrl, DurableUploadQueueStore queue,
        DurableUploadQueueEntry entry, int? declaredBaseVersion)
    {
        var authority = Authority(client, serverUrl);
        var context = Context(queue, authority);
        lock (context)
            return context.Authority == authority && declaredBaseVersion.HasValue && context.Versions.TryGetValue(Identity(entry), out var version)
                ? Math.Max(version, declaredBaseVersion.Value)
                : declaredBaseVersion;
    }

    /// <summary>Removes the retained restage hints for the given operation id, path and content hash.</summary>
    public static void ForgetRetiredEntry(DurableUploadQueueStore queue, string operationId, string relativePath, string contentHash)
    {
        if (!RestageContexts.TryGetValue(queue, out var context)) return;
        lock (context)
        {
            foreach (var key in context.Versions.Keys.Where(key => key.Operation == operationId && key.Path == relativePath.ToUpperInvariant() && key.Hash == contentHash.ToUpperInvariant()).ToArray())
                context.Versions.Remove(key);
        }
    }

    public static void ForgetQueue(DurableUploadQueueStore queue) => RestageContexts.Remove(queue);

    private static bool ValidHeadShape(ServerFileRecord head) =>
        !string.IsNullOrWhiteSpace(head.Id) && !string.IsNullOrWhiteSpace(head.RelativePath) &&
        !string.IsNullOrWhiteSpace(head.ContentHash) && head.Version > 0 && head.Size >= 0;

    /// <summary>Returns the confirmed head when the relay reports the upload satisfied; otherwise null.</summary>
    public static async Task<ServerFileRecord?> ConfirmRelayHeadAsync(HttpClient client, string serverUrl,
        DurableUploadQueueStore queue, DurableUploadQueueEntry entry, ServerFileRecord candidate, CancellationToken cancellationToken)
    {
        var result = await ConfirmRelayHeadDispositionAsync(client, serverUrl, queue, entry, candidate, cancellationToken);
        return result.State == RelayHeadConfirmationState.Satisfied ? result.Head : null;
    }

    /// <summary>Exact entry↔relay identity confirmation. The optional authority callback is evaluated before the
    /// request and before any relay proof or restage hint is accepted.</summary>
    public static async Task<RelayHeadConfirmationResult> ConfirmRelayHeadDispositionAsync(HttpClient client, string serverUrl,
        DurableUploadQueueStore queue, DurableUploadQueueEntry entry, ServerFileRecord candidate,
        CancellationToken cancellationToken, Func<bool>? hasCurrentAuthority = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The authority callback runs before the request, after it and after parsing, since each
        // await can span a scope switch.
        if (hasCurrentAuthority?.Invoke() == false) return new(RelayHeadConfirmationState.Unverifiable);
        if (!ValidHeadShape(candidate)) return new(RelayHeadConfirmationState.Unverifiable);
        var authority = Authority(client, serverUrl);
        var context = Context(queue, authority);
        var folder = candidate.FolderId ?? authority.Folder;
        // A candidate without a folder falls back to the client's X-Folder-Id; if both are blank
        // or they differ, the relay could be asked about another folder, so nothing is sent.
        if (string.IsNullOrWhiteSpace(folder) || folder != authority.Folder) return new(RelayHeadConfirmationState.Unverifiable);
        var url = $"{serverUrl.TrimEnd('/')}/files/upload-satisfied?recordId={Uri.EscapeDataString(candidate.Id)}" +
                  $"&relativePath={Uri.EscapeDataString(candidate.RelativePath)}&version={candidate.Version}";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
        request.Headers.Authorization = client.DefaultRequestHeaders.Authorization;
        if (authority.Device.Length > 0) request.Headers.TryAddWithoutValidation("X-Device-Id", authority.Device);
        request.Headers.TryAddWithoutValidation("X-Folder-Id", authority.Folder);
        cancellationToken.ThrowIfCancellationRequested();
        if (hasCurrentAuthority?.Invoke() == false) return new(RelayHeadConfirmationState.Unverifiable);
        using var response = await client.SendAsync(request, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (hasCurrentAuthority?.Invoke() == false) return new(RelayHeadConfirmationState.Unverifiable);
        // 401 and 403 are raised as HttpRequestException so credential failures surface to the
        // caller instead of being folded into Unverifiable.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) response.EnsureSuccessStatusCode();
        // A 409 is read on purpose: restage_required arrives with that status.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Conflict) return new(RelayHeadConfirmationState.Unverifiable);
        RelaySatisfaction? proof;
        try { proof = await response.Content.ReadFromJsonAsync<RelaySatisfaction>(cancellationToken); }
        catch (System.Text.Json.JsonException) { return new(RelayHeadConfirmationState.Unverifiable); }
        cancellationToken.ThrowIfCancellationRequested();
        if (hasCurrentAuthority?.Invoke() == false) return new(RelayHeadConfirmationState.Unverifiable);
        var proofHead = proof?.Head;
        // The authority is recomputed after the await; if the client's headers changed while the
        // request was in flight, the proof belongs to the old authority and is dropped.
        if (proofHead is null || !ValidHeadShape(proofHead) || Authority(client, serverUrl) != authority) return new(RelayHeadConfirmationState.Unverifiable);
        var head = KeyedContentIdentity.FromRelay(proofHead);
        // Every field of the relay's head must match the candidate and the entry, including the
        // entry's own non-blank content hash, before the answer counts as satisfied or
        // restage_required; a mismatch anywhere is unverifiable rather than a guess.
        if (head.IsDeleted || head.Id != candidate.Id || head.Version != candidate.Version ||
            head.FolderId != folder || !head.RelativePath.Equals(candidate.RelativePath, StringComparison.OrdinalIgnoreCase) ||
            !candidate.RelativePath.Equals(entry.RelativePath, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(entry.ContentHash) ||
            !string.Equals(head.ContentHash, entry.ContentHash, StringComparison.OrdinalIgnoreCase))
            return new(RelayHeadConfirmationState.Unverifiable);
        lock (context)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked again under the lock because another caller may have reset the context to a
            // new authority between the response and here.
            if (hasCurrentAuthority?.Invoke() == false || context.Authority != authority) return new(RelayHeadConfirmationState.Unverifiable);
            if (response.IsSuccessStatusCode && proof!.Status == "satisfied")
            {
                context.Versions.Remove(Identity(entry));
                return new(RelayHeadConfirmationState.Satisfied, head);
            }
            if (response.StatusCode == HttpStatusCode.Conflict && proof!.Status == "restage_required")
            {
                // Hints are capped at MaxRestageHints (128) entries; reaching the cap drops them
                // all at once rather than evicting one, so a later reservation for a dropped entry
                // falls back to its declared base version.
                if (context.Versions.Count >= MaxRestageHints) context.Versions.Clear();
                context.Versions[Identity(entry)] = head.Version;
                return new(RelayHeadConfirmationState.RestageRequired, head);
            }
        }
        return new(RelayHeadConfirmationState.Unverifiable);
    }

    /// <summary>A 409 version_conflict body quotes the head's content hash in the other identity form; this tells
    /// whether that head is this client's own bytes.</summary>
    public static bool VersionConflictHeadHolds(string? body, string plaintextHash)
    {
        if (string.IsNullOrWhiteSpace(body) || string.IsNullOrWhiteSpace(plaintextHash)) return false;
        string? quoted;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(body);
            quoted = document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                     && document.RootElement.TryGetProperty("headContentHash", out var el)
                     && el.ValueKind == System.Text.Json.JsonValueKind.String
                ? el.GetString()
                : null;
        }
        catch (System.Text.Json.JsonException) { return false; }
        return string.Equals(KeyedContentIdentity.FromRelay(quoted), plaintextHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Reports, once per active scope, that relay heads could not be read or verified during an identity
    /// conflict, and returns the exception that keeps the entry queued under the folder backoff.</summary>
    public static RelayHeadUnreadableException HeadUnreadable(string route, UploadConflictRecoveryScope? scope = null)
    {
        lock (HeadReadGate)
        {
            scope ??= _activeScope;
            // A notice goes out only for the active scope and only once until NoteRelayHeadsRead
            // clears the flag after a successful read; a stale scope still gets the exception but
            // sends no notice.
            if (scope != null && ReferenceEquals(scope, _activeScope) && !scope.HeadReadReported)
            {
                scope.HeadReadReported = true;
                NoticeSink(HeadUnreadableNotice(route), "agent-sync", ["upload-conflict-relay-head-unreadable", route]);
            }
        }
        return new RelayHeadUnreadableException(route);
    }

    internal static string HeadUnreadableNotice(string route) =>
        "An upload met a content identity conflict that may be its own content in the other identity form, but the relay "
        + "heads could not be read or verified to check it; the entry stays queued and the folder backs off. route=" + route;

    /// <returns>True when the entry was re-minted and should be retried as-is (new operation id).</returns>
    public static bool TryRemint(
        DurableUploadQueueStore uploadQueue,
        DurableUploadQueueEntry entry,
        HttpClient? client = null,
        string? serverUrl = null)
    {
        return TryRemint(uploadQueue, entry, out _, client, serverUrl);
    }

    /// <returns>True when the entry was re-minted and the returned entry captures the fresh operation id.</returns>
    public static bool TryRemint(
        DurableUploadQueueStore uploadQueue,
        DurableUploadQueueEntry entry,
        out DurableUploadQueueEntry? remintedEntry,
        HttpClient? client = null,
        string? serverUrl = null)
    {
        remintedEntry = null;
        // Counts are per path and content hash, not per operation id, so re-minting cannot reset
        // its own bound; three re-mints per pair for the process lifetime.
        var identity = entry.RelativePath + "\n" + entry.ContentHash;
        lock (Remints)
        {
            var attempts = Remints.GetValueOrDefault(identity);
            if (attempts >= MaxRemintsPerEntry)
            {
                // Exhaustion is reported once per process, whatever the entry.
                if (Interlocked.Exchange(ref _reportedExhausted, 1) == 0) Telemetry.CaptureNotice("An upload kept getting operation_conflict after fresh operation ids; it stays queued without further re-mints.", "agent-sync", ["upload-operation-conflict-remint-exhausted"]);
                return false;
            }
            // The attempt is counted before the store call, so a failed RemintOperationId still
            // uses up one of the three.
            Remints[identity] = attempts + 1;
        }
        var fresh = uploadQueue.RemintOperationId(entry.OperationId, entry.RelativePath, entry.ContentHash);
        if (fresh == null) return false;
        // The upload session belongs to the old operation id, so it is cleared.
        remintedEntry = entry with { OperationId = fresh, UploadSessionId = null };
        if (client != null && serverUrl != null)
        {
            var authority = Authority(client, serverUrl);
            var context = Context(uploadQueue, authority);
            // A retained base version moves to the new operation id's key; otherwise the reminted
            // entry would lose its restage base.
            lock (context) if (context.Authority == authority && context.Versions.Remove(Identity(entry), out var version)) context.Versions[Identity(remintedEntry)] = version;
        }
        Console.WriteLine("[sync] Upload operation id was bound to another identity form (operation_conflict); retrying under a new operation id old=" + entry.OperationId + " new=" + fresh);
        // Reported only once per process; later re-mints only write the console line.
        if (Interlocked.Exchange(ref _reported, 1) == 0) Telemetry.CaptureNotice("An upload retry met operation_conflict (the keyed-identity gate likely flipped between attempts); the entry was given a new operation id.", "agent-sync", ["upload-operation-conflict-reminted"]);
        return true;
    }

    internal static void ResetForTests()
    {
        lock (Remints)
            Remints.Clear();
        // The table is replaced rather than cleared, so contexts held by running calls no longer
        // affect new ones.
        RestageContexts = new();
        Interlocked.Exchange(ref _reported, 0);
        Interlocked.Exchange(ref _reportedExhausted, 0);
        lock (HeadReadGate) _activeScope = null;
    }
}

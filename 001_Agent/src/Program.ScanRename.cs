using System.Net;
using System.Text;
using System.Text.Json;

internal partial class Program
{
    private static readonly JsonSerializerOptions PayloadJsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Reads a JSON response body as <typeparamref name="T" />; an empty body gives null. A body
    /// that is not valid JSON is reported as an <see cref="InvalidDataException" /> naming
    /// <paramref name="context" />.
    /// </summary>
    internal static async Task<T?> ParseJsonPayloadAsync<T>(
        HttpContent content,
        string context,
        CancellationToken cancellationToken)
    {
        var text = await content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(text))
            return default;
        try
        {
            return JsonSerializer.Deserialize<T>(text, PayloadJsonOptions);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Malformed JSON in {context} response: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Posts the rename of <paramref name="local" />'s path to <paramref name="match" />'s new path,
    /// with the usual retry policy.
    /// </summary>
    internal static Task<HttpResponseMessage> SendRenameAsync(
        string serverUrl,
        HttpClient httpClient,
        LocalStateEntry local,
        ScanRenameMatch match,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken)
    {
        return SendWithRetryAsync(ct =>
        {
            var body = new StringContent(
                JsonSerializer.Serialize(new
                {
                    oldRelativePath = local.RelativePath,
                    newRelativePath = match.NewRelativePath
                }),
                Encoding.UTF8,
                "application/json");
            return httpClient.PostAsync(serverUrl + "/rename", body, ct);
        }, retryCount, retryBaseDelay, cancellationToken);
    }

    /// <summary>
    /// Bookkeeping for a rename the relay did not confirm: under both paths' locks the old path's
    /// row is retired (when unchanged since <paramref name="local" />) and the new path is left for
    /// an ordinary upload. The cached hashes of both paths are dropped.
    /// </summary>
    internal static async Task CommitRenameBookkeepingAsync(
        LocalStateStore stateStore,
        PathLockRegistry pathLocks,
        LocalStateEntry local,
        string newRelativePath,
        string localFilePath,
        string newAbsolutePath,
        Dictionary<string, string> knownHashes,
        object gate,
        CancellationToken cancellationToken)
    {
        using (await AcquireRenameLocksAsync(pathLocks, localFilePath, newAbsolutePath, cancellationToken))
        {
            CommittedScanRenameBookkeeper.ApplyUnconfirmed(stateStore, local, newRelativePath);
        }
        NoteOwnMutation(localFilePath, knownHashes, gate);
        NoteOwnMutation(newAbsolutePath, knownHashes, gate);
    }

    /// <summary>
    /// Bookkeeping for a rename the relay committed at <paramref name="committedVersion" />: under
    /// both paths' locks the baseline moves from the old path to the new one. The old path's cached
    /// hash is dropped; the new path's is kept as <paramref name="contentHash" /> only when
    /// <paramref name="lastPushed" /> says this content is what the relay holds there.
    /// </summary>
    internal static async Task CommitRenameBookkeepingAsync(
        LocalStateStore stateStore,
        PathLockRegistry pathLocks,
        LocalStateEntry local,
        string newRelativePath,
        long committedVersion,
        string contentHash,
        long? sizeBytes,
        long? localModifiedTime,
        string oldAbsolutePath,
        string newAbsolutePath,
        Dictionary<string, string> knownHashes,
        object gate,
        bool lastPushed,
        CancellationToken cancellationToken)
    {
        using (await AcquireRenameLocksAsync(pathLocks, oldAbsolutePath, newAbsolutePath, cancellationToken))
        {
            CommittedScanRenameBookkeeper.Apply(
                stateStore,
                local,
                newRelativePath,
                checked((int)committedVersion),
                contentHash,
                sizeBytes,
                localModifiedTime);
        }
        NoteOwnMutation(oldAbsolutePath, knownHashes, gate);
        lock (gate)
        {
            if (lastPushed)
                knownHashes[newAbsolutePath] = contentHash;
            else
                knownHashes.Remove(newAbsolutePath);
        }
    }

    /// <summary>Takes both full paths' locks in ordinal order, so two renames never wait on each other.</summary>
    private static async Task<IDisposable> AcquireRenameLocksAsync(
        PathLockRegistry pathLocks,
        string oldFullPath,
        string newFullPath,
        CancellationToken cancellationToken)
    {
        var first = string.CompareOrdinal(oldFullPath, newFullPath) <= 0 ? oldFullPath : newFullPath;
        var second = ReferenceEquals(first, oldFullPath) ? newFullPath : oldFullPath;
        var firstLock = await pathLocks.AcquireAsync(first, cancellationToken);
        if (string.Equals(first, second, StringComparison.Ordinal))
            return firstLock;
        try
        {
            var secondLock = await pathLocks.AcquireAsync(second, cancellationToken);
            return new RenameLockPair(firstLock, secondLock);
        }
        catch
        {
            firstLock.Dispose();
            throw;
        }
    }

    private sealed class RenameLockPair(IDisposable first, IDisposable second) : IDisposable
    {
        public void Dispose()
        {
            second.Dispose();
            first.Dispose();
        }
    }
    /// <summary>
    /// Confirms scan-correlated renames with the relay in one changes batch: one "rename" op a
    /// match (the relay's batch route needs both paths), posted beside the single rename route.
    /// Results are keyed by old relative path. A relay that does not serve the batch (404/405)
    /// switches <see cref="ChangesBatchCapability" /> off for this process; it and a rejected
    /// batch (400/413, nothing applied) answer "not attempted" so the caller renames path by path.
    /// Any other failure counts as attempted with no results, so nothing is consumed this pass.
    /// </summary>
    internal static async Task<(bool BatchAttempted, Dictionary<string, ChangesBatchResult>? Results)> TryFetchChangesBatchAsync(
        string serverUrl,
        HttpClient httpClient,
        IEnumerable<(string OldRelativePath, string NewRelativePath)> renames,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken)
    {
        var ops = renames
            .Select(r => new { op = "rename", oldRelativePath = r.OldRelativePath, newRelativePath = r.NewRelativePath })
            .ToList();
        using var response = await SendWithRetryAsync(
            ct => httpClient.PostAsync(
                serverUrl + "/changes/batch",
                new StringContent(JsonSerializer.Serialize(new { ops }), Encoding.UTF8, "application/json"),
                ct),
            retryCount,
            retryBaseDelay,
            cancellationToken);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
        {
            ChangesBatchCapability.Supported = false;
            return (false, null);
        }

        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.RequestEntityTooLarge)
            return (false, null);

        var results = new Dictionary<string, ChangesBatchResult>(StringComparer.Ordinal);
        if (!response.IsSuccessStatusCode)
            return (true, results);

        var payload = await ParseJsonPayloadAsync<ChangesBatchResponse>(response.Content, "changes batch", cancellationToken);
        foreach (var result in payload?.Results ?? [])
        {
            if (result.OldRelativePath is { Length: > 0 } oldPath)
                results[oldPath] = result;
        }

        return (true, results);
    }
}

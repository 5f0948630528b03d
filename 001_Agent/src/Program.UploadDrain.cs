using System.Net;
using System.Text.Json;
using VellaTor.Agent;

internal partial class Program
{
    /// <summary>
    /// True for the agent's own promotion recovery artifacts: the ".vellator/replaced" area that
    /// keeps the local copy a download replaced, and the ".vellator-inbound-*" candidates a
    /// promotion writes before it installs them. These never go back to the relay as uploads.
    /// </summary>
    internal static bool IsPromotionRecoveryPath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return false;
        var segments = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length >= 2
            && string.Equals(segments[0], ".vellator", StringComparison.OrdinalIgnoreCase)
            && string.Equals(segments[1], "replaced", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return segments.Length > 0
            && segments[^1].StartsWith(".vellator-inbound-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The sync root a staged object belongs to: objects are kept under
    /// "&lt;root&gt;/.vellator/objects/…", so the root is the parent of the nearest ".vellator"
    /// directory that holds the objects store. Null for any other path.
    /// </summary>
    internal static string? RootFolderForObjectPath(string objectPath)
    {
        if (string.IsNullOrWhiteSpace(objectPath))
            return null;
        var directory = Path.GetDirectoryName(Path.GetFullPath(objectPath));
        while (directory is not null)
        {
            if (string.Equals(Path.GetFileName(directory), "objects", StringComparison.Ordinal))
            {
                var stateDirectory = Path.GetDirectoryName(directory);
                if (stateDirectory is not null
                    && string.Equals(Path.GetFileName(stateDirectory), ".vellator", StringComparison.Ordinal))
                {
                    return Path.GetDirectoryName(stateDirectory);
                }
            }
            directory = Path.GetDirectoryName(directory);
        }
        return null;
    }

    /// <summary>
    /// After a queued upload completed, the folder's stored delta signature for the path still
    /// describes the content before it; it is dropped so no later delta is computed against a base
    /// the relay no longer holds as its head. The staged object itself is left to the queue.
    /// </summary>
    internal static void RemoveSteadySignature(string objectPath, string signaturesRoot, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(signaturesRoot) || string.IsNullOrWhiteSpace(relativePath))
            return;
        var signaturePath = SignaturePathFor(signaturesRoot, relativePath);
        // The object and the signature are different files; a signature path that resolves to the
        // object is never deleted here.
        if (!string.IsNullOrWhiteSpace(objectPath)
            && string.Equals(Path.GetFullPath(objectPath), Path.GetFullPath(signaturePath), StringComparison.Ordinal))
        {
            return;
        }
        DeltaSignatureWriter.DropStale(signaturePath);
    }

    /// <summary>
    /// Reads the relay's file heads (GET /files) for the client's folder and decodes their content
    /// identities. Null when they could not be read (a failed request, an unreadable body, or an
    /// authority change while reading); 401 and 403 are raised so credential failures surface.
    /// </summary>
    internal static async Task<List<ServerFileRecord>?> ReadRelayHeadsAsync(
        string serverUrl,
        HttpClient httpClient,
        UploadConflictRecoveryScope scope,
        CancellationToken cancellationToken,
        Func<bool>? hasCurrentAuthority = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (hasCurrentAuthority?.Invoke() == false)
            return null;
        List<ServerFileRecord>? records;
        try
        {
            using var response = await httpClient.GetAsync(serverUrl.TrimEnd('/') + "/files", cancellationToken);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                response.EnsureSuccessStatusCode();
            if (!response.IsSuccessStatusCode)
                return null;
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            records = await JsonSerializer.DeserializeAsync<List<ServerFileRecord>>(
                stream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                cancellationToken);
        }
        catch (HttpRequestException exception) when (exception.StatusCode is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden))
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (records is null || records.Any(record => record is null) || hasCurrentAuthority?.Invoke() == false)
            return null;
        UploadOperationConflictRecovery.NoteRelayHeadsRead(scope);
        return KeyedContentIdentity.FromRelay(records);
    }

    /// <summary>Asks the relay whether <paramref name="candidate" /> satisfies the queued upload (see <see cref="UploadOperationConflictRecovery.ConfirmRelayHeadDispositionAsync" />).</summary>
    internal static Task<RelayHeadConfirmationResult> ConfirmRelayHeadAsync(
        string serverUrl,
        HttpClient httpClient,
        DurableUploadQueueStore queue,
        DurableUploadQueueEntry entry,
        ServerFileRecord candidate,
        CancellationToken cancellationToken,
        Func<bool>? hasCurrentAuthority = null)
        => UploadOperationConflictRecovery.ConfirmRelayHeadDispositionAsync(
            httpClient, serverUrl, queue, entry, candidate, cancellationToken, hasCurrentAuthority);

    /// <summary>
    /// The relay's current head for a conflicted queue entry: read the heads, find the newest live
    /// record for the path with the entry's content, and have the relay confirm it is this upload.
    /// Unreadable heads raise <see cref="RelayHeadUnreadableException" /> (the entry stays queued and
    /// the folder backs off); an authority change on the way yields Unverifiable.
    /// </summary>
    internal static async Task<RelayHeadLookupResult> FetchCurrentRelayHeadAsync(
        string serverUrl,
        HttpClient httpClient,
        DurableUploadQueueStore queue,
        DurableUploadQueueEntry entry,
        UploadConflictRecoveryScope scope,
        CancellationToken cancellationToken,
        Func<bool>? hasCurrentAuthority = null)
    {
        var heads = await ReadRelayHeadsAsync(serverUrl, httpClient, scope, cancellationToken, hasCurrentAuthority);
        cancellationToken.ThrowIfCancellationRequested();
        if (hasCurrentAuthority?.Invoke() == false || !UploadOperationConflictRecovery.IsCurrentScope(scope))
            return new RelayHeadLookupResult(RelayHeadLookupState.Unverifiable, null);
        if (heads is null)
            throw UploadOperationConflictRecovery.HeadUnreadable("/files", scope);

        var lookup = UploadOperationConflictRecovery.LookupRelayHead(heads, entry.RelativePath, entry.ContentHash);
        if (lookup.Head is null)
            return lookup;

        var confirmation = await ConfirmRelayHeadAsync(
            serverUrl, httpClient, queue, entry, lookup.Head, cancellationToken, hasCurrentAuthority);
        cancellationToken.ThrowIfCancellationRequested();
        if (hasCurrentAuthority?.Invoke() == false)
            return new RelayHeadLookupResult(RelayHeadLookupState.Unverifiable, null);
        return confirmation.State switch
        {
            RelayHeadConfirmationState.Satisfied => new RelayHeadLookupResult(RelayHeadLookupState.Holds, confirmation.Head),
            RelayHeadConfirmationState.RestageRequired => new RelayHeadLookupResult(RelayHeadLookupState.RestageRequired, confirmation.Head),
            _ => new RelayHeadLookupResult(RelayHeadLookupState.Unverifiable, null),
        };
    }
}

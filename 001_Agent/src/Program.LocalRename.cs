/*
 * Handles one rename reported by the local file watcher. It either ignores the rename, quarantines
 * it, uploads the new path additively, or asks the relay to rename and then uploads the new path.
 * Checks run in a fixed order: suppression and exclusion filters, relative-path resolution,
 * authorization, the additive-removal policy, a directory branch, and finally a single-file rename
 * through POST companion/rename. The state store, the known-hash map (guarded by gate) and the
 * pending-echo registry are shared with the other sync methods. An echo is registered before the
 * request, removed on every failure path, and committed only when the relay returns a usable
 * version.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Win32;
using Sentry;
using VellaTor.Agent;
using VellaTor.Core.Auth;
using VellaTor.Core.Sync;

internal partial class Program
{
    /// <summary>
    /// Completes without effect when a filter drops the event. Exceptions from SendWithRetryAsync
    /// propagate after the echo registration is removed. A non-success reply throws
    /// HttpRequestException, except for a 404 whose body contains source_not_found.
    /// </summary>
    private static async Task RunLocalRenameAsync(string rootFolder, HttpClient httpClient, string serverUrl,
        RenamedEventArgs eventArgs, Dictionary<string, DateTimeOffset> suppressUntilUtc, object gate,
        IReadOnlySet<string> excludePatterns, LocalStateStore stateStore,
        LocalMutationAuthorizationObservation authorizationObservation,
        CancellationToken cancellationToken,
        RenameIntentCoordinator renameIntents,
        bool renameJournaled, Dictionary<string, string> knownHashes, PathLockRegistry pathLocks,
        DurableUploadQueueStore uploadQueue,
        string objectsRoot,
        long maxUploadBytes,
        int retryCount, TimeSpan retryBaseDelay,
        PendingLocalRenameEchoRegistry pendingLocalRenameEchoes)
    {
        // Both the new and the old path are checked, because a suppression set on either side of
        // the rename silences the whole event.
        if (IsWatcherSuppressedAnyPath(eventArgs.FullPath, suppressUntilUtc, gate) ||
            IsWatcherSuppressedAnyPath(eventArgs.OldFullPath, suppressUntilUtc, gate))
            return;
        // The event continues if at least one of the two paths is included. It is dropped when
        // both are excluded, or when the pair matches the temporary-save rename pattern.
        if (LocalSavePathPolicy.IsNewMacSaveTemporaryRename(eventArgs.OldFullPath, eventArgs.FullPath, rootFolder, stateStore) ||
            (!IsWatcherPathIncluded(eventArgs.FullPath, rootFolder, excludePatterns) &&
                !IsWatcherPathIncluded(eventArgs.OldFullPath, rootFolder, excludePatterns)))
            return;

        // If either path cannot be converted to a path relative to rootFolder, the event is
        // dropped with no state change.
        if (!TryGetWatcherRelativePath(rootFolder, eventArgs.OldFullPath, out var oldRelative) ||
            !TryGetWatcherRelativePath(rootFolder, eventArgs.FullPath, out var newRelative))
            return;
        // When authorization is missing or outbound changes are suppressed, the rename is
        // quarantined and nothing is sent to the relay.
        if (!authorizationObservation.Authorized || AgentReaderMode.RefreshAndIsOutboundSuppressed())
        {
            await QuarantineLocalRenameAsync(
                eventArgs.OldFullPath,
                eventArgs.FullPath,
                oldRelative,
                newRelative,
                stateStore,
                cancellationToken);
            return;
        }

        // Additive branch: the relay is never asked to rename. The new content is uploaded, and
        // the old path is left on the relay.
        if (!AutomaticSharedRemovalPolicy.AllowsRename)
        {
            // Local state for the old path is removed only when all three hold: no rename intent
            // preserves the source's absence, the rename was not journaled, and the old path is
            // not a temporary save file.
            if (!renameIntents.PreservesSourceAbsence(oldRelative) && !renameJournaled
                && !LocalSavePathPolicy.IsNewMacSaveTemporary(
                    eventArgs.OldFullPath,
                    rootFolder,
                    stateStore))
                RemoveIfExists(oldRelative, stateStore);
            // Drops the synced hashes recorded for the old path and everything beneath it, so they
            // no longer count as known content.
            ClearSyncedHashesForPathSubtree(eventArgs.OldFullPath, knownHashes, gate);
            renameIntents.ExpandPending(8);
            if (File.Exists(eventArgs.FullPath))
            {
                await UploadLocalFileAsync(
                    eventArgs.FullPath,
                    rootFolder,
                    serverUrl,
                    httpClient,
                    stateStore,
                    knownHashes,
                    suppressUntilUtc,
                    gate,
                    pathLocks,
                    excludePatterns,
                    uploadQueue,
                    objectsRoot,
                    maxUploadBytes,
                    retryCount,
                    retryBaseDelay,
                    authorizationObservation,
                    cancellationToken);
            }
            else if (Directory.Exists(eventArgs.FullPath))
            {
                // For a renamed directory, each included file under the new path is uploaded in
                // turn. Each upload is awaited before the next starts, and the traversal stops
                // through cancellationToken.
                foreach (var filePath in RenameCandidateTraversal.Files(eventArgs.FullPath, path => IsWatcherPathIncluded(path, rootFolder, excludePatterns), cancellationToken))
                {
                    await UploadLocalFileAsync(
                        filePath,
                        rootFolder,
                        serverUrl,
                        httpClient,
                        stateStore,
                        knownHashes,
                        suppressUntilUtc,
                        gate,
                        pathLocks,
                        excludePatterns,
                        uploadQueue,
                        objectsRoot,
                        maxUploadBytes,
                        retryCount,
                        retryBaseDelay,
                        authorizationObservation,
                        cancellationToken);
                }
            }

            // Logs that only the new path was queued.
            Console.WriteLine($"[sync][IMPORTANT][LOCAL-RENAME-ADDITIVE] {LogValue.Escape(oldRelative)} -> {LogValue.Escape(newRelative)} " +
                "(new path queued; the relay keeps the old path; the rename is announced to other devices separately)");
            return;
        }

        // The source state is captured before any request. Later bookkeeping therefore uses the
        // version and hash from before the rename, even after the store changes.
        var sourceStateBeforeRename = stateStore.Get(oldRelative);
        // The state store is consulted as well as the disk, because after a rename the old
        // directory is usually gone. Example: for a rename of a to b, any stored entry starting
        // with a/ marks the event as a directory rename.
        var oldPathLooksLikeDirectory = Directory.Exists(eventArgs.FullPath) || Directory.Exists(eventArgs.OldFullPath)
                                        || stateStore.ListByPrefix(oldRelative + "/").Count > 0;
        if (oldPathLooksLikeDirectory)
        {
            // Directory renames go through RecordAndUploadLocalRenameAsync only when explicitly
            // allowed; otherwise the rename is quarantined. This branch registers no pending echo.
            if (AgentReaderMode.AllowExplicitSubtreeRename(oldRelative, newRelative, authorizationObservation))
            {
                await RecordAndUploadLocalRenameAsync(
                    eventArgs.OldFullPath,
                    eventArgs.FullPath,
                    rootFolder,
                    serverUrl,
                    httpClient,
                    stateStore,
                    knownHashes,
                    suppressUntilUtc,
                    gate,
                    pathLocks,
                    excludePatterns,
                    uploadQueue,
                    objectsRoot,
                    maxUploadBytes,
                    retryCount,
                    retryBaseDelay,
                    cancellationToken);

                Console.WriteLine($"[sync][IMPORTANT][RENAME-DIR] {LogValue.Escape(oldRelative)} -> {LogValue.Escape(newRelative)}");
                return;
            }

            await QuarantineLocalRenameAsync(
                eventArgs.OldFullPath,
                eventArgs.FullPath,
                oldRelative,
                newRelative,
                stateStore,
                cancellationToken);
            return;
        }

        // Single-file renames need their own permission check, which is separate from the subtree
        // check above.
        var allowExplicitRename = AgentReaderMode.AllowExplicitRename(
            oldRelative,
            newRelative,
            authorizationObservation);
        if (!allowExplicitRename)
        {
            await QuarantineLocalRenameAsync(
                eventArgs.OldFullPath,
                eventArgs.FullPath,
                oldRelative,
                newRelative,
                stateStore,
                cancellationToken);
            return;
        }

        // If the new path is no longer a regular file, nothing is recorded or sent.
        if (!File.Exists(eventArgs.FullPath))
        {
            return;
        }

        var targetStateBeforeRename = stateStore.Get(newRelative);
        // Missing states count as version 0. Example: a source at version 3 and a target at
        // version 5 give an expected version of 6; with neither stored, the result is 1.
        var expectedVersion = Math.Max(sourceStateBeforeRename?.Version ?? 0, targetStateBeforeRename?.Version ?? 0) + 1;
        // Registered before the POST so that a relay echo arriving during the request can be
        // matched to this rename.
        pendingLocalRenameEchoes.Register(oldRelative, newRelative, expectedVersion);

        HttpResponseMessage response;
        try
        {
            // Retries use retryCount attempts and the retryBaseDelay base delay, as
            // SendWithRetryAsync applies them.
            response = await SendWithRetryAsync(
                token => httpClient.PostAsJsonAsync($"{serverUrl}/companion/rename", new CompanionRenameRequest
                {
                    OldPath = oldRelative,
                    NewPath = newRelative
                }, token),
                retryCount,
                retryBaseDelay,
                cancellationToken);
        }
        catch
        {
            // A transport failure or cancellation must not leave a stale echo registration behind,
            // so it is removed before the exception is rethrown.
            pendingLocalRenameEchoes.Remove(oldRelative, newRelative);
            throw;
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                pendingLocalRenameEchoes.Remove(oldRelative, newRelative);
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                // Only a 404 whose body names source_not_found falls through without throwing.
                // Execution then reaches the upload below, so the new path is uploaded as new
                // content.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound
                    && body.Contains("source_not_found", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"[sync] Rename source not on server; uploading new path instead: {LogValue.Escape(oldRelative)} -> {LogValue.Escape(newRelative)}");
                }
                else
                {
                    // A 401 or 403 also quarantines the rename before the exception is thrown.
                    // Other error statuses only throw.
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                        || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        await QuarantineLocalRenameAsync(
                            eventArgs.OldFullPath, eventArgs.FullPath, oldRelative, newRelative, stateStore,
                            cancellationToken);
                    }

                    throw new HttpRequestException($"Rename failed: HTTP {(int)response.StatusCode}: {body}", null, response.StatusCode);
                }
            }
            else
            {
                var responseBody = await ReadRenameAcknowledgementAsync<RenameResponse>(
                    response.Content,
                    "watcher rename",
                    cancellationToken);
                // A usable committed version turns the pending echo into a committed one. Without
                // it, the rename is treated as unconfirmed.
                if (RenameResponseCommitPolicy.TryGetCommittedVersion(responseBody?.Version, out var committedVersion))
                {
                    pendingLocalRenameEchoes.Commit(oldRelative, newRelative, committedVersion);
                    // Bookkeeping is carried to the new path only when the source had a last
                    // synced hash. Otherwise both paths get the committed version without a hash.
                    if (!string.IsNullOrWhiteSpace(sourceStateBeforeRename?.LastSyncedHash))
                    {
                        // The bookkeeper moves the source's bookkeeping to the new path. The
                        // source's hash is forgotten for every path except the new one only when
                        // the new path was actually updated.
                        var coordination = CommittedScanRenameBookkeeper.Apply(
                            stateStore,
                            sourceStateBeforeRename,
                            newRelative,
                            committedVersion,
                            sourceStateBeforeRename.LastSyncedHash);
                        if (coordination.NewPathUpdated)
                        {
                            ForgetKnownHashExceptPath(
                                eventArgs.FullPath, sourceStateBeforeRename.LastSyncedHash, knownHashes, gate);
                        }
                    }
                    else
                    {
                        // Without a prior hash there is nothing to carry over, so both paths
                        // simply record the committed version.
                        stateStore.Upsert(oldRelative, committedVersion);
                        stateStore.Upsert(newRelative, committedVersion);
                    }
                }
                else
                {
                    // An unconfirmed acknowledgement drops the echo. Source state is adjusted only
                    // if the source was tracked before the rename.
                    pendingLocalRenameEchoes.Remove(oldRelative, newRelative);
                    if (sourceStateBeforeRename is not null)
                    {
                        CommittedScanRenameBookkeeper.ApplyUnconfirmed(stateStore, sourceStateBeforeRename, newRelative);
                    }
                    Console.WriteLine($"[sync] Rename source was not confirmed by relay; uploading new path instead: {LogValue.Escape(oldRelative)} -> {LogValue.Escape(newRelative)}");
                }
            }

            // Runs after a committed rename, an unconfirmed one, or source_not_found. Old-path
            // hashes are cleared before the new file is uploaded.
            ClearSyncedHashesForPathSubtree(eventArgs.OldFullPath, knownHashes, gate);
            await UploadLocalFileAsync(
                eventArgs.FullPath,
                rootFolder,
                serverUrl,
                httpClient,
                stateStore,
                knownHashes,
                suppressUntilUtc,
                gate,
                pathLocks,
                excludePatterns,
                uploadQueue,
                objectsRoot,
                maxUploadBytes,
                retryCount,
                retryBaseDelay,
                authorizationObservation,
                cancellationToken);
            // Logged only after the upload has returned.
            Console.WriteLine($"[sync][IMPORTANT][RENAME] {LogValue.Escape(oldRelative)} -> {LogValue.Escape(newRelative)}");
        }
    }
}

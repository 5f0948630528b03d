/*
 * Drives the upload side of sync against a durable upload queue. ReadUploadQueueWindow admits
 * entries whose source is not protected and still exists locally or has a validated cached
 * restage. ValidateUploadSource snapshots the bytes, and OpenAuthorizedUploadSnapshot repeats the
 * protection checks when the stream is opened. SendWithIdentityDispatchHistoryAsync sends the
 * request only after the mutation authorization epoch and the recovery scope have been checked
 * several times, an intent has been persisted, and rename intents have committed, and it then
 * settles that intent. Successful uploads finish through UploadDrainCompletion, and conflicts go
 * to EnsureUploadConflictHeadReadAsync.
 */
using System.ComponentModel;
using VellaTor.Agent;
using VellaTor.Core.Sync;

partial class Program
{
    /// <summary>
    /// Looks for the state record of a vanished file that has the same last synced hash and size as
    /// the new path, so the new path can be treated as its rename target. For new "b/r.txt" with
    /// missing candidates "a/r.txt" and "c/x.txt", the filename tiebreak picks "a/r.txt".
    /// </summary>
    internal static string? ResolveDeletedRelativePathByHash(string rootFolder, string newRelativePath, string? hash, long sizeBytes, LocalStateStore stateStore)
    {
        var newFileName = Path.GetFileName(newRelativePath);
        var newPath = Path.Combine(rootFolder, newRelativePath.Replace('/', Path.DirectorySeparatorChar));
        // A record qualifies only if it is not the new path, its hash matches (case-insensitive,
        // and two nulls match), its size is unknown or equal, and its file no longer exists under
        // rootFolder.
        var candidates = stateStore.ListAll()
            .Where(x => !string.Equals(x.RelativePath, newRelativePath, StringComparison.Ordinal))
            .Where(x => string.Equals(x.LastSyncedHash, hash, StringComparison.OrdinalIgnoreCase))
            .Where(x => !x.SizeBytes.HasValue || x.SizeBytes.Value == sizeBytes)
            .Where(x => !File.Exists(Path.Combine(rootFolder, x.RelativePath.Replace('/', Path.DirectorySeparatorChar))))
            .ToList();
        if (candidates.Count == 1)
        {
            return candidates[0].RelativePath;
        }
        // Ties are broken first by a unique case-insensitive filename, then by the first record
        // whose parent folder name matches.
        if (candidates.Count > 1)
        {
            var sameFileName = candidates.Where(x =>
                string.Equals(Path.GetFileName(x.RelativePath), newFileName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (sameFileName.Count == 1)
            {
                return sameFileName[0].RelativePath;
            }
            // Only the last directory segment is compared, so "x/docs/a" and "y/docs/b" share the
            // parent "docs".
            var newParent = Path.GetFileName(Path.GetDirectoryName(newPath)!);
            var sameParent = candidates.FirstOrDefault(x =>
                string.Equals(
                    Path.GetFileName(Path.GetDirectoryName(Path.Combine(rootFolder, x.RelativePath.Replace('/', Path.DirectorySeparatorChar)))!),
                    newParent,
                    StringComparison.OrdinalIgnoreCase));
            if (sameParent is not null)
            {
                return sameParent.RelativePath;
            }
        }
        // Reached when there are no candidates, or when several remain and neither tiebreak
        // settles them.
        return null;
    }

    /// <summary>
    /// The newline keeps the path and the hash apart: path "a/b" with hash "H" gives "a/b\nH".
    /// </summary>
    internal static string UploadQueueEntryKey(DurableUploadQueueEntry entry)
        => entry.RelativePath + "\n" + entry.ContentHash;

    internal static string UploadOperationKey(DurableUploadQueueEntry entry)
        => entry.RelativePath + "\n" + entry.ContentHash;

    internal static bool HandleSuccessfulUpload(
        DurableUploadQueueStore uploadQueue,
        LocalStateStore stateStore,
        string? rootFolder,
        DurableUploadQueueEntry entry,
        int version,
        string? contentHash,
        Action<DateTimeOffset>? onUploadSucceeded = null,
        ScanDrainOwnership? scanDrainOwnership = null,
        string? localUploadOperationId = null)
    {
        // When the upload ran under a different local operation id, scan-drain ownership is
        // re-registered under that id and the entry copy carries it. Completion then matches the
        // id that actually performed the upload.
        if (localUploadOperationId is not null && localUploadOperationId != entry.OperationId)
        {
            if (scanDrainOwnership?.Owns(entry) == true)
            {
                scanDrainOwnership.Register(localUploadOperationId, entry.RelativePath, entry.ContentHash);
            }
            entry = entry with { OperationId = localUploadOperationId };
        }
        // The cleanup lambda captures the rewritten entry. If no root can be resolved, it passes
        // an empty string as the signatures root.
        return UploadDrainCompletion.Complete(
            uploadQueue,
            stateStore,
            entry,
            version,
            contentHash,
            scanDrainOwnership,
            () => RemoveSteadySignature(entry.ObjectPath, (rootFolder ?? RootFolderForObjectPath(entry.ObjectPath)) is { } root ? DeltaSignatureWriter.FolderSignaturesRoot(root) : string.Empty, entry.RelativePath),
            onUploadSucceeded);
    }

    /// <summary>
    /// Batch counterpart of HandleSuccessfulUpload. When rootFolder is null, the root is resolved
    /// separately for each completed entry's object path.
    /// </summary>
    internal static IReadOnlyList<DurableUploadQueueEntry> HandleSuccessfulUploadBatch(
        DurableUploadQueueStore uploadQueue,
        LocalStateStore stateStore,
        string? rootFolder,
        IReadOnlyList<UploadDrainCompletion.BatchCompletion> completions,
        Action<DateTimeOffset>? onUploadSucceeded,
        ScanDrainOwnership? scanDrainOwnership)
        => UploadDrainCompletion.CompleteBatch(
            uploadQueue,
            stateStore,
            completions,
            scanDrainOwnership,
            entry => RemoveSteadySignature(
                entry.ObjectPath,
                (rootFolder ?? RootFolderForObjectPath(entry.ObjectPath)) is { } root ? DeltaSignatureWriter.FolderSignaturesRoot(root) : string.Empty,
                entry.RelativePath),
            onUploadSucceeded);

    internal static List<DurableUploadQueueEntry> ReadUploadQueueWindow(
        DurableUploadQueueStore uploadQueue,
        string? rootFolder,
        bool advanceWindow = false,
        string? currentScopeKey = null,
        int currentAuthorizationEpoch = -1,
        bool currentAuthorizationAllowed = false)
    {
        // Window size comes from VELLATOR_UPLOAD_QUEUE_WINDOW_FILES through ReadEnvInt, which is
        // given 1000, 100 and 5000.
        var windowFiles = ReadEnvInt("VELLATOR_UPLOAD_QUEUE_WINDOW_FILES", 1000, 100, 5000);
        // An entry is kept only if it is not a promotion-recovery path, not an office owner file,
        // and not excluded by the profile policy. It must also have a local source or a cached
        // restage validated for the given scope and epoch. Rejected entries are reported through
        // the audit callback as stale.
        return RenameUploadAdmission.ReadWindow(
            uploadQueue,
            windowFiles,
            entry => !IsPromotionRecoveryPath(entry.RelativePath)
            && !InternalSyncArtifact.IsOfficeOwnerFileAt(entry.RelativePath, UploadQueueEntryLocalPath(entry, rootFolder))
            && !ProfileSyncExclusion.Current.TryGetReason(UploadQueueEntryLocalPath(entry, rootFolder), rootFolder, out _, true)
            && (UploadQueueEntryHasLocalSource(entry, rootFolder)
                || uploadQueue.HasValidatedCachedRestage(entry, rootFolder, currentScopeKey, currentAuthorizationEpoch, currentAuthorizationAllowed)),
            entry => Console.WriteLine($"[sync][AUDIT] removed stale upload queue entry path={LogValue.Escape(entry.RelativePath)}"),
            advanceWindow,
            wakeTargets: PendingUploadDrainWake.Targets);
    }

    internal static Stream OpenAuthorizedUploadSnapshot(
        ValidatedUploadSnapshot snapshot,
        DurableUploadQueueEntry entry,
        string? rootFolder)
    {
        // The same protections are checked again when the stream is opened, because the file or
        // the policy may have changed since validation. A failure throws IOException instead of
        // returning null, so callers handle it like any other read failure.
        var path = rootFolder ?? RootFolderForObjectPath(entry.ObjectPath);
        if (path is null || IsPromotionRecoveryPath(entry.RelativePath)
            || InternalSyncArtifact.IsOfficeOwnerFileAt(entry.RelativePath, UploadQueueEntryLocalPath(entry, path))
            || ProfileSyncExclusion.Current.TryGetReason(UploadQueueEntryLocalPath(entry, path), path, out _, true))
        {
            throw new IOException("Upload source is protected by the profile policy.");
        }
        return snapshot.OpenRead();
    }

    internal static ValidatedUploadSnapshot? ValidateUploadSource(
        DurableUploadQueueStore uploadQueue,
        DurableUploadQueueEntry entry,
        string rootFolder,
        CancellationToken cancellationToken)
    {
        // If no root can be resolved from either source, the method returns null and leaves the
        // entry queued.
        var root = rootFolder ?? RootFolderForObjectPath(entry.ObjectPath);
        if (root is null) return null;
        var sourcePath = Path.GetFullPath(Path.Combine(root, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
        // Protected sources are removed from the queue entirely, not just skipped, so they are not
        // retried.
        if (IsPromotionRecoveryPath(entry.RelativePath)
            || InternalSyncArtifact.IsOfficeOwnerFileAt(entry.RelativePath, sourcePath)
            || ProfileSyncExclusion.Current.TryGetReason(sourcePath, root, out _, true))
        {
            uploadQueue.RemovePending(entry.RelativePath, entry.ContentHash);
            return null;
        }
        try
        {
            return ValidatedUploadSnapshot.Create(
                root,
                entry.ObjectPath,
                entry.ContentHash,
                entry.SizeBytes,
                allowObjectStore: true,
                cancellationToken);
        }
        catch (ProtectedProfilePayloadException)
        {
            uploadQueue.RemovePending(entry.RelativePath, entry.ContentHash);
            Console.WriteLine("[sync][HOLD] Protected profile payload was removed from the upload queue.");
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
        {
            Console.WriteLine("[sync][HOLD] Upload byte identity could not be verified.");
            return null;
        }
    }

    internal static bool ValidateUploadAuthority(
        string serverUrl,
        DurableUploadQueueStore uploadQueue,
        DurableUploadQueueEntry entry,
        string? sourcePath,
        string? rootFolder)
    {
        // Returns true only on the fallback path: a source path was given but its file is gone, a
        // root is known, the scope is complete, and the queue holds a cached restage validated for
        // that scope and the current authorization epoch.
        if (string.IsNullOrWhiteSpace(sourcePath) || File.Exists(sourcePath)
            || string.IsNullOrWhiteSpace(rootFolder))
        {
            return false;
        }

        // Without VELLATOR_FOLDER_ID the scope key is "default-folder".
        var scopeKey = ReadEnvString("VELLATOR_FOLDER_ID") ?? "default-folder";
        var scope = UploadOperationConflictRecovery.CaptureScope(serverUrl, scopeKey);
        var authorization = AgentReaderMode.PeekMutationAuthorization();
        return scope.IsComplete
            && uploadQueue.HasValidatedCachedRestage(
                entry,
                rootFolder,
                scope.StorageKey,
                authorization.Epoch,
                authorization.Authorized);
    }

    internal static bool TryRemoveMissingUploadSource(
        DurableUploadQueueStore uploadQueue,
        DurableUploadQueueEntry entry,
        string? sourcePath,
        bool validatedCachedRestage = false)
    {
        // Removal happens only when there is no validated cached restage, a source path was given,
        // and the file is absent. Passing the result of ValidateUploadAuthority as
        // validatedCachedRestage keeps restageable entries queued.
        if (validatedCachedRestage
            || string.IsNullOrWhiteSpace(sourcePath)
            || File.Exists(sourcePath))
        {
            return false;
        }

        uploadQueue.RemovePending(entry.RelativePath, entry.ContentHash);
        Console.WriteLine($"[sync][AUDIT] removed stale upload queue entry path={LogValue.Escape(entry.RelativePath)}");
        return true;
    }

    internal static Task<T> PublishAfterRenameIntentCommitAsync<T>(
        DurableUploadQueueStore queue,
        IReadOnlyList<string> paths,
        Func<Task<T>> start,
        CancellationToken cancellationToken)
    {
        // Without a rename-intent coordinator, start runs immediately.
        var coordinator = queue.RenameIntents;
        return coordinator is null
            ? start()
            : coordinator.StartPublication(paths, start, cancellationToken);
    }

    internal static bool MutationAuthorizationIsCurrent(
        LocalMutationAuthorizationObservation expected,
        CancellationToken cancellationToken)
    {
        // Requires the expected and the current observation to both be authorized with the same
        // epoch. For example, expected epoch 4 against current epoch 5 returns false.
        cancellationToken.ThrowIfCancellationRequested();
        var previous = AgentReaderMode.PeekMutationAuthorization();
        if (!expected.Authorized
            || !previous.Authorized
            || expected.Epoch != previous.Epoch)
        {
            return false;
        }
        // The refresh can itself change authorization, so the state is read again afterwards.
        // Outbound suppression alone also yields false.
        if (AgentReaderMode.RefreshAndIsOutboundSuppressed())
        {
            return false;
        }
        var current = AgentReaderMode.PeekMutationAuthorization();
        return current.Authorized && expected.Epoch == current.Epoch;
    }

    internal static void EnsureDispatchAuthorityCurrent(
        LocalMutationAuthorizationObservation expected,
        UploadConflictRecoveryScope scope,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A scope change is reported as an identity-history exception, and an authorization change
        // as UploadMutationAuthorizationChangedException. Callers can tell the two apart.
        if (!UploadOperationConflictRecovery.IsCurrentScope(scope))
        {
            throw new UploadIdentityHistoryUnavailableException(
                "Principal lifetime changed before dispatch; no request was sent.");
        }
        if (!MutationAuthorizationIsCurrent(expected, cancellationToken))
        {
            throw new UploadMutationAuthorizationChangedException();
        }
    }

    /// <summary>
    /// Records the prepared upload identities as a dispatch intent and sends the request
    /// once the rename intents for the entries' paths are committed; the intent is settled
    /// afterwards with whether the request was started.
    /// </summary>
    internal static async Task<HttpResponseMessage> SendWithIdentityDispatchHistoryAsync(
        DurableUploadQueueStore queue,
        IReadOnlyList<DurableUploadQueueEntry> entries,
        UploadConflictRecoveryScope scope,
        HttpRequestMessage request,
        Func<Task<HttpResponseMessage>> start,
        CancellationToken cancellationToken,
        string? completionSessionId = null)
    {
        // Authorization is observed once. Every later check compares against this observation, so
        // any epoch change after admission aborts the dispatch.
        var admissionAuthorization = AgentReaderMode.ObserveMutationAuthorization();
        EnsureDispatchAuthorityCurrent(
            admissionAuthorization,
            scope,
            cancellationToken);
        var identities = await UploadIdentityDispatchHistory.ReadPreparedIdentitiesAsync(
            request,
            entries,
            scope,
            cancellationToken,
            completionSessionId);
        // Reading the identities awaits, so authority is checked again before anything is
        // persisted.
        EnsureDispatchAuthorityCurrent(
            admissionAuthorization,
            scope,
            cancellationToken);

        IReadOnlyList<UploadIdentityDispatchToken> tokens;
        try
        {
            // This happens before the try/finally, so a persistence failure throws without a
            // settlement being attempted and without a request being sent.
            tokens = queue.BeginIdentityDispatch(identities, scope);
        }
        catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException or IOException)
        {
            throw new UploadIdentityHistoryUnavailableException(
                "Intent could not be persisted; no request was sent.");
        }

        // Kept as an int so Interlocked and Volatile can share it with the callback, which may run
        // on another thread.
        var requestStarted = 0;
        try
        {
            return await PublishAfterRenameIntentCommitAsync(
                queue,
                entries.Select(entry => entry.RelativePath).ToArray(),
                () =>
                {
                    // Waiting for the rename intents to commit can take time, so cancellation,
                    // scope and authority are checked once more immediately before sending.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!UploadOperationConflictRecovery.IsCurrentScope(scope))
                    {
                        throw new UploadIdentityHistoryUnavailableException(
                            "Principal lifetime changed before dispatch; no request was sent.");
                    }
                    EnsureDispatchAuthorityCurrent(
                        admissionAuthorization,
                        scope,
                        cancellationToken);

                    // Marked as started before start() is called. It is cleared only if start
                    // throws UploadMutationAuthorizationChangedException during the call itself.
                    Interlocked.Exchange(ref requestStarted, 1);
                    try
                    {
                        return start();
                    }
                    catch (UploadMutationAuthorizationChangedException)
                    {
                        Interlocked.Exchange(ref requestStarted, 0);
                        throw;
                    }
                },
                cancellationToken);
        }
        finally
        {
            try
            {
                // The intent is settled whether the send succeeded or threw, and it records
                // whether a request may have gone out.
                queue.SettleIdentityDispatch(tokens, Volatile.Read(ref requestStarted) != 0);
            }
            catch (Exception exception)
                when (exception is Microsoft.Data.Sqlite.SqliteException or IOException or UploadIdentityHistoryUnavailableException)
            {
                // Settlement failures are logged rather than rethrown. The send's own result or
                // exception is therefore preserved, and the intent stays recorded as uncertain.
                Console.WriteLine($"[sync][HOLD] Dispatch history settlement unavailable; uncertain intent retained. type={exception.GetType().Name}");
            }
        }
    }

    internal static async Task<RelayHeadLookupResult> EnsureUploadConflictHeadReadAsync(
        DurableUploadQueueStore queue,
        string serverUrl,
        HttpClient httpClient,
        DurableUploadQueueEntry entry,
        UploadConflictRecoveryScope scope,
        CancellationToken cancellationToken,
        bool forceHeadRead = false,
        Func<bool>? hasCurrentAuthority = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A stale scope returns Unverifiable without touching the queue. So does an authority
        // callback that returns false; a null callback counts as still authorized.
        if (!UploadOperationConflictRecovery.IsCurrentScope(scope) ||
            hasCurrentAuthority?.Invoke() == false)
        {
            return new RelayHeadLookupResult(
                RelayHeadLookupState.Unverifiable,
                null);
        }
        UploadIdentityEvidence evidence;
        try
        {
            evidence = queue.ReadIdentityEvidence(entry, scope);
        }
        catch (Exception exception)
            when (exception is Microsoft.Data.Sqlite.SqliteException or IOException)
        {
            throw new UploadIdentityHistoryUnavailableException(
                "Conflict recovery cannot read scoped dispatch evidence.");
        }
        // Evidence from another principal or relay scope, or ambiguous evidence, cannot be used
        // for recovery and throws.
        if (evidence is UploadIdentityEvidence.DifferentScope or
            UploadIdentityEvidence.Ambiguous)
        {
            throw new UploadIdentityHistoryUnavailableException(
                "Conflict recovery belongs to a different principal or relay scope.");
        }
        // A miss in the current scope, or a different identity, means history must be written.
        // That write needs the keyed identity, so without the key the result is Unverifiable.
        var needsHistoryWrite = evidence is
            UploadIdentityEvidence.CurrentMiss or
            UploadIdentityEvidence.DifferentIdentity;
        if (needsHistoryWrite && !KeyedContentIdentity.HasKeyForHistoryRecovery)
        {
            return new RelayHeadLookupResult(
                RelayHeadLookupState.Unverifiable,
                null);
        }
        // The relay head is fetched only when forced, when history must be written, or when the
        // conflict may have another form. Otherwise NoMatch is returned without a network call.
        return forceHeadRead
            || needsHistoryWrite
            || UploadOperationConflictRecovery.OperationConflictMayBeOtherForm
            ? await FetchCurrentRelayHeadAsync(
                serverUrl,
                httpClient,
                queue,
                entry,
                scope,
                cancellationToken,
                hasCurrentAuthority)
            : new RelayHeadLookupResult(RelayHeadLookupState.NoMatch, null);
    }
}

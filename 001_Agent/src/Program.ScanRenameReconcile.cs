/*
 * Detects files that were renamed while the agent was not watching. It pairs local-state rows
 * whose files have vanished with live scanned files of the same size and content hash, then asks
 * the server to record each pair as a rename. It then rewrites the local bookkeeping for each
 * pair. The work runs in stages: a size pre-filter and hashing of candidates, correlation, then
 * either one changes-batch request or one rename request per pair. Every server call is wrapped in
 * a guard that rechecks the filesystem generation, so a snapshot that has gone stale stops the
 * work instead of mutating anything. The returned set of old paths tells the caller which vanished
 * rows a rename accounted for.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using FastRsync.Hash;
using FastRsync.Signature;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Sentry;
using VellaTor.Agent;
using VellaTor.Core.Auth;
using VellaTor.Core.Crypto;
using VellaTor.Core.Conflicts;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

internal partial class Program
{
    /// <summary>
    /// Scan-detected Rename-out corrections. Compares live files, current local
    /// state, and the still-present vanished rows, and returns the old paths
    /// that were claimed by a rename.
    /// </summary>
    // Generation-guarded rename correlation. A scan-time snapshot may only
    // produce a mutation if every live-filesystem observation it feeds is
    // still current.
    private static async Task<System.Collections.Generic.HashSet<string>> ReconcileRenamedFilesFromScanAsync(
        LocalFolderScanSnapshot folderScanSnapshot,
        LocalStateStore stateStore,
        string rootFolder,
        PathLockRegistry pathLocks,
        Dictionary<string, string> knownHashes,
        object gate,
        Func<long> currentFilesystemGeneration,
        string serverUrl,
        HttpClient httpClient,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        IReadOnlyList<LocalStateEntry> vanished)
    {
        // Ordinal comparison means paths that differ only in case are distinct entries. Every
        // early exit returns this set as it stands, so a return before any commit means no
        // vanished row was claimed.
        var consumedOldPaths = new HashSet<string>(StringComparer.Ordinal);

        // When the removal policy does not allow renames, no correlation is attempted at all.
        if (!AutomaticSharedRemovalPolicy.AllowsRename)
            return consumedOldPaths;

        // === Layer 1: Local content correlation (no server contact needed) ===
        var deletedFiles = new List<ScanFileFingerprint>();
        // Holds the sizes of the vanished files, so live files can be rejected by length before
        // any of their content is read.
        var deletedSizesForCandidateFilter = new HashSet<long>();
        // Only rows that have both a known non-negative size and a last synced hash can be
        // fingerprinted. For example, a row that was never synced has no hash and is skipped, so
        // it can never become a rename source.
        foreach (var entry in vanished)
        {
            var size = entry.SizeBytes;
            if (size is null || size.Value < 0 || string.IsNullOrWhiteSpace(entry.LastSyncedHash))
                continue;
            deletedFiles.Add(new ScanFileFingerprint(entry.RelativePath, entry.LastSyncedHash, size.Value));
            deletedSizesForCandidateFilter.Add(size.Value);
        }

        // If no vanished row could be fingerprinted, no rename can match, so the method returns
        // before touching the filesystem.
        if (deletedFiles.Count == 0)
            return consumedOldPaths;

        // Candidate filter by size: only compute content hashes for files
        // whose size matches a vanished file.
        var candidateNewFiles = new List<ScanFileFingerprint>();
        foreach (var filePath in folderScanSnapshot.Files)
        {
            // Cancellation is checked before each file because hashing can make this loop long.
            cancellationToken.ThrowIfCancellationRequested();
            // The generation is checked before each file. If the tree changed after the snapshot
            // was taken, the method returns the still-empty set rather than correlating stale
            // observations.
            if (!MaintenanceReconcileGate.RenameCandidateStillCurrent(rootFolder, currentFilesystemGeneration))
                return consumedOldPaths;

            long fileSize;
            // A file can disappear or become unreadable between the scan and now. Such a file is
            // skipped rather than treated as a failure.
            try
            {
                var info = new FileInfo(filePath);
                if (!info.Exists) continue;
                fileSize = info.Length;
            }
            catch { continue; }

            // For example, if the vanished sizes are {1200, 5000}, a 1200-byte file goes on to
            // hashing and a 1300-byte file is skipped without being opened.
            if (!deletedSizesForCandidateFilter.Contains(fileSize))
                continue;

            // The relative path is normalized to forward slashes, the same form used by
            // RelativePath in state rows and by the old paths in matches.
            var rel = Path.GetRelativePath(rootFolder, filePath).Replace('\\', '/');
            // A destination that the authorization policy rejects under the current quarantine
            // flag never becomes a candidate.
            if (!AuthorizationRenameInferencePolicy.CanUseDestination(
                    rel,
                    AgentReaderMode.IsMutationQuarantined))
                continue;
            // A file that already has a synced hash in local state is tracked at its own path, so
            // it cannot be the new name of a vanished file. Only files that are untracked or were
            // never synced qualify.
            var localState = ScanLocalStateLookup.Resolve(rel, stateStore, folderScanSnapshot.State);
            if (localState is not null && !string.IsNullOrWhiteSpace(localState.LastSyncedHash))
                continue;

            string hash;
            try
            {
                // Hashing reads the whole file, and any failure drops only this one candidate.
                hash = await ComputeFileHash(filePath);
            }
            catch { continue; }
            // The hash is awaited and can take a while, so the generation is checked again before
            // the result is accepted.
            if (!MaintenanceReconcileGate.RenameCandidateStillCurrent(rootFolder, currentFilesystemGeneration))
                return consumedOldPaths;

            candidateNewFiles.Add(new ScanFileFingerprint(rel, hash, fileSize));
        }

        if (candidateNewFiles.Count == 0)
            return consumedOldPaths;

        // The destination policy is applied again to each match's new path, so that only permitted
        // destinations reach the server.
        var matches = RenameScanCorrelator.Correlate(deletedFiles, candidateNewFiles)
            .Where(match => AuthorizationRenameInferencePolicy.CanUseDestination(
                match.NewRelativePath,
                AgentReaderMode.IsMutationQuarantined))
            .ToList();
        if (matches.Count == 0)
            return consumedOldPaths;

        // Layer 2: confirm the old paths with the server in one changes batch
        // when supported. When no batch was attempted, fall back to the
        // per-path rename requests below.
        if (ChangesBatchCapability.Supported && matches.Count > 1)
        {
            (bool Performed, (bool BatchAttempted, Dictionary<string, ChangesBatchResult>? Results) Payload) batchOutcome;
            try
            {
                // The batch is fetched only if the generation predicate still holds at dispatch
                // time. Performed comes back false when it was not run.
                batchOutcome = await LocalSnapshotReconcileGuard.RunMutationIfCurrentAsync(
                    () => MaintenanceReconcileGate.RenameCandidateStillCurrent(rootFolder, currentFilesystemGeneration),
                    async () => await TryFetchChangesBatchAsync(
                        serverUrl, httpClient,
                        matches.Select(m => (m.OldRelativePath, m.NewRelativePath)),
                        retryCount, retryBaseDelay, cancellationToken));
            }
            catch (LocalScanSnapshotStaleException)
            {
                // A stale snapshot ends the whole method with nothing claimed, and there is no
                // per-path fallback.
                return consumedOldPaths;
            }

            if (!batchOutcome.Performed)
            {
                // An unperformed batch is handled like a stale one: nothing is claimed.
                return consumedOldPaths;
            }

            var batchResults = batchOutcome.Payload.Results;
            // When BatchAttempted is false, control falls through to the per-path loop below
            // instead.
            if (batchOutcome.Payload.BatchAttempted)
            {
                foreach (var match in matches)
                {
                    // This relies on each match's old path being one of the vanished rows' paths,
                    // because First throws when none is found.
                    var local = vanished.First(e => e.RelativePath == match.OldRelativePath);
                    // Relative paths are turned back into absolute paths using the platform's
                    // directory separator.
                    var oldAbs = Path.Combine(rootFolder, match.OldRelativePath.Replace('/', Path.DirectorySeparatorChar));
                    var newAbs = Path.Combine(rootFolder, match.NewRelativePath.Replace('/', Path.DirectorySeparatorChar));

                    // If the server returned no entry for this old path, result stays null and the
                    // classifier is told that no result exists.
                    batchResults!.TryGetValue(match.OldRelativePath, out var result);
                    // The classifier's committedVersion output is used only when the disposition
                    // is Commit.
                    var disposition = RenameResponseCommitPolicy.ClassifyBatchAcknowledgement(
                        result is not null,
                        result?.Ok ?? false,
                        result?.Status,
                        result?.Version,
                        out var committedVersion);

                    // A deferred pair still counts as consumed. The version-less bookkeeping
                    // overload corrects local state without recording a server version.
                    if (disposition == RenameAcknowledgementDisposition.Deferred)
                    {
                        // The old path was not confirmed: only correct local
                        // state and leave the new path for ordinary upload.
                        await CommitRenameBookkeepingAsync(
                            stateStore,
                            pathLocks,
                            local,
                            match.NewRelativePath,
                            localFilePath: oldAbs,
                            newAbsolutePath: newAbs,
                            knownHashes: knownHashes,
                            gate: gate,
                            cancellationToken: cancellationToken);
                        consumedOldPaths.Add(match.OldRelativePath);
                        Console.WriteLine($"[sync] Rename-scan source was not confirmed; leaving new path for upload: {LogValue.Escape(match.OldRelativePath)} -> {LogValue.Escape(match.NewRelativePath)}");
                        continue;
                    }

                    if (disposition == RenameAcknowledgementDisposition.Commit)
                    {
                        // The new file's modification time is read on a best-effort basis and
                        // stays null if the file cannot be read.
                        long? newModifiedTicks = null;
                        try
                        {
                            newModifiedTicks = new FileInfo(newAbs).LastWriteTimeUtc.Ticks;
                        }
                        catch { }
                        // This records the server's committed version, the matched content hash
                        // and the vanished row's size under the new path. lastPushed is false.
                        await CommitRenameBookkeepingAsync(
                            stateStore,
                            pathLocks,
                            local,
                            match.NewRelativePath,
                            (long)committedVersion!,
                            match.ContentHash,
                            local.SizeBytes,
                            localModifiedTime: newModifiedTicks,
                            oldAbsolutePath: oldAbs,
                            newAbsolutePath: newAbs,
                            knownHashes: knownHashes,
                            gate: gate,
                            lastPushed: false,
                            cancellationToken: cancellationToken);
                        consumedOldPaths.Add(match.OldRelativePath);
                        Console.WriteLine($"[sync][IMPORTANT][RENAME-SCAN] {LogValue.Escape(match.OldRelativePath)} -> {LogValue.Escape(match.NewRelativePath)}");
                    }
                    else
                    {
                        // Any other disposition is only logged. The old path is not added to the
                        // returned set.
                        Console.WriteLine($"[sync] Rename-scan batch skipped {LogValue.Escape(match.OldRelativePath)} -> {LogValue.Escape(match.NewRelativePath)} (status={(result?.Status ?? "no_result")}).");
                    }
                }

                // After an attempted batch the method returns here, so skipped matches are not
                // retried per path.
                return consumedOldPaths;
            }
        }

        // This loop runs when batching is unsupported, when there is only one match, or when the
        // batch was not attempted.
        foreach (var match in matches)
        {
            // Cancellation surfaces as an exception here. Once the loop has begun, it is caught by
            // the general handler below and logged, and that match stays unconsumed.
            cancellationToken.ThrowIfCancellationRequested();

            // This has the same precondition as the batch path: the match's old path must be
            // present in vanished.
            var local = vanished.First(e => e.RelativePath == match.OldRelativePath);
            var oldAbs = Path.Combine(rootFolder, match.OldRelativePath.Replace('/', Path.DirectorySeparatorChar));
            var newAbs = Path.Combine(rootFolder, match.NewRelativePath.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                (bool Performed, HttpResponseMessage? Response) reconcileResult;
                try
                {
                    // Each rename request is gated on its own, so the generation is rechecked
                    // before every pair rather than once for the loop.
                    reconcileResult = await LocalSnapshotReconcileGuard.RunMutationIfCurrentAsync(
                        () => MaintenanceReconcileGate.RenameCandidateStillCurrent(rootFolder, currentFilesystemGeneration),
                        async () => await SendRenameAsync(
                            serverUrl, httpClient, local, match,
                            retryCount, retryBaseDelay, cancellationToken));
                }
                catch (LocalScanSnapshotStaleException)
                {
                    // A stale snapshot stops every remaining pair, but pairs already committed
                    // stay in the returned set.
                    break;
                }

                var (renamePerformed, response) = reconcileResult;
                // An unperformed request stops the loop in the same way as a stale snapshot.
                if (!renamePerformed)
                    break;

                // The response is disposed once it has been handled, whichever branch runs.
                using (response)
                {
                    // Response is non-null whenever Performed was true.
                    if (response!.IsSuccessStatusCode)
                    {
                        var payload = await ParseJsonPayloadAsync<RenameResponse>(
                            response.Content,
                            @$"scan-correlated rename",
                            cancellationToken);
                        // No committed version in the response: only correct
                        // local state and leave the new path for ordinary upload.
                        if (!RenameResponseCommitPolicy.TryGetCommittedVersion(payload?.Version, out var committedVersion))
                        {
                            // This uses the same version-less correction as the batch path's
                            // Deferred case, and the pair still counts as consumed.
                            await CommitRenameBookkeepingAsync(
                                stateStore,
                                pathLocks,
                                local,
                                match.NewRelativePath,
                                localFilePath: oldAbs,
                                newAbsolutePath: newAbs,
                                knownHashes: knownHashes,
                                gate: gate,
                                cancellationToken: cancellationToken);
                            consumedOldPaths.Add(match.OldRelativePath);
                            Console.WriteLine($"[sync] Rename-scan source was not confirmed; leaving new path for upload: {LogValue.Escape(match.OldRelativePath)} -> {LogValue.Escape(match.NewRelativePath)}");
                            continue;
                        }
                        // The modification time is again read on a best-effort basis, and null
                        // means it could not be read.
                        long? newModifiedTicks = null;
                        try
                        {
                            newModifiedTicks = new FileInfo(newAbs).LastWriteTimeUtc.Ticks;
                        }
                        catch { }
                        // The committed version here is the one that TryGetCommittedVersion
                        // extracted from the response payload.
                        await CommitRenameBookkeepingAsync(
                            stateStore,
                            pathLocks,
                            local,
                            match.NewRelativePath,
                            committedVersion!,
                            match.ContentHash,
                            local.SizeBytes,
                            localModifiedTime: newModifiedTicks,
                            oldAbsolutePath: oldAbs,
                            newAbsolutePath: newAbs,
                            knownHashes: knownHashes,
                            gate: gate,
                            lastPushed: false,
                            cancellationToken: cancellationToken);
                        consumedOldPaths.Add(match.OldRelativePath);
                        Console.WriteLine($"[sync][IMPORTANT][RENAME-SCAN] {LogValue.Escape(match.OldRelativePath)} -> {LogValue.Escape(match.NewRelativePath)}");
                    }
                    else
                    {
                        // The body is read once and used both for the source_not_found test and
                        // for the failure log.
                        var text = await response.Content.ReadAsStringAsync(cancellationToken);
                        // The server does not know the old path: only correct
                        // local state and let the new path upload normally.
                        if (response.StatusCode == HttpStatusCode.NotFound
                            && text.Contains("source_not_found", StringComparison.OrdinalIgnoreCase))
                        {
                            // When the server lacks the source, the old row is still moved locally
                            // and claimed, and no server version is recorded.
                            await CommitRenameBookkeepingAsync(
                                stateStore,
                                pathLocks,
                                local,
                                match.NewRelativePath,
                                localFilePath: oldAbs,
                                newAbsolutePath: newAbs,
                                knownHashes: knownHashes,
                                gate: gate,
                                cancellationToken: cancellationToken);
                            consumedOldPaths.Add(match.OldRelativePath);
                            Console.WriteLine($"[sync] Rename-scan source not on server; leaving new path for upload: {LogValue.Escape(match.OldRelativePath)} -> {LogValue.Escape(match.NewRelativePath)}");
                        }
                        else
                        {
                            // Other HTTP failures are logged and sent to telemetry. The match
                            // stays unconsumed, and the loop moves on to the next pair, unlike the
                            // stale case.
                            Console.WriteLine($"[sync] Rename-scan POST failed HTTP {(int)response.StatusCode} for {LogValue.Escape(match.OldRelativePath)} -> {LogValue.Escape(match.NewRelativePath)}: {text}");
                            Telemetry.CaptureNotice(
                                $"scan-detected rename failed HTTP {(int)response.StatusCode} for {match.OldRelativePath} -> {match.NewRelativePath}",
                                "sync-rename-scan",
                                $"sync-rename-scan-http-{(int)response.StatusCode}");
                        }
                    }
                }
            }
            catch (LocalScanSnapshotStaleException)
            {
                // Revalidation or mutation dispatch found the scanned tree or
                // state rows no longer current. Stop before consuming this
                // match or touching the rest of the snapshot.
                break;
            }
            catch (Exception ex)
            {
                // Rename-out correction is best-effort; failures are logged
                // and reported, and the match stays unconsumed.
                Console.WriteLine($"[sync] Rename-scan failed path={LogValue.Escape(match.OldRelativePath)}: {ex.GetType().Name}: {LogValue.Escape(ex.Message)}");
                // Unexpected exceptions affect only this pair. The loop then continues with the
                // next match.
                Telemetry.CaptureNotice(
                    $"scan-detected rename threw {ex.GetType().Name} for {match.OldRelativePath} -> {match.NewRelativePath}: {ex.Message}",
                    "sync-rename-scan",
                    "sync-rename-scan-exception");
            }
        }

        // The set is returned after all pairs are processed or after an early break, and it holds
        // only the pairs whose bookkeeping was written.
        return consumedOldPaths;
    }

}

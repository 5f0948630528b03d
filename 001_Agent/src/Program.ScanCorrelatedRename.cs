/*
 * Treats a tracked path that is being handled as a delete as a possible rename. It looks under the
 * root for exactly one untracked file with the same size and content hash, and if it finds one,
 * reports the move to the relay. The method first waits, re-checks the caller's snapshot guard and
 * works out the expected size. It then scans and hashes same-size candidates and passes them to
 * RenameScanCorrelator. If the relay returns a committed version, local state and the shared
 * known-hash map (guarded by gate) are updated. Otherwise an unconfirmed rename is recorded and
 * the new file is left for upload. A false return means no rename was applied, and the caller
 * continues with its normal handling.
 */
using Sentry;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using VellaTor.Agent;
using VellaTor.Core.Conflicts;

using VellaTor.Core.Sync;

using FastRsync.Core;


internal partial class Program
{
    private static async Task<bool> ExecuteRenameAndDeleteAsChangeScanCorrelatedAsync(
        HttpClient httpClient,
        string serverUrl,
        string rootFolder,
        LocalStateEntry oldState,
        string oldRelativePath,
        string oldFullPath,
        LocalStateStore stateStore,
        string objectsRoot,
        IReadOnlySet<string> excludePatterns,
        int retryCount,
        TimeSpan retryBaseDelay,
        Dictionary<string, string> knownHashes,
        object gate,
        Func<bool> deleteIsSafe,
        CancellationToken cancellationToken)
    {
        if (AgentReaderMode.IsOutboundSuppressed) return false;
        // After the 700 ms pause, deleteIsSafe is checked again. If it fails, the exception ends
        // the whole operation instead of returning false.
        await Task.Delay(700, cancellationToken);
        if (!deleteIsSafe())
            throw new LocalScanSnapshotStaleException();
        long? expectedSize = oldState.SizeBytes;
        // Size is the first filter for candidates. When the state has no size, or a negative one,
        // the size of the stored object for LastSyncedHash is used instead. If neither gives a
        // size, no correlation is tried.
        if (expectedSize is null || expectedSize < 0)
        {
            var historyPath = GetObjectPath(
                objectsRoot,
                oldState.LastSyncedHash,
                oldFullPath);
            if (historyPath is not null)
            {
                try { expectedSize = new FileInfo(historyPath).Length; }
                catch { }
            }
        }
        if (expectedSize is null || expectedSize < 0) return false;

        IReadOnlyList<string> files;
        try
        {
            // A scan failure counts as "no rename found" and is not passed on to the caller.
            files = ScanSafeLocalFiles(
                rootFolder,
                excludePatterns,
                new ScanTraversalTelemetry(),
                cancellationToken);
        }
        catch
        {
            return false;
        }

        var unresolved = new List<ScanFileFingerprint>();
        foreach (var fullPath in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var fileInfo = new FileInfo(fullPath);
                // Candidates must match the expected size exactly. Files that have disappeared or
                // cannot be read are skipped.
                if (!fileInfo.Exists || fileInfo.Length != expectedSize.Value)
                    continue;
            }
            catch
            {
                continue;
            }
            var scanPath = Path.GetRelativePath(rootFolder, fullPath).Replace('\\', '/');
            // Three kinds of path are excluded: the old path itself, destinations the policy
            // rejects under the current quarantine flag, and paths that already have a synced
            // hash. As a result, only untracked files can become rename targets.
            if (string.Equals(
                    scanPath,
                    oldRelativePath,
                    StringComparison.Ordinal) ||
                !AuthorizationRenameInferencePolicy.CanUseDestination(
                    scanPath,
                    AgentReaderMode.IsMutationQuarantined) ||
                stateStore.Get(scanPath)?.LastSyncedHash is not null)
            {
                continue;
            }
            string hash;
            // Hashing uses the default token, so cancellation is seen only at the top of the loop.
            // A hashing failure skips that candidate.
            try { hash = await ComputeNormalizedHashWithLockAsync(fullPath, default); }
            catch { continue; }
            unresolved.Add(new ScanFileFingerprint(scanPath, hash, expectedSize.Value));
        }

        var matches = RenameScanCorrelator.Correlate(
        [
            new ScanFileFingerprint(oldRelativePath, oldState.LastSyncedHash, expectedSize.Value)
        ], unresolved);
        // Zero matches, or several (for example two copies of the same content), leave the target
        // ambiguous, so the rename is dropped.
        if (matches.Count != 1) return false;

        var match = matches[0];
        // The quarantine flag is read again for the path the correlator chose.
        if (!AuthorizationRenameInferencePolicy.CanUseDestination(
                match.NewRelativePath,
                AgentReaderMode.IsMutationQuarantined))
            return false;

        var destinationFullPath = Path.Combine(
            rootFolder,
            match.NewRelativePath.Replace('/', Path.DirectorySeparatorChar));
        using var response = await RetryAsync(
            ct =>
            {
                // The guard runs inside each retry attempt, so a stale snapshot stops the work
                // even partway through the retries.
                if (!deleteIsSafe())
                    throw new LocalScanSnapshotStaleException();
                return httpClient.PostAsJsonAsync(
                    $"{serverUrl}/api/v1/agent/renames",
                    new RenameRequest(
                        match.OldRelativePath,
                        match.NewRelativePath,
                        match.ContentHash,
                        match.Confidence.ToString()),
                    ct);
            },
            retryCount,
            retryBaseDelay,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken);
            Console.WriteLine(
                $"[sync] Delete-as-rename failed HTTP {(int)response.StatusCode} for " +
                $"{LogValue.Escape(match.OldRelativePath)} -> {LogValue.Escape(match.NewRelativePath)}: {error}");
            return false;
        }

        var payload = await ReadJsonAsync<RenameResponse>(response.Content, "delete-as-rename", cancellationToken);
        // Without a usable committed version the relay's outcome is unknown. The old path's hash
        // is forgotten, but no new-path hash is remembered.
        if (!RenameResponseCommitPolicy.TryGetCommittedVersion(payload?.Version, out var committedVersion))
        {
            CommittedScanRenameBookkeeper.ApplyUnconfirmed(
                stateStore,
                oldState,
                match.NewRelativePath);
            ForgetKnownHash(oldFullPath, knownHashes, gate);
            Console.WriteLine(
                "[sync] Delete-as-rename source was not confirmed by relay; leaving " +
                $"{LogValue.Escape(match.NewRelativePath)} for upload.");
            return false;
        }
        // Reading the modification time is best effort and stays null if the destination cannot be
        // read.
        long? mtimeTicks = null;
        try { mtimeTicks = new FileInfo(destinationFullPath).LastWriteTimeUtc.Ticks; }
        catch { }
        var bookkeeping = CommittedScanRenameBookkeeper.Apply(
            stateStore,
            oldState,
            match.NewRelativePath,
            committedVersion,
            match.ContentHash,
            expectedSize,
            mtimeTicks);
        // The known-hash map changes only for the sides whose state the bookkeeper actually
        // updated.
        if (bookkeeping.OldPathUpdated)
            ForgetKnownHash(oldFullPath, knownHashes, gate);
        if (bookkeeping.NewPathUpdated)
            RememberKnownHash(destinationFullPath, match.ContentHash, knownHashes, gate);
        Console.WriteLine(
            $"[sync][IMPORTANT][RENAME-COMMITTED] {LogValue.Escape(match.OldRelativePath)} -> {LogValue.Escape(match.NewRelativePath)} " +
            $"local_old_updated={bookkeeping.OldPathUpdated} local_new_updated={bookkeeping.NewPathUpdated}");
        return true;
    }
}

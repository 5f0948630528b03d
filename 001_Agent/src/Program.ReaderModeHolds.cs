/*
 * Records reader-mode holds for local file changes (arrivals, removals and renames) by hashing the
 * current content and handing each path to AgentReaderMode. Removals and folder renames walk the
 * held or on-disk subtree so every child path gets its own hold. Directory marker files are
 * written empty, either across a whole scan snapshot or for one directory, and a single marker is
 * then sent through the normal upload path when the marker policy allows it. Rename bookkeeping
 * takes both path locks in a fixed order and then updates the shared known-hash cache only for
 * rows the store reports as changed.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Primitives;
using VellaTor.Agent;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;
using VellaTor.Core.Trash;
using VellaTor.Core.Transfers;
using Microsoft.Data.Sqlite;

internal partial class Program
{
    /// <summary>
    /// Records a reader-mode hold for a single changed path: a vanished file becomes a held
    /// removal, an existing file a held content write with its current hash, size and write time.
    /// </summary>
    internal static async Task QuarantineFileArrivalAsync(
        string filePath,
        string relativePath,
        CancellationToken cancellationToken,
        LocalStateStore? stateStore = null)
    {
        // A directory produces no hold here, so folder arrivals are ignored and only files or
        // vanished paths are recorded.
        if (Directory.Exists(filePath)) return;
        // A path that is neither a directory nor a file is treated as removed.
        if (!File.Exists(filePath))
        {
            AgentReaderMode.QuarantineDeleteMutation(relativePath);
            return;
        }
        var info = new FileInfo(filePath);
        var contentHash = await ComputeFileHashAsync(filePath, cancellationToken);
        // The held kind is derived from any hold already on the path plus the store entry, which
        // is null when no store is passed.
        AgentReaderMode.QuarantineFileMutation(
            relativePath,
            contentHash,
            info.Length,
            info.LastWriteTimeUtc.Ticks,
            HeldMutationKind.ForContentWrite(
                AgentReaderMode.GetMutationQuarantine(relativePath)?.MutationKind,
                stateStore?.Get(relativePath)));
    }

    /// <summary>
    /// Every held path beneath a prefix, read in bounded pages.
    /// </summary>
    internal static IReadOnlyList<LocalStateEntry> ListHeldSubtree(LocalStateStore stateStore, string prefix)
    {
        // Keyset paging: each request resumes after the last path of the previous page, and a
        // short page ends the loop. With 300 held rows the pages hold 128, 128 and 44; with
        // exactly 256, a third request returns 0 rows and stops.
        const int pageSize = 128;
        var held = new List<LocalStateEntry>();
        var cursor = string.Empty;
        while (true)
        {
            var page = stateStore.ListHeldByPrefixPage(prefix, cursor, pageSize);
            held.AddRange(page);
            if (page.Count < pageSize) break;
            cursor = page[^1].RelativePath;
        }
        return held;
    }

    /// <summary>
    /// Acknowledges a held removal tree without sharing it. Backslashes become forward slashes and
    /// trailing slashes are dropped, so "docs\a\" becomes "docs/a".
    /// </summary>
    internal static bool AbandonHeldTreeLocally(
        AuthorizationMutationQuarantineStore mutationQuarantine,
        string relativePath)
    {
        var prefix = relativePath.Replace('\\', '/').TrimEnd('/');
        // A blank prefix (for example "/" or "") returns false without touching the store, so no
        // call is made for the whole root.
        if (string.IsNullOrWhiteSpace(prefix)) return false;
        return mutationQuarantine.AcknowledgeUnsharedRemovalTree(prefix);
    }

    internal static void QuarantineLocalRemoval(string relativePath, LocalStateStore stateStore)
    {
        // A path already held as the source of a remote-originated rename is not recorded again.
        if (string.Equals(
                AgentReaderMode.GetMutationQuarantine(relativePath)?.MutationKind,
                "remote-rename-source",
                StringComparison.Ordinal))
        {
            return;
        }
        // The hold notes whether this device had synced content for the path.
        var heldBeforeRemoval = stateStore.Get(relativePath)?.LastSyncedHash != null;
        // Only the removed path itself carries the flag saying whether synced content existed; its
        // children are recorded with the default.
        AgentReaderMode.QuarantineDeleteMutation(relativePath, heldBeforeRemoval);
        // Every held path beneath the removed item is recorded as removed too, in bounded pages.
        const int prefixPageSize = 128;
        var cursor = string.Empty;
        while (true)
        {
            // The slash is appended after trimming, so "docs" and "docs/" both yield "docs/" and a
            // sibling such as "docs2/x" is not matched.
            var heldPage = stateStore.ListHeldByPrefixPage(
                relativePath.TrimEnd('/') + "/",
                cursor,
                prefixPageSize);
            foreach (var held in heldPage)
            {
                AgentReaderMode.QuarantineDeleteMutation(held.RelativePath);
            }
            if (heldPage.Count < prefixPageSize) break;
            cursor = heldPage[^1].RelativePath;
        }
    }

    /// <summary>
    /// Records a reader-mode hold for a local rename: the source as a removal when it was tracked,
    /// the destination file as a rename or content write, or every file of a renamed folder as a rename.
    /// </summary>
    internal static async Task QuarantineLocalRenameAsync(
        string oldFullPath,
        string newFullPath,
        string oldRelativePath,
        string newRelativePath,
        LocalStateStore stateStore,
        CancellationToken cancellationToken)
    {
        // The source counts as tracked when it has a synced hash itself or when any state row
        // exists beneath it as a folder; the folder check uses all rows, not just held ones.
        var sourceWasTracked = stateStore.Get(oldRelativePath)?.LastSyncedHash != null
            || stateStore.ListByPrefix(oldRelativePath.TrimEnd('/') + "/").Count > 0;
        var destinationWasTracked = stateStore.Get(newRelativePath)?.LastSyncedHash != null;
        // The source removal is recorded before the destination, so a later rename hold is added
        // on top of it.
        if (LocalMutationEffect.SourceIsAReportableRemoval(sourceWasTracked))
        {
            QuarantineLocalRemoval(oldRelativePath, stateStore);
        }

        FileInfo info;
        if (File.Exists(newFullPath))
        {
            info = new FileInfo(newFullPath);
            var contentHash = await ComputeFileHashAsync(newFullPath, cancellationToken);
            // Whether the destination becomes a rename or a content write depends only on the two
            // tracked flags computed above.
            var effect = LocalMutationEffect.ClassifyRename(sourceWasTracked, destinationWasTracked);
            if (effect == LocalMutationEffectKind.Renamed)
            {
                // The last argument re-reads the store for the old path's synced hash; unlike
                // sourceWasTracked, it ignores rows beneath the path.
                AgentReaderMode.QuarantineRenameMutation(
                    oldRelativePath,
                    newRelativePath,
                    contentHash,
                    info.Length,
                    info.LastWriteTimeUtc.Ticks,
                    stateStore.Get(oldRelativePath)?.LastSyncedHash != null);
                return;
            }
            AgentReaderMode.QuarantineFileMutation(
                newRelativePath,
                contentHash,
                info.Length,
                info.LastWriteTimeUtc.Ticks,
                LocalMutationEffect.QuarantineKind(effect));
            return;
        }
        // When the destination is neither a file nor a folder by the time this runs, the new path
        // is recorded as removed.
        if (!Directory.Exists(newFullPath))
        {
            AgentReaderMode.QuarantineDeleteMutation(newRelativePath);
            return;
        }
        // A renamed folder yields one rename hold per file at any depth, while empty subfolders
        // yield none. Renaming "a" to "b" with file "b/x/y.txt" gives childPath "x/y.txt",
        // oldChild "a/x/y.txt" and newChild "b/x/y.txt".
        foreach (var filePath in Directory.EnumerateFiles(newFullPath, "*", SearchOption.AllDirectories))
        {
            // Cancellation is checked before each file, so a large tree can stop between hashes.
            cancellationToken.ThrowIfCancellationRequested();
            var childPath = Path.GetRelativePath(newFullPath, filePath).Replace('\\', '/');
            var oldChild = oldRelativePath.TrimEnd('/') + "/" + childPath;
            var newChild = newRelativePath.TrimEnd('/') + "/" + childPath;
            info = new FileInfo(filePath);
            var childHash = await ComputeFileHashAsync(filePath, cancellationToken);
            AgentReaderMode.QuarantineRenameMutation(
                oldChild,
                newChild,
                childHash,
                info.Length,
                info.LastWriteTimeUtc.Ticks,
                stateStore.Get(oldChild)?.LastSyncedHash != null);
        }
    }

    /// <summary>
    /// Places directory marker files across a scan snapshot where the marker policy asks for one.
    /// </summary>
    internal static async Task<LocalFolderScanSnapshot> EnsureScanDirectoryMarkersAsync(
        LocalFolderScanSnapshot snapshot,
        string rootFolder,
        LocalStateStore stateStore,
        LocalMarkerSelfWriteSuppression markerSelfWriteSuppression,
        CancellationToken cancellationToken)
    {
        // The root is resolved once so the predicate below can turn each directory into a
        // root-relative marker path with forward slashes.
        var rootFullPath = Path.GetFullPath(rootFolder);
        return await LocalFolderMarkerWriter.EnsureAsync(
            snapshot,
            ".vellator.dir",
            cancellationToken,
            File.Exists,
            (path, token) => File.WriteAllTextAsync(path, string.Empty, token),
            markerSelfWriteSuppression,
            directoryPath =>
            {
                var markerPath = Path.Combine(directoryPath, ".vellator.dir");
                var markerRelativePath = Path.GetRelativePath(rootFullPath, markerPath).Replace('\\', '/');
                var markerState = snapshot.State.Get(markerRelativePath, stateStore);
                // The policy is told only whether the marker has a state entry that has never
                // synced, meaning a row is present but its synced hash is null.
                return DirectoryMarkerPolicy.ShouldCreateFromScan(markerState != null && markerState.LastSyncedHash == null);
            });
    }

    /// <summary>
    /// Writes the marker file of one directory when it is missing and uploads it when the
    /// marker policy says it should be published.
    /// </summary>
    internal static async Task EnsureDirectoryMarkerAsync(
        string directoryPath,
        string rootFolder,
        string serverUrl,
        HttpClient httpClient,
        LocalStateStore stateStore,
        Dictionary<string, string> knownHashes,
        Dictionary<string, DateTimeOffset> suppressUntilUtc,
        object gate,
        PathLockRegistry pathLocks,
        IReadOnlySet<string> excludePatterns,
        DurableUploadQueueStore uploadQueue,
        string objectsRoot,
        long maxUploadBytes,
        int retryCount,
        TimeSpan retryBaseDelay,
        LocalMarkerSelfWriteSuppression markerSelfWriteSuppression,
        LocalMutationAuthorizationObservation authorizationObservation,
        CancellationToken cancellationToken)
    {
        // A missing or excluded directory gets neither a marker nor an upload.
        if (!Directory.Exists(directoryPath) || IsExcluded(directoryPath, rootFolder, excludePatterns)) return;

        var markerPath = Path.Combine(directoryPath, ".vellator.dir");
        // Whether the marker existed is captured before writing, because the publish decision
        // below depends on it.
        var markerExisted = File.Exists(markerPath);
        if (!markerExisted)
        {
            try
            {
                // The empty marker is written through the self-write suppression helper, not
                // directly.
                await markerSelfWriteSuppression.WriteAndRegisterAsync(
                    markerPath,
                    cancellationToken,
                    (path, token) => File.WriteAllTextAsync(path, string.Empty, token));
            }
            catch
            {
                // Any failure while writing, cancellation included, ends the call quietly without
                // an upload.
                return;
            }
        }
        // A marker whose path cannot be made relative to the root is neither tracked nor uploaded.
        if (!TryGetRelativePath(Path.GetFullPath(rootFolder), markerPath, out var markerRelativePath)) return;
        // Publishing is decided from whether the marker was already present and from its last
        // synced hash, which is null when there is no entry.
        if (!DirectoryMarkerPolicy.ShouldPublish(markerExisted, stateStore.Get(markerRelativePath)?.LastSyncedHash)) return;

        // The marker goes through the ordinary upload path with the same queue, size limit,
        // retries and authorization observation as any other file.
        await UploadLocalFileAsync(
            markerPath,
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

    /// <summary>
    /// Records a rename the server has committed: moves the state row to the new path at the
    /// committed version and keeps the known-hash cache in step with the rows the store changed.
    /// </summary>
    internal static async Task<CommittedRenameBookkeepingResult> ApplyCommittedRenameBookkeepingAsync(
        LocalStateStore stateStore,
        PathLockRegistry pathLocks,
        LocalStateEntry oldSnapshotEntry,
        string newRelativePath,
        int committedVersion,
        string contentHash,
        long? sizeBytes,
        long? lastWriteTicks,
        string oldFullPath,
        string newFullPath,
        Dictionary<string, string> knownHashes,
        object gate,
        bool sourceNotFound,
        CancellationToken cancellationToken)
    {
        // Both locks are taken in case-insensitive ordinal order, so two renames between the same
        // pair of paths in opposite directions lock them in the same order and cannot wait on each
        // other. For "R\b.txt" and "R\A.txt", "R\A.txt" is locked first.
        var first = string.Compare(oldFullPath, newFullPath, StringComparison.OrdinalIgnoreCase) <= 0 ? oldFullPath : newFullPath;
        var second = string.Equals(first, oldFullPath, StringComparison.OrdinalIgnoreCase) ? newFullPath : oldFullPath;
        using var firstLock = await pathLocks.AcquireAsync(first, cancellationToken);
        // Paths that differ only in case take one lock; a null from the ternary is allowed by the
        // using declaration.
        using var secondLock = string.Equals(first, second, StringComparison.OrdinalIgnoreCase)
            ? null
            : await pathLocks.AcquireAsync(second, cancellationToken);
        // The cached hashes follow only the rows the store actually updated.
        var result = CommittedScanRenameBookkeeper.Apply(
            stateStore, oldSnapshotEntry, newRelativePath, committedVersion, contentHash,
            sizeBytes, lastWriteTicks, sourceNotFound);
        // The old path's cached hash is dropped and the new path's is recorded only for rows the
        // store reports as updated, so a skipped row leaves the cache unchanged.
        if (result.OldPathUpdated) ForgetUnchangedContent(oldFullPath, knownHashes, gate);
        if (result.NewPathUpdated) RememberUnchangedContent(newFullPath, contentHash, knownHashes, gate);
        return result;
    }

    /// <summary>
    /// Moves the old path's state to the new path without confirming it, and drops the old
    /// path's cached hash when the store moved it.
    /// </summary>
    internal static async Task<CommittedRenameBookkeepingResult> ApplyAcceptedRenameBookkeepingAsync(
        LocalStateStore stateStore,
        PathLockRegistry pathLocks,
        LocalStateEntry oldSnapshotEntry,
        string newRelativePath,
        string oldFullPath,
        string newFullPath,
        Dictionary<string, string> knownHashes,
        object gate,
        CancellationToken cancellationToken)
    {
        // Same lock ordering as the committed variant, so both kinds of bookkeeping interleave
        // safely on the same paths.
        var first = string.Compare(oldFullPath, newFullPath, StringComparison.OrdinalIgnoreCase) <= 0 ? oldFullPath : newFullPath;
        var second = string.Equals(first, oldFullPath, StringComparison.OrdinalIgnoreCase) ? newFullPath : oldFullPath;
        using var firstLock = await pathLocks.AcquireAsync(first, cancellationToken);
        using var secondLock = string.Equals(first, second, StringComparison.OrdinalIgnoreCase)
            ? null
            : await pathLocks.AcquireAsync(second, cancellationToken);
        var result = CommittedScanRenameBookkeeper.ApplyUnconfirmed(
            stateStore, oldSnapshotEntry, newRelativePath);
        // Only the old path's cache entry is dropped; the new path gets no cached hash, because
        // this move is not confirmed.
        if (result.OldPathUpdated) ForgetUnchangedContent(oldFullPath, knownHashes, gate);
        return result;
    }

    /// <summary>
    /// Reads a rename acknowledgement; a missing or incomplete one is logged and returned as null.
    /// </summary>
    internal static async Task<T?> ReadRenameAcknowledgementAsync<T>(HttpContent content, string context, CancellationToken cancellationToken)
        where T : class
    {
        // A null result covers both a missing and an incomplete acknowledgement.
        var acknowledgement = await RenameResponseCommitPolicy.TryReadAcknowledgementAsync<T>(
            content, cancellationToken);
        if (acknowledgement is null)
        {
            // The log tells the caller's context that the upload fallback is used; the caller acts
            // on the null return.
            Console.WriteLine($"[sync] {context} returned an incomplete acknowledgement; using upload fallback.");
        }
        return acknowledgement;
    }
}

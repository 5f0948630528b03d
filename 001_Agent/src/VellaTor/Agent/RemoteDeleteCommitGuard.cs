namespace VellaTor.Agent;

using System.Text.Json;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Trash;

internal static class RemoteDeleteCommitGuard
{
    // Explicit delete recovery is retained in a fixed protected
    // workspace below `.vellator`.
    private const string RetainedRoot = ".vellator/trash/retained";
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> NoticedRoots =
        new(StringComparer.Ordinal);

    // Move-then-hash: the file is first moved into the retained workspace
    // without replacing anything, then its retained bytes are verified
    // against the expected hash.
    internal static async Task<bool> TryDeleteIfUnchangedAsync(
        string root,
        string relativePath,
        string expectedHash,
        int? version,
        LocalTrashStore trash,
        CancellationToken cancellationToken,
        TrashReason reason = TrashReason.ExplicitDelete)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Without an expected hash nothing can prove the file is unchanged, so the delete is
        // refused.
        if (string.IsNullOrWhiteSpace(expectedHash))
            return false;
        var path = RelativeInboundPath.Parse(relativePath).Canonical;
        string? workspace = null;
        var moved = false;
        try
        {
            var preflight = await RootedInboundMutation.CaptureAsync(root, path, cancellationToken);
            // A file that is already absent counts as deleted.
            if (!preflight.Exists)
                return true;
            // Local content differs from what the remote delete was based on, so the local edit
            // wins and nothing moves.
            if (!string.Equals(preflight.ContentHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                return false;
            var rootIdentity = preflight.RootIdentity;

            var intent = new Intent(
                Guid.NewGuid().ToString("N"),
                path,
                expectedHash,
                version,
                DateTimeOffset.UtcNow,
                reason);
            // Each attempt gets its own workspace named by a fresh GUID, so concurrent or
            // interrupted attempts never share files.
            workspace = RetainedRoot + "/" + intent.Id;

            // Fail closed when recovery metadata cannot be made durable.
            RootedInboundMutation.EnsureDirectory(root, workspace);
            // The root is re-checked after creating directories, so that the journal is never
            // written into a root that was swapped underneath.
            RequireRoot(root, rootIdentity);
            await using (var journal = RootedInboundMutation.OpenPartialFile(
                root,
                workspace + "/intent.json"))
            {
                await JsonSerializer.SerializeAsync(journal, intent, cancellationToken: cancellationToken);
                await journal.FlushAsync(cancellationToken);
                // Flush(true) forces the intent to disk before the payload moves, so a crash after
                // the move still finds the intent on restart.
                journal.Flush(true);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // No-replace: an existing payload or a concurrent name is never overwritten.
            moved = RootedInboundMutation.MoveFileNoReplace(
                root, path, workspace + "/payload", rootIdentity);
            if (!moved)
            {
                // The move did not happen; the delete succeeded only if
                // the original name is now absent.
                RequireRoot(root, rootIdentity);
                // Another actor may have removed the file between preflight and the move; absence
                // still counts as success.
                return !(await RootedInboundMutation.CaptureAsync(
                    root, path, cancellationToken)).Exists;
            }

            // Once bytes have been moved, retained state is committed
            // even if shutdown is requested before the settle marker.
            var retained = await RootedInboundMutation.CaptureAsync(
                root,
                workspace + "/payload",
                CancellationToken.None);
            // A file reappearing at the original name during the move means the delete is no
            // longer the only change.
            var restored = await RootedInboundMutation.CaptureAsync(
                root, path, CancellationToken.None);
            RequireRoot(root, rootIdentity);
            // The moved bytes are kept unless they match the expected hash and the name stayed
            // free. A mismatch means the file changed between preflight and the move.
            if (!(retained.Exists
                  && string.Equals(retained.ContentHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                || restored.Exists)
            {
                // If the original name is still free, restore the
                // retained source so the delete does nothing.
                SetSettled(root, workspace);
                if (!restored.Exists
                    && RootedInboundMutation.MoveFileNoReplace(
                        root, workspace + "/payload", path, rootIdentity))
                {
                    // After a successful restore the workspace holds no payload, so the finally
                    // block may remove its bookkeeping.
                    moved = false;
                    return false;
                }

                // When the restore fails, the bytes stay retained and indexed in trash, so user
                // content is never lost.
                await trash.IndexRetainedFileAsync(
                    intent.Id,
                    path,
                    version,
                    intent.CreatedAtUtc,
                    CancellationToken.None,
                    reason);
                Notice(root);
                return false;
            }

            // Indexing happens before settling. A crash in between is finished by
            // RecoverInterruptedAsync, which indexes and then settles.
            await trash.IndexRetainedFileAsync(
                intent.Id,
                path,
                version,
                intent.CreatedAtUtc,
                CancellationToken.None,
                reason);
            SetSettled(root, workspace);
            return true;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidOperationException
                or Microsoft.Data.Sqlite.SqliteException)
        {
            // Any failure reports false. Moved bytes stay in the workspace for restart recovery.
            Notice(root);
            return false;
        }
        finally
        {
            // Only a workspace that never received a payload is cleaned. Cleanup itself refuses
            // when a payload exists.
            if (!moved && workspace is not null)
                CleanupEmptyIntent(root, workspace);
        }
    }

    // Recovery retains whatever exact source bytes are current instead of
    // requiring the hash observed at an earlier transfer checkpoint.
    internal static Task<LocalTrashItem> RetainFinalizationSourceAsync(
        DownloadFinalizationRecovery.StartupOwner owner,
        LocalTrashStore trash, string source, string relativePath,
        CancellationToken cancellationToken) =>
        RetainFinalizationSourceCoreAsync(
            owner.FolderRoot, owner.RootIdentity, owner.Validate, trash, source,
            relativePath, cancellationToken);

    // A committed ordinary replacement is distinct from a deletion hold.
    // The recovery owner and trash workspace identities are validated
    // before retaining the manifest or bytes.
    internal static Task<LocalTrashItem> RetainCommittedReplacementAsync(
        string root, RootedPathIdentity recoveryOwnerIdentity,
        RootedPathIdentity trashOwnerIdentity, LocalTrashStore trash,
        string source, string relativePath, CancellationToken cancellationToken) =>
        RetainFinalizationSourceCoreAsync(
            root, recoveryOwnerIdentity.RootIdentity,
            () =>
            {
                // Both the replaced-file owner and the trash witness must keep their captured
                // identity, or the retain aborts.
                RootedInboundMutation.ValidatePathIdentity(
                    root, ".vellator/replaced", recoveryOwnerIdentity);
                RootedInboundMutation.ValidatePathIdentity(
                    root, ".vellator/trash/witness", trashOwnerIdentity);
            }, trash, source, relativePath, cancellationToken);

    private static async Task<LocalTrashItem> RetainFinalizationSourceCoreAsync(
        string root, string rootIdentity, Action validateOwner, LocalTrashStore trash,
        string source, string relativePath, CancellationToken cancellationToken)
    {
        // The owner is validated before every step that touches the
        // retained workspace.
        validateOwner();
        var path = RelativeInboundPath.Parse(relativePath).Canonical;
        var capture = await RootedInboundMutation.CaptureAsync(root, source, cancellationToken);
        // A missing source throws instead of returning, so callers keep their recovery state
        // unchanged.
        if (!capture.Exists || string.IsNullOrWhiteSpace(capture.ContentHash))
            throw new IOException(
                "Recovery source disappeared; recovery artifacts must remain untouched.");

        var intent = new Intent(
            Guid.NewGuid().ToString("N"),
            path,
            capture.ContentHash,
            Version: null,
            DateTimeOffset.UtcNow,
            TrashReason.FinalizationRecovery);
        var workspace = RetainedRoot + "/" + intent.Id;
        var moved = false;
        try
        {
            // Every filesystem step below is preceded by an owner check, so a lost startup lease
            // or a swapped hierarchy stops work before the next mutation.
            validateOwner();
            RootedInboundMutation.EnsureDirectory(root, workspace);
            validateOwner();
            await using (var journal = RootedInboundMutation.OpenPartialFile(
                root, workspace + "/intent.json"))
            {
                await JsonSerializer.SerializeAsync(
                    journal, intent, cancellationToken: cancellationToken);
                await journal.FlushAsync(cancellationToken);
                journal.Flush(true);
            }

            // Settle before the move so recovery does not restore the
            // source to its original name.
            validateOwner();
            // Unlike the delete path, this hold is settled before the move. An interrupted retain
            // is then only indexed on restart and never moved back over the finalization target.
            SetSettled(root, workspace);

            cancellationToken.ThrowIfCancellationRequested();
            validateOwner();
            moved = RootedInboundMutation.MoveFileNoReplace(
                root, source, workspace + "/payload", rootIdentity);
            // Throwing leaves the source in place; the finally block removes the empty workspace.
            if (!moved) throw new IOException(
                "Recovery source could not be retained; recovery artifacts must remain untouched.");

            // Bytes are protected before the lifecycle metadata is made
            // visible.
            validateOwner();
            // Indexing uses CancellationToken.None because the bytes have already left the source
            // name and must become visible in trash.
            return await trash.IndexRetainedFileAsync(
                intent.Id,
                path,
                null,
                intent.CreatedAtUtc,
                CancellationToken.None,
                TrashReason.FinalizationRecovery);
        }
        finally
        {
            if (!moved)
            {
                // If the owner is no longer valid, this throws and the workspace is left for a
                // later recovery.
                validateOwner();
                CleanupEmptyIntent(root, workspace);
            }
        }
    }

    internal static async Task RecoverInterruptedAsync(
        string root,
        FileStream instanceLease,
        LocalTrashStore trash,
        CancellationToken cancellationToken,
        DownloadFinalizationRecovery.StartupOwner? startupOwner = null)
    {
        var retainedRoot = Path.Combine(
            root, RetainedRoot.Replace('/', Path.DirectorySeparatorChar));
        // A missing retained root means no hold was ever started, so nothing needs recovering.
        if (!Directory.Exists(retainedRoot))
            return;
        try
        {
            // Without a startup owner, the instance lease is wrapped here so every step is tied to
            // this process's lease.
            var owner = startupOwner
                ?? new DownloadFinalizationRecovery.StartupOwner(
                    root, Path.Combine(root, ".vellator", "downloads"), instanceLease);
            var rootIdentity = owner.RootIdentity;
            // Fail closed if the protected hierarchy was replaced.
            RootedInboundMutation.CapturePathIdentity(
                root, ".vellator/trash/retained/witness");
            // Each workspace is recovered independently; one bad entry is reported and skipped
            // without stopping the others.
            foreach (var directory in new DirectoryInfo(retainedRoot)
                         .EnumerateDirectories())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only GUID-named plain directories are considered. Links and reparse points are
                // skipped, so recovery never follows them outside the workspace.
                if (!(Guid.TryParseExact(directory.Name, "N", out _)
                    && directory.LinkTarget is null
                    && !directory.Attributes.HasFlag(FileAttributes.ReparsePoint)))
                    continue;

                var workspace = RetainedRoot + "/" + directory.Name;
                try
                {
                    owner.Validate();
                    await using var stream = RootedInboundMutation.OpenExistingFile(
                        root, workspace + "/intent.json");
                    // Intents larger than 16 KiB are rejected before parsing.
                    if (stream.Length > 16 * 1024)
                        throw new InvalidDataException("Recovery intent exceeds its bound.");
                    var intent = await JsonSerializer.DeserializeAsync<Intent>(
                        stream, cancellationToken: cancellationToken);
                    // The intent must name its own directory, so a copied or misplaced intent
                    // cannot steer recovery.
                    if (intent is null || intent.Id != directory.Name
                        || string.IsNullOrWhiteSpace(intent.ExpectedHash))
                        throw new InvalidDataException("Invalid retained recovery intent.");
                    var relativePath = RelativeInboundPath.Parse(intent.RelativePath).Canonical;
                    // Without a payload the move never happened, so only bookkeeping remains and
                    // it is removed.
                    if (!(await RootedInboundMutation.CaptureAsync(
                        root, workspace + "/payload", cancellationToken)).Exists)
                    {
                        owner.Validate();
                        // The intent stream is closed first so its file can be deleted during
                        // cleanup.
                        await stream.DisposeAsync();
                        CleanupEmptyIntent(root, workspace, rootIdentity);
                        continue;
                    }

                    var settled = (await RootedInboundMutation.CaptureAsync(
                        root, workspace + "/settled", cancellationToken)).Exists;
                    var alreadyIndexed = trash.Get("retained-" + intent.Id) is not null;
                    // Neither settled nor indexed means the delete was interrupted between move
                    // and index. The file is restored if its name is still free.
                    if (!settled && !alreadyIndexed)
                    {
                        owner.Validate();
                        // Settling before the restore attempt means a crash during it never leads
                        // to a second restore.
                        SetSettled(root, workspace);
                        if (RootedInboundMutation.MoveFileNoReplace(
                            root, workspace + "/payload", relativePath, rootIdentity))
                        {
                            await stream.DisposeAsync();
                            CleanupEmptyIntent(root, workspace, rootIdentity);
                            continue;
                        }
                    }
                    // A workspace that is both settled and indexed is complete and is left alone.
                    if (settled && alreadyIndexed) continue;
                    owner.Validate();
                    // The remaining cases are indexed: a failed restore, a settled-but-unindexed
                    // hold, or an indexed-but-unsettled hold. Intents without a reason count as
                    // explicit deletes.
                    await trash.IndexRetainedFileAsync(
                        intent.Id,
                        relativePath,
                        intent.Version,
                        intent.CreatedAtUtc,
                        cancellationToken,
                        intent.Reason ?? TrashReason.ExplicitDelete);
                    owner.Validate();
                    SetSettled(root, workspace);
                }
                catch (Exception ex) when (
                    ex is IOException or InvalidDataException or UnauthorizedAccessException
                        or JsonException or ArgumentException or InvalidOperationException
                        or Microsoft.Data.Sqlite.SqliteException)
                {
                    // With a caller-supplied owner, a lost lease throws out of recovery instead of
                    // continuing on the next workspace.
                    startupOwner?.Validate();
                    Notice(root);
                }
            }
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            startupOwner?.Validate();
            Notice(root);
        }
    }

    /// <summary>
    /// Persisted as intent.json. Reason is nullable so that older intents without it still
    /// deserialize.
    /// </summary>
    private sealed record Intent(
        string Id,
        string RelativePath,
        string ExpectedHash,
        int? Version,
        DateTimeOffset CreatedAtUtc,
        TrashReason? Reason = null);

    private static void SetSettled(string root, string workspace)
    {
        using var settled = RootedInboundMutation.OpenPartialFile(
            root, workspace + "/settled");
        settled.WriteByte(1);
        // The marker's existence is the signal, and Flush(true) makes it durable before the next
        // step.
        settled.Flush(true);
    }

    private static void RequireRoot(string root, string expected)
    {
        if (!string.Equals(
            RootedInboundMutation.CaptureRootIdentity(root), expected, StringComparison.Ordinal))
            throw new UnsafeInboundMutationPathException(RetainedRoot, null);
    }

    private static void CleanupEmptyIntent(string root, string workspace, string? expectedRootIdentity = null)
    {
        // Only remove bookkeeping that never owned user content.  A
        // non-empty payload is deliberately left intact.
        try
        {
            // Any openable payload, whether empty or not, stops cleanup, so retained bytes are
            // never deleted here.
            using var payload = RootedInboundMutation.OpenExistingFile(
                root, workspace + "/payload");
            return;
        }
        catch (FileNotFoundException)
        {
            // No payload: the bookkeeping below may be removed.
        }
        catch (IOException)
        {
            // An unreadable or locked payload is treated as present and kept.
            return;
        }

        try
        {
            RootedInboundMutation.DeleteStagedFile(
                root, workspace + "/intent.json", expectedRootIdentity);
            RootedInboundMutation.DeleteStagedFile(
                root, workspace + "/settled", expectedRootIdentity);
            // The directory is removed only if empty, so any unexpected leftover file keeps it.
            RootedInboundMutation.DeleteEmptyDirectory(root, workspace, expectedRootIdentity);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException
                or System.ComponentModel.Win32Exception)
        {
            Notice(root);
        }
    }

    private static void Notice(string root)
    {
        // One notice per full root path per process keeps repeated failures from flooding
        // telemetry.
        if (!NoticedRoots.TryAdd(Path.GetFullPath(root), 0))
            return;
        Telemetry.CaptureNotice(
            "An explicit delete could not settle safely; the hold remains and any moved bytes are retained in protected recovery.",
            "sync-recovery",
            new[] { "explicit-delete-retained-recovery" });
    }
}

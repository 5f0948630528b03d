using Microsoft.Win32.SafeHandles;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Revokes an unrestorable marker only after the current local file is read again and matches
/// the hash encoded in that exact marker. The marker is re-checked against the current one before
/// the caller's commit, so a marker changed during the read is not reported verified.
/// </summary>
internal static class UnrestorableLocalCopyReconciler
{
    public static async Task<IReadOnlyList<string>> FindVerifiedLocalCopiesAsync(
        string folderPath,
        IReadOnlyDictionary<string, UnrestorableMarker> markers,
        Func<string, CancellationToken, Task<string>> computeHashAsync,
        CancellationToken cancellationToken,
        Func<string, LocalStateEntry?>? getLocalState = null,
        Func<string, CancellationToken, Task<IDisposable>>? acquirePathLock = null,
        Func<string, UnrestorableMarker?>? getCurrentMarker = null,
        Func<string, UnrestorableMarker, bool>? commitVerifiedLocalCopy = null)
    {
        // A commit without the lock could race a writer between the hash and the commit.
        if (commitVerifiedLocalCopy != null && acquirePathLock == null)
            throw new ArgumentException("A verified-copy commit requires a path lock.", nameof(acquirePathLock));

        var verifiedRelativePaths = new List<string>();
        foreach (var marker in markers.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Without a hash there is nothing to compare the local copy against, so the marker
            // stays.
            if (string.IsNullOrWhiteSpace(marker.ContentHash))
                continue;
            // A ClientHasNewerVersion marker is considered only once it is terminal.
            if (marker.Reason == UnrestorableReason.ClientHasNewerVersion && !marker.IsTerminal)
                continue;

            // The local row must still match the exact version the marker was stamped for.
            var localState = getLocalState?.Invoke(marker.RelativePath);
            if (marker.Reason == UnrestorableReason.ClientHasNewerVersion &&
                localState?.Version != marker.Version)
                continue;

            RootedPathResolutionFailure resolutionFailure;
            var localPath = RootedPathGuard.ResolveExistingPath(
                folderPath, marker.RelativePath, out resolutionFailure);
            // Paths that do not resolve to an existing file under the folder are skipped, not
            // revoked.
            if (localPath is null)
                continue;

            IDisposable? pathLock = null;
            try
            {
                if (acquirePathLock is not null)
                    pathLock = await acquirePathLock(localPath, cancellationToken);
                // Do not read the full file for an item whose marker already changed.
                if (getCurrentMarker is not null &&
                    !MatchesCurrentMarker(getCurrentMarker(marker.RelativePath), marker))
                    continue;
                // Read again under the lock, because the row may have changed while the lock was
                // awaited.
                localState = getLocalState?.Invoke(marker.RelativePath);
                // Recovery needs matching identity and size. Do not hash the file when that
                // already rejects this marker.
                if (marker.Reason == UnrestorableReason.ClientHasNewerVersion &&
                    !CanRecover(marker, localState, marker.LogicalSizeBytes, marker.ContentHash))
                    continue;

                if (acquirePathLock is not null)
                {
                    // With a lock, verification runs through pinned handles and this iteration's
                    // FileInfo path is skipped.
                    if (await VerifyRootedLocalCopyAsync(
                        folderPath, marker, cancellationToken, getLocalState, getCurrentMarker, commitVerifiedLocalCopy))
                        verifiedRelativePaths.Add(marker.RelativePath);
                    continue;
                }

                // Capture size+LastWriteTime around the read so a file mutated during the read is
                // not revoked as verified-clean. A known marker size must match before hashing.
                var localFileBefore = new FileInfo(localPath);
                // A negative marker size counts as unknown and skips the size check.
                if (!localFileBefore.Exists ||
                    (marker.LogicalSizeBytes is { } expectedSize &&
                     expectedSize >= 0 &&
                     localFileBefore.Length != expectedSize))
                {
                    continue;
                }

                var expectedHash = await computeHashAsync(localPath, cancellationToken);

                var localFileAfter = new FileInfo(localPath);
                localState = getLocalState?.Invoke(marker.RelativePath);
                var currentMarker = getCurrentMarker?.Invoke(marker.RelativePath);
                // The file must keep the same length and write time across the hash, the hash must
                // match, and the marker must be unchanged; the commit runs last so it only happens
                // when every other check has passed.
                if (localFileAfter.Exists &&
                    localFileAfter.Length == localFileBefore.Length &&
                    localFileAfter.LastWriteTimeUtc.Ticks == localFileBefore.LastWriteTimeUtc.Ticks &&
                    string.Equals(expectedHash, marker.ContentHash, StringComparison.OrdinalIgnoreCase) &&
                    (marker.Reason != UnrestorableReason.ClientHasNewerVersion ||
                        CanRecover(marker, localState, localFileAfter.Length, expectedHash)) &&
                    (getCurrentMarker is null || MatchesCurrentMarker(currentMarker, marker)) &&
                    (commitVerifiedLocalCopy?.Invoke(marker.RelativePath, marker) ?? true))
                {
                    verifiedRelativePaths.Add(marker.RelativePath);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A transient read failure must not revoke the only local authority.
            }
            finally
            {
                // Released on every exit, including skips through continue and caught IO failures.
                pathLock?.Dispose();
            }
        }

        return verifiedRelativePaths;
    }

    /// <summary>
    /// Reads the file through handles pinned to the rooted path identity, so the second read
    /// verifies the same file as the first.
    /// </summary>
    private static async Task<bool> VerifyRootedLocalCopyAsync(
        string folderPath,
        UnrestorableMarker marker,
        CancellationToken cancellationToken,
        Func<string, LocalStateEntry?>? getLocalState,
        Func<string, UnrestorableMarker?>? getCurrentMarker,
        Func<string, UnrestorableMarker, bool>? commitVerifiedLocalCopy)
    {
        // Captured once, so both opens must reach the same file identity.
        var identity = RootedInboundMutation.CapturePathIdentity(folderPath, marker.RelativePath);
        await using var file = RootedInboundMutation.OpenExistingFile(
            folderPath, marker.RelativePath, identity);
        var before = file.Length;
        if (marker.LogicalSizeBytes is { } expectedSize &&
            expectedSize >= 0 &&
            before != expectedSize)
        {
            return false;
        }

        var expectedHash = await ComputeHashAsync(file, cancellationToken);

        // A mutation that races the hash computation must lose a second read, which keeps the
        // caller's commit point fail-closed.
        RootedInboundMutation.NotifyBeforeMutation("unrestorable-verify-before-second-read");
        // The second open and hash make a change made during the first hash show up as a mismatch.
        await using (var revalidatedFile = RootedInboundMutation.OpenExistingFile(
            folderPath, marker.RelativePath, identity))
        {
            var after = revalidatedFile.Length;
            var actualHash = await ComputeHashAsync(revalidatedFile, cancellationToken);
            var localState = getLocalState?.Invoke(marker.RelativePath);
            var currentMarker = getCurrentMarker?.Invoke(marker.RelativePath);
            // Both hashes must equal the marker's, not merely each other, and the commit runs only
            // after every other check.
            return after == before &&
                String.Equals(expectedHash, marker.ContentHash, StringComparison.OrdinalIgnoreCase) &&
                String.Equals(actualHash, marker.ContentHash, StringComparison.OrdinalIgnoreCase) &&
                (marker.Reason != UnrestorableReason.ClientHasNewerVersion ||
                    CanRecover(marker, localState, after, actualHash)) &&
                (getCurrentMarker is null || MatchesCurrentMarker(currentMarker, marker)) &&
                (commitVerifiedLocalCopy?.Invoke(marker.RelativePath, marker) ?? true);
        }
    }

    private static async Task<string> ComputeHashAsync(Stream stream, CancellationToken cancellationToken)
    {
        // Rewinds so each hash covers the whole file whatever the stream's position.
        stream.Position = 0;
        return Convert.ToHexString(
            await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken));
    }

    internal static bool MatchesCurrentMarker(UnrestorableMarker? current, UnrestorableMarker expected)
    {
        // A missing current marker never matches, so a marker removed during the read is not
        // committed.
        return current is not null &&
            UnrestorableItemPolicy.Matches(
                current, expected.ItemId, expected.Version, expected.ContentHash) &&
            current.Reason == expected.Reason &&
            current.LogicalSizeBytes == expected.LogicalSizeBytes &&
            current.IsTerminal == expected.IsTerminal;
    }

    private static bool CanRecover(
        UnrestorableMarker marker,
        LocalStateEntry? localState,
        long? localSizeBytes,
        string? actualContentHash)
    {
        // A null local size is passed as -1.
        return localState is not null &&
            UnrestorableItemPolicy.CanRecoverFromVerifiedLocalCopy(
                marker, localState.Version, localSizeBytes ?? -1, actualContentHash);
    }
}

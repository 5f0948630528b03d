/*
 * Makes file changes inside a synchronized folder root by parsing each relative path and passing
 * the work to the Windows or the Linux/macOS rooted implementation; any other platform gets
 * PlatformNotSupportedException. Callers capture a snapshot of the target with CaptureAsync
 * (whether it exists, its SHA-256 and the root identity). CommitFileAsync then installs a staged
 * file against that snapshot and, by default, deletes the staged copy. The copy helpers move bytes
 * between external paths and staged or partial files, and the new-path helpers go through the same
 * commit. InboundMutationIOException failures are reported once per root, path and cause before
 * being rethrown, and two AsyncLocal hooks let tests inject root-open failures and watch named
 * mutation points.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using VellaTor.Core.Sync;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

internal static class RootedInboundMutation
{
    /// <summary>
    /// Cap used by WaitForRollbackRetryAsync: at attempt 8 or higher it records a blocked state
    /// instead of waiting again.
    /// </summary>
    internal const int RollbackRetryLimit = 8;
    /// <summary>
    /// When the hook returns a negative status for a folder root, CaptureRootIdentity throws that
    /// failure before touching the filesystem; null or non-negative results are ignored.
    /// </summary>
    internal static Func<string, int?>? NativeRootOpenStatusForTesting
    {
        get => NativeRootOpenStatusTestHook.Value;
        set => NativeRootOpenStatusTestHook.Value = value;
    }
    /// <summary>
    /// AsyncLocal keeps a hook set in one async flow, such as one test, from leaking into flows
    /// that run concurrently.
    /// </summary>
    private static readonly AsyncLocal<Func<string, int?>?> NativeRootOpenStatusTestHook = new();

    /// <summary>
    /// Receives the operation name passed to NotifyBeforeMutation (for example "quarantine-open" or
    /// "delete-staged-file") just before that step runs.
    /// </summary>
    internal static Action<string>? BeforeNativeMutationForTesting
    {
        get => NativeMutationTestHook.Value;
        set => NativeMutationTestHook.Value = value;
    }
    private static readonly AsyncLocal<Action<string>?> NativeMutationTestHook = new();
    /// <summary>
    /// Process-wide set of "root|path|cause" keys that have already produced a telemetry notice.
    /// Nothing shown here removes entries, so each combination is reported at most once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> OrdinaryIoFailureNoticed = new();

    public static async Task<DownloadTargetSnapshot> CaptureAsync(
        string folderRoot,
        string relativePath,
        CancellationToken cancellationToken)
    {
        // The root identity is captured with the target's canonical path and then passed on when
        // opening, so the open is checked against the same root that was just identified.
        var path = RelativeInboundPath.Parse(relativePath);
        var rootIdentity = CaptureRootIdentity(folderRoot, path.Canonical);
        FileStream? stream = OpenExistingFileOrNotice(folderRoot, path, rootIdentity);
        try
        {
            // A null stream means no file is present, which gives a snapshot with Exists false and
            // a null hash.
            if (stream is null) return new(false, null, Path.GetFullPath(folderRoot), path.Canonical, rootIdentity);
            // The hash is SHA-256 of the whole current content, written as uppercase hex by
            // Convert.ToHexString.
            return new(true, Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)), Path.GetFullPath(folderRoot), path.Canonical, rootIdentity);
        }
        finally { if (stream is not null) await stream.DisposeAsync(); }
    }

    internal static string OpenFileIdentity(FileStream stream)
    {
        if (OperatingSystem.IsWindows()) return WindowsRootedMutation.OpenFileIdentity(stream.SafeFileHandle);
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()) return UnixRootedMutation.OpenFileIdentity(stream.SafeFileHandle);
        throw new PlatformNotSupportedException("Safe file identity is unavailable on this platform.");
    }

    internal static string CaptureFileIdentity(string root, string relativePath, string? expectedRootIdentity = null)
    {
        var relative = RelativeInboundPath.Parse(relativePath);
        if (OperatingSystem.IsWindows()) return WindowsRootedMutation.CaptureFileIdentity(root, relative, expectedRootIdentity);
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()) return UnixRootedMutation.CaptureFileIdentity(root, relative, expectedRootIdentity);
        throw new PlatformNotSupportedException("Safe file identity is unavailable on this platform.");
    }

    internal static string CaptureRootIdentity(string folderRoot) => CaptureRootIdentity(folderRoot, string.Empty);

    internal static RootedPathIdentity CapturePathIdentity(string folderRoot, string relativePath, string? expectedRootIdentity = null)
    {
        var relative = RelativeInboundPath.Parse(relativePath);
        if (OperatingSystem.IsWindows()) return WindowsRootedMutation.CapturePathIdentity(folderRoot, relative, expectedRootIdentity);
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()) return UnixRootedMutation.CapturePathIdentity(folderRoot, relative, expectedRootIdentity);
        throw new PlatformNotSupportedException("Safe rooted path identity checks are unavailable on this platform.");
    }

    internal static void ValidatePathIdentity(string folderRoot, string relativePath, RootedPathIdentity expected)
    {
        // Re-captures the path under the expected root identity, then compares only the parent
        // directory identity. A parent that was swapped or recreated throws even if the name still
        // resolves.
        var current = CapturePathIdentity(folderRoot, relativePath, expected.RootIdentity);
        if (!string.Equals(current.ParentIdentity, expected.ParentIdentity, StringComparison.Ordinal))
            throw new UnsafeInboundMutationPathException(relativePath);
    }

    internal static FileStream OpenPartialFile(string folderRoot, string relativePath)
    {
        var path = RelativeInboundPath.Parse(relativePath);
        if (OperatingSystem.IsWindows()) return WindowsRootedMutation.OpenPartialFile(folderRoot, path);
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()) return UnixRootedMutation.OpenPartialFile(folderRoot, path);
        throw new PlatformNotSupportedException("Safe partial download files are unavailable on this platform.");
    }

    internal static FileStream OpenStagedFile(string folderRoot, string relativePath)
        => OpenExistingFile(folderRoot, relativePath);

    internal static FileStream OpenExistingFile(string folderRoot, string relativePath)
    {
        var path = RelativeInboundPath.Parse(relativePath);
        // Takes fresh root and parent identities just before opening, so this overload checks
        // against the current state rather than an earlier snapshot.
        var rootIdentity = CapturePathIdentity(folderRoot, path.Canonical);
        // The private open returns null for a missing file, and that null is turned into
        // FileNotFoundException here.
        return OpenExistingFile(folderRoot, path, rootIdentity.RootIdentity, rootIdentity.ParentIdentity)
            ?? throw new FileNotFoundException("The staged file no longer exists.", path.Canonical);
    }

    internal static FileStream OpenExistingFile(
        string folderRoot,
        string relativePath,
        RootedPathIdentity expected)
    {
        var path = RelativeInboundPath.Parse(relativePath);
        // Uses the caller's earlier identities, so a root or parent that changed since they were
        // captured is checked against that older state.
        return OpenExistingFile(folderRoot, path, expected.RootIdentity, expected.ParentIdentity)
            ?? throw new FileNotFoundException("The existing file no longer exists.", path.Canonical);
    }

    /// <summary>
    /// Passing null means no expected root identity is checked by the platform delete.
    /// </summary>
    internal static void DeleteStagedFile(string folderRoot, string relativePath)
        => DeleteStagedFile(folderRoot, relativePath, null);

    internal static void DeleteStagedFile(string folderRoot, string relativePath, string? expectedRootIdentity)
    {
        var path = RelativeInboundPath.Parse(relativePath);
        if (OperatingSystem.IsWindows()) { WindowsRootedMutation.DeleteStagedFile(folderRoot, path, expectedRootIdentity); return; }
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()) { UnixRootedMutation.DeleteStagedFile(folderRoot, path, expectedRootIdentity); return; }
        throw new PlatformNotSupportedException("Safe staged download cleanup is unavailable on this platform.");
    }

    internal static void DeleteEmptyDirectory(string folderRoot, string relativePath, string? expectedRootIdentity = null)
    {
        var path = RelativeInboundPath.Parse(relativePath);
        if (OperatingSystem.IsWindows()) { WindowsRootedMutation.DeleteEmptyDirectory(folderRoot, path, expectedRootIdentity); return; }
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()) { UnixRootedMutation.DeleteEmptyDirectory(folderRoot, path, expectedRootIdentity); return; }
        throw new PlatformNotSupportedException("Safe empty-directory cleanup is unavailable on this platform.");
    }

    internal static bool MoveFileNoReplace(
        string folderRoot,
        string sourceRelativePath,
        string targetRelativePath,
        string? expectedRootIdentity = null,
        InboundProfileMutationPolicy? profilePolicy = null)
    {
        var source = RelativeInboundPath.Parse(sourceRelativePath);
        var target = RelativeInboundPath.Parse(targetRelativePath);
        // The default policy names both endpoints and treats targets under ".vellator/" (ignoring
        // case) as owned retention; any other target counts as visible publication.
        profilePolicy ??= new(
            folderRoot,
            new[] { source.Canonical, target.Canonical },
            null,
            target.Canonical.StartsWith(".vellator/", StringComparison.OrdinalIgnoreCase)
                ? InboundProfileCandidateUse.OwnedRetention
                : InboundProfileCandidateUse.VisiblePublication);
        // Moving a path onto itself is rejected before any platform call.
        if (string.Equals(source.Canonical, target.Canonical, StringComparison.Ordinal))
            throw new UnsafeInboundMutationPathException(source.Canonical);
        try
        {
            // The test hook fires before the platform move, so a test can act between validation
            // and the actual rename.
            NotifyBeforeMutation("quarantine-open");
            if (OperatingSystem.IsWindows()) return WindowsRootedMutation.MoveFileNoReplace(folderRoot, source, target, expectedRootIdentity, profilePolicy);
            if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
                return UnixRootedMutation.MoveFileNoReplace(folderRoot, source, target, expectedRootIdentity, profilePolicy);
            throw new PlatformNotSupportedException("Safe rooted file moves are unavailable on this platform.");
        }
        catch (InboundMutationIOException ex)
        {
            // Ordinary I/O failures are reported (at most once per root, path and cause) and the
            // original exception is rethrown unchanged.
            NoticeOrdinaryIoFailure(folderRoot, source.Canonical, ex);
            throw;
        }
    }

    internal static void CopyStagedFileToExternalFile(
        string folderRoot,
        string sourceRelativePath,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        var source = RelativeInboundPath.Parse(sourceRelativePath);
        var rootIdentity = CaptureRootIdentity(folderRoot);
        // The source opens under the current root identity, and a missing staged file becomes
        // FileNotFoundException.
        using var input = OpenExistingFile(folderRoot, source, rootIdentity)
            ?? throw new FileNotFoundException("The staged file no longer exists.", source.Canonical);
        // CreateNew makes the copy fail if the external destination already exists instead of
        // overwriting it.
        using var output = new FileStream(
            destinationPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.Read,
            81_920,
            FileOptions.SequentialScan);
        // Cancellation is checked once, after the full copy, and an exception there skips the
        // flush to disk.
        input.CopyTo(output, 81_920);
        cancellationToken.ThrowIfCancellationRequested();
        output.Flush(flushToDisk: true);
    }

    internal static void CopyExternalFileToStagedFile(
        string folderRoot,
        string sourcePath,
        string targetRelativePath,
        CancellationToken cancellationToken)
    {
        // Only validates the target name; the parsed value is discarded because OpenPartialFile
        // parses it again.
        RelativeInboundPath.Parse(targetRelativePath);
        using var input = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            81_920,
            FileOptions.SequentialScan);
        using var output = OpenPartialFile(folderRoot, targetRelativePath);
        // Truncates and rewinds whatever the opened partial file held, so afterwards it holds
        // exactly the source bytes.
        output.SetLength(0);
        output.Position = 0;
        input.CopyTo(output, 81_920);
        cancellationToken.ThrowIfCancellationRequested();
        output.Flush(flushToDisk: true);
    }

    internal static void CopyStagedFile(
        string folderRoot,
        string sourceRelativePath,
        string targetRelativePath,
        CancellationToken cancellationToken)
    {
        var source = RelativeInboundPath.Parse(sourceRelativePath);
        // Validates the target name before the source is opened.
        _ = RelativeInboundPath.Parse(targetRelativePath);
        var rootIdentity = CaptureRootIdentity(folderRoot);
        using var input = OpenExistingFile(folderRoot, source, rootIdentity) ?? throw new FileNotFoundException("The staged file no longer exists.", source.Canonical);
        using var output = OpenPartialFile(folderRoot, targetRelativePath);
        output.SetLength(0);
        output.Position = 0;
        input.CopyTo(output, 81_920);
        cancellationToken.ThrowIfCancellationRequested();
        output.Flush(flushToDisk: true);
    }

    private static FileStream? OpenExistingFileOrNotice(
        string folderRoot,
        RelativeInboundPath path,
        string expectedRootIdentity)
    {
        // Reports ordinary I/O failures on open the same way the move and commit paths do, then
        // rethrows.
        try { return OpenExistingFile(folderRoot, path, expectedRootIdentity); }
        catch (InboundMutationIOException ex)
        {
            NoticeOrdinaryIoFailure(folderRoot, path.Canonical, ex);
            throw;
        }
    }

    public static async Task<RootedCommitOutcome> CommitFileAsync(
        string stagedPath,
        DownloadTargetSnapshot snapshot,
        CancellationToken cancellationToken,
        string? expectedContentHash = null,
        bool deleteStagedOnSuccess = true,
        Action<string>? nativeCandidateReady = null,
        Action<string, string>? nativePreservationReady = null,
        Action? nativeTargetInstalled = null)
    {
        // All three snapshot fields are required: folder root, relative path and root identity. A
        // snapshot built without CaptureAsync or an explicit root identity fails here.
        if (string.IsNullOrWhiteSpace(snapshot.FolderRoot) || string.IsNullOrWhiteSpace(snapshot.RelativePath) || string.IsNullOrWhiteSpace(snapshot.RootIdentity))
            throw new InvalidOperationException("A rooted target snapshot is required for inbound commit.");
        cancellationToken.ThrowIfCancellationRequested();
        // A restore-authorized commit only applies to a target that was absent, so an existing
        // target counts as a local change. The authorization callback runs only after this check
        // passes.
        if (snapshot.RequireRestoreAuthorization is not null && snapshot.Exists) throw new LocalFileChangedDuringDownloadException(snapshot.RelativePath);
        snapshot.RequireRestoreAuthorization?.Invoke();
        var path = RelativeInboundPath.Parse(snapshot.RelativePath);
        // If the snapshot has no profile policy, the target alone is named as an owned-retention
        // candidate. The with-expression leaves the caller's snapshot unchanged.
        snapshot = snapshot.ProfileMutationPolicy is not null ? snapshot : snapshot with { ProfileMutationPolicy = new(snapshot.FolderRoot, new[] { path.Canonical }, null, InboundProfileCandidateUse.OwnedRetention) };
        RootedCommitOutcome outcome;
        try
        {
            if (OperatingSystem.IsWindows())
                outcome = await WindowsRootedMutation.CommitFileAsync(
                    snapshot.FolderRoot,
                    path,
                    stagedPath,
                    snapshot,
                    cancellationToken,
                    expectedContentHash,
                    nativeCandidateReady,
                    nativePreservationReady,
                    nativeTargetInstalled);
            else if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
                outcome = await UnixRootedMutation.CommitFileAsync(
                    snapshot.FolderRoot,
                    path,
                    stagedPath,
                    snapshot,
                    cancellationToken,
                    expectedContentHash,
                    nativeCandidateReady,
                    nativePreservationReady,
                    nativeTargetInstalled);
            else throw new PlatformNotSupportedException("Safe rooted inbound mutation is unavailable on this platform.");
        }
        catch (InboundMutationIOException ex)
        {
            NoticeOrdinaryIoFailure(snapshot.FolderRoot, path.Canonical, ex);
            throw;
        }
        // Staged-file deletion happens only after a successful platform commit. IO and access
        // errors are swallowed, so a leftover staged file never turns a completed commit into a
        // failure.
        if (deleteStagedOnSuccess)
        {
            try
            {
                NotifyBeforeMutation("delete-staged-file");
                File.Delete(stagedPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        return outcome;
    }
    internal static string PreservedPath(string folderRoot, string backupName)
        => Path.Combine(Path.GetFullPath(folderRoot), ".vellator", "replaced", backupName);

    /// <summary>
    /// Keeps letters, digits, '.', '-' and '_', and replaces every other rune with '_', so "a
    /// b?.txt" becomes "a_b_.txt".
    /// </summary>
    internal static string SanitizeRecoveryLeaf(string leaf)
    {
        var sanitized = new StringBuilder();
        var bytes = 0;
        foreach (var rune in leaf.EnumerateRunes())
        {
            var value = Rune.IsLetterOrDigit(rune) || rune.Value is '.' or '-' or '_' ? rune : new Rune('_');
            // The cap counts UTF-8 bytes rather than chars. With 127 bytes already used, a 3-byte
            // rune stops the loop, so the result never exceeds 128 bytes and a multi-byte rune is
            // never split.
            if (bytes + value.Utf8SequenceLength > 128) break;
            sanitized.Append(value.ToString());
            bytes += value.Utf8SequenceLength;
        }
        // Empty input returns "file". Any non-empty input yields at least one rune (an unsupported
        // one becomes '_'), so that is the only route to "file".
        return sanitized.Length == 0 ? "file" : sanitized.ToString();
    }

    internal static string CandidatePath(string folderRoot, RelativeInboundPath path, string candidateName)
        => Path.Combine([Path.GetFullPath(folderRoot), ..path.Segments.Take(path.Segments.Count - 1), candidateName]);

    internal static void AttachCleanupFailure(Exception primary, string detail)
    {
        // Further details are appended with "; " while the stored text is under 4096 chars, and
        // dropped after that. One append can still push the stored text past 4096.
        if (primary.Data["RootedInboundCleanupError"] is string existing)
        {
            if (existing.Length < 4096)
                primary.Data["RootedInboundCleanupError"] = existing + "; " + detail;
            return;
        }
        primary.Data["RootedInboundCleanupError"] = detail;
    }

    internal static void AttachBlockedState(Exception primary, string detail)
    {
        // Same append-and-cap rule as AttachCleanupFailure, under a separate Data key.
        if (primary.Data["RootedInboundBlockedState"] is string existing)
        {
            if (existing.Length < 4096)
                primary.Data["RootedInboundBlockedState"] = existing + "; " + detail;
            return;
        }
        primary.Data["RootedInboundBlockedState"] = detail;
    }

    internal static async Task<bool> WaitForRollbackRetryAsync(Exception primary, string operation, int attempt)
    {
        // Attempts 8 and above stop retrying and record why on the primary exception; the caller
        // receives false.
        if (attempt >= RollbackRetryLimit)
        {
            AttachBlockedState(primary, $"{operation} stopped after {attempt} cleanup attempts");
            return false;
        }
        // The delay grows by 10 ms per attempt up to 100 ms, so attempt 3 waits 30 ms.
        // CancellationToken.None keeps a cancelled operation from cutting its own rollback wait
        // short.
        await Task.Delay(Math.Min(100, attempt * 10), CancellationToken.None);
        return true;
    }

    public static async Task CopyExternalFileToNewPathAsync(
        string folderRoot,
        string sourcePath,
        string targetRelativePath,
        string expectedContentHash,
        CancellationToken cancellationToken)
    {
        var target = RelativeInboundPath.Parse(targetRelativePath);
        // The snapshot is taken only to require an absent target and to obtain the root identity;
        // an existing file throws.
        var snapshot = await CaptureAsync(folderRoot, target.Canonical, cancellationToken);
        if (snapshot.Exists) throw new LocalFileChangedDuringDownloadException(target.Canonical);
        // deleteStagedOnSuccess is false, so the caller's external source file is left in place
        // after it is installed.
        await CommitFileAsync(
            sourcePath,
            new(false, null, Path.GetFullPath(folderRoot), target.Canonical, snapshot.RootIdentity),
            cancellationToken,
            expectedContentHash,
            deleteStagedOnSuccess: false);
    }

    public static async Task CopyExistingFileToNewPathAsync(
        string folderRoot,
        string sourceRelativePath,
        string targetRelativePath,
        string expectedContentHash,
        CancellationToken cancellationToken)
    {
        var source = RelativeInboundPath.Parse(sourceRelativePath);
        var rootIdentity = CaptureRootIdentity(folderRoot);
        // A missing source is reported as a local change. The stream stays open until the method
        // ends, which includes the commit.
        await using var input = OpenExistingFile(folderRoot, source, rootIdentity) ?? throw new LocalFileChangedDuringDownloadException(source.Canonical);
        // The copy is written to the system temp directory first, so the bytes hashed are exactly
        // the bytes later committed.
        var temporaryPath = Path.Combine(Path.GetTempPath(), $"vellator-rooted-copy-{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 81_920, FileOptions.Asynchronous | FileOptions.SequentialScan))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[81_920];
                while (true)
                {
                    var read = await input.ReadAsync(buffer, cancellationToken);
                    if (read == 0) break;
                    hash.AppendData(buffer.AsSpan(0, read));
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                // The hash is computed while copying. A mismatch with the expected value, compared
                // without case because hex case may differ, means the source changed, and nothing
                // is committed.
                if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), expectedContentHash, StringComparison.OrdinalIgnoreCase))
                    throw new LocalFileChangedDuringDownloadException(source.Canonical);
                await output.FlushAsync(cancellationToken);
            }
            // The commit deletes the temporary file on success; the finally block covers the
            // failure paths.
            await CommitFileAsync(
                temporaryPath,
                new(false, null, Path.GetFullPath(folderRoot), RelativeInboundPath.Parse(targetRelativePath).Canonical, rootIdentity),
                cancellationToken,
                expectedContentHash);
        }
        finally
        {
            try
            {
                // Cleanup errors are ignored, so they never replace an exception coming from the
                // copy or the commit.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    public static void EnsureDirectory(string folderRoot, string relativeDirectoryPath, InboundProfileMutationPolicy? profilePolicy = null)
    {
        var path = RelativeInboundPath.Parse(relativeDirectoryPath);
        // By default the directory itself is the only candidate, treated as visible publication.
        profilePolicy ??= new(folderRoot, new[] { path.Canonical }, null, InboundProfileCandidateUse.VisiblePublication);
        try
        {
            if (OperatingSystem.IsWindows())
            {
                WindowsRootedMutation.EnsureDirectory(folderRoot, path, profilePolicy);
                // Re-checks after creation and treats a missing directory as an unsafe path rather
                // than success.
                if (!WindowsRootedMutation.DirectoryExists(folderRoot, path))
                    throw new UnsafeInboundMutationPathException(path.Canonical);
            }
            else if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
            {
                UnixRootedMutation.EnsureDirectory(folderRoot, path, profilePolicy);
                if (!UnixRootedMutation.DirectoryExists(folderRoot, path))
                    throw new UnsafeInboundMutationPathException(path.Canonical);
            }
            else throw new PlatformNotSupportedException("Safe rooted inbound mutation is unavailable on this platform.");
        }
        catch (InboundMutationIOException ex)
        {
            NoticeOrdinaryIoFailure(folderRoot, path.Canonical, ex);
            throw;
        }
    }

    private static string CaptureRootIdentity(string folderRoot, string relativePath)
    {
        var statusOverride = NativeRootOpenStatusForTesting?.Invoke(folderRoot);
        // A negative injected status is turned into the failure exception through the Windows
        // helper, whatever the running platform.
        if (statusOverride is { } status && status < 0) throw WindowsRootedMutation.OpenRelativeFailure(status, relativePath);
        if (OperatingSystem.IsWindows()) return WindowsRootedMutation.CaptureRootIdentity(folderRoot, relativePath);
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()) return UnixRootedMutation.CaptureRootIdentity(folderRoot, relativePath);
        throw new PlatformNotSupportedException("Safe rooted inbound mutation is unavailable on this platform.");
    }

    private static FileStream? OpenExistingFile(
        string folderRoot,
        RelativeInboundPath path,
        string expectedRootIdentity,
        string? expectedParentIdentity = null)
    {
        if (OperatingSystem.IsWindows()) return WindowsRootedMutation.OpenExistingFile(folderRoot, path, expectedRootIdentity, expectedParentIdentity);
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()) return UnixRootedMutation.OpenExistingFile(folderRoot, path, expectedRootIdentity, expectedParentIdentity);
        throw new PlatformNotSupportedException("Safe rooted inbound mutation is unavailable on this platform.");
    }

    internal static void NotifyBeforeMutation(string operation) => BeforeNativeMutationForTesting?.Invoke(operation);

    internal static void NoticeOrdinaryIoFailure(string folderRoot, string relativePath, InboundMutationIOException ex)
    {
        // Deduplication is by root, path and cause together: the same path failing for a new cause
        // produces a new notice, and other paths under the same root are reported separately.
        var key = $"{folderRoot}|{relativePath}|{ex.Cause}";
        if (!OrdinaryIoFailureNoticed.TryAdd(key, 0)) return;
        // The path is escaped with LogValue.Escape before logging. The cause appears both in the
        // message and as a tag.
        Telemetry.CaptureNotice(
            "A local write inside a synchronized folder is failing because " + DescribeOrdinaryIoCause(ex.Cause) +
            ", not because the path is unsafe; VellaTor will keep retrying until this is fixed. path=" +
            LogValue.Escape(relativePath) + " cause=" + ex.Cause,
            "agent-rooted-inbound-mutation",
            new[] { "rooted-inbound-io-failure", ex.Cause });
    }

    /// <summary>
    /// Unrecognized causes pass through unchanged as their raw text.
    /// </summary>
    private static string DescribeOrdinaryIoCause(string cause) => cause switch
    {
        "permission-denied" => "the folder or file is not writable (permission denied)",
        "read-only-filesystem" => "the filesystem is mounted read-only",
        "disk-full" => "the disk is full",
        "disk-quota-exceeded" => "the disk quota is exceeded",
        "too-many-open-files" => "too many files are open",
        "io-error" => "a low-level I/O error occurred",
        "out-of-memory" => "the system is out of memory",
        _ => cause
    };
}

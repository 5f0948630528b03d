using System.Text.RegularExpressions;
using FastRsync.Core;
using FastRsync.Signature;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

/// <summary>
/// Computes the rsync <b>signature</b> of a synced file — the per-block rolling-hash +
/// strong-hash index of its contents — which, together with a patch, lets a version of that
/// file be reconstructed on the other device.
///
/// <b>Do not change the algorithm pair.</b> Signatures are built with
/// <see cref="SupportedAlgorithms.Hashing.XxHash3"/> +
/// <see cref="SupportedAlgorithms.Checksum.Adler32RollingV3"/>; every consumer must use the same pair.
/// A FILE stream is passed to <see cref="SignatureBuilder.Build(Stream, ISignatureWriter)"/>.
///
/// A missing source file is a normal condition, recognised by <see cref="IsExpectedRace"/>.
/// </summary>
internal static class DeltaSignatureWriter
{
    private static readonly Regex StaleTempName = new("^.+\\.sig\\.[0-9a-f]{32}\\.tmp$", RegexOptions.CultureInvariant);
    private static readonly object LockNoticeGate = new();
    /// <summary>
    /// MinValue makes the first call after start or reset always report.
    /// </summary>
    private static DateTime _lastLockNotice = DateTime.MinValue;
    private static int _lockSkipsSinceNotice;

    /// <summary>
    /// One lock-skip notice per burst. Advances the shared counter on every call and
    /// returns true (with the count, which then resets) at most once per window; the rest are
    /// quiet.
    /// </summary>
    internal static bool ShouldReportLockSkip(out int skips, TimeSpan? window = null)
    {
        lock (LockNoticeGate)
        {
            _lockSkipsSinceNotice++;
            var now = DateTime.UtcNow;
            // Every call is counted before the window check, so the count returned when a notice
            // is finally allowed includes all quiet skips since the previous one. With the default
            // 10-minute window, five skips in a burst give one notice now and the later four are
            // reported with the next one.
            if (now - _lastLockNotice < (window ?? TimeSpan.FromMinutes(10)))
            {
                skips = 0;
                return false;
            }
            _lastLockNotice = now;
            skips = _lockSkipsSinceNotice;
            _lockSkipsSinceNotice = 0;
            return true;
        }
    }

    internal static void ResetLockNoticeGateForTests()
    {
        lock (LockNoticeGate)
        {
            _lastLockNotice = DateTime.MinValue;
            _lockSkipsSinceNotice = 0;
        }
    }

    /// <summary>
    /// Shared reader open: read access, while allowing other readers, writers and deletes
    /// to coexist with this handle.
    /// </summary>
    internal static FileStream OpenForRead(string sigPath) => new(sigPath,
        FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);

    /// <summary>
    /// A folder's signature directory, keyed by folder path — signatures (and the
    /// temp files they're built through) live under the synced folder root.
    /// </summary>
    internal static string FolderSignaturesRoot(string folderRoot) =>
        Path.Combine(folderRoot, ".vellator", "signatures");

    /// <summary>
    /// Reaps orphaned delta-signature temp files. A death mid-publish leaves a
    /// <c>.sig.{guid}.tmp</c> under a signature root; the publish move is the commit
    /// point and nothing reads temp names, so such a file older than the given age is dead.
    /// Each distinct root is swept once.
    /// </summary>
    internal static int SweepStaleTemps(IEnumerable<string> signatureRoots, TimeSpan olderThan) =>
        signatureRoots.Distinct(StringComparer.Ordinal).Sum(root => SweepStaleTemps(root, olderThan));

    private static bool IsLink(FileSystemInfo info) =>
        info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget is not null;

    internal static int SweepStaleTemps(string signaturesRoot, TimeSpan olderThan)
    {
        var swept = 0;
        try
        {
            var root = new DirectoryInfo(signaturesRoot);
            // A link root is never descended: swept temps sit in real subdirectories, so the
            // no-follow walk below loses nothing while a link at the root can't redirect us.
            if (!root.Exists || IsLink(root)) return 0;
            // A zero or negative age puts the cutoff at or after now, making every matching temp
            // eligible.
            var cutoff = DateTime.UtcNow - olderThan;
            var stack = new Stack<DirectoryInfo>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var dir = stack.Pop();
                IEnumerable<FileSystemInfo> entries;
                try
                {
                    // The listing is materialised inside the try so an enumeration failure midway
                    // skips only this directory instead of ending the whole sweep.
                    entries = dir.EnumerateFileSystemInfos().ToList();
                }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                foreach (var entry in entries)
                {
                    try
                    {
                        // Links are skipped wholesale — never descended, never deleted,
                        // so a delete can't be routed out of the tree.
                        if (IsLink(entry)) continue;
                        // An explicit stack walks the tree without recursion depth limits.
                        if (entry is DirectoryInfo sub) { stack.Push(sub); continue; }
                        // Only files matching the temp pattern and last written before the cutoff
                        // are deleted, so a temp still being written by a live Save is left alone.
                        if (StaleTempName.IsMatch(entry.Name) && entry.LastWriteTimeUtc < cutoff)
                        {
                            entry.Delete();
                            swept += 1;
                        }
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return swept;
    }

    /// <summary>
    /// Notice text for a failed signature save. The category is the exception type name,
    /// so no exception message text is included.
    /// </summary>
    internal static string DescribeSaveFailure(Exception ex, string escapedRelativePath)
        => $"[sync][DELTA] Signature not saved ({ex.GetType().Name}; next change uploads in full) file={escapedRelativePath}";

    /// <summary>
    /// Message for a signature-save failure: type name plus the exception message scrubbed
    /// through <c>Telemetry.ScrubText</c>, newlines flattened, length-bounded.
    /// </summary>
    internal static string DescribeCaptureMessage(Exception ex)
    {
        var message = Telemetry.ScrubText(ex.Message).Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Bounds the message to 200 characters after scrubbing and flattening, so the cut never
        // exposes unscrubbed text.
        if (message.Length > 200) message = message[..200];
        return $"delta signature save failed: {ex.GetType().Name}: {message}";
    }

    /// <summary>
    /// Another thread/process holds the file: an <see cref="IOException"/> other than a missing
    /// file or directory. On Windows the sharing/lock-violation HRESULTs are recognised; on every
    /// platform the "used by another process" message text is accepted too.
    /// </summary>
    internal static bool IsSharingViolation(Exception ex)
    {
        if (ex is not IOException { } io) return false;
        // Missing-file errors are races, handled by IsExpectedRace, and must not be retried as
        // locks.
        if (io is FileNotFoundException or DirectoryNotFoundException) return false;
        // These two HRESULTs are recognised only on Windows; elsewhere the message text is the
        // only test.
        if (OperatingSystem.IsWindows() && io.HResult is -2147024864 or -2147024863) return true;
        return ex.Message.Contains("used by another process", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Bounded-retry save: a sharing violation is retried after a growing pause until
    /// <paramref name="maxAttempts"/> is reached; any other failure, or the last one, escapes
    /// to the caller.
    /// </summary>
    internal static void SaveWithRetry(string filePath, string sigPath, int maxAttempts = 3, int delayMs = 100)
    {
        // A maxAttempts of 1 or less gives a single attempt with no retry.
        for (var attempt = 1; ; attempt++)
        {
            try { Save(filePath, sigPath); return; }
            catch (Exception ex) when (attempt < maxAttempts && IsSharingViolation(ex))
            {
                // The pause grows linearly: with the defaults, 100 ms after attempt 1 and 200 ms
                // after attempt 2, then attempt 3 lets any exception escape.
                Thread.Sleep(delayMs * attempt);
            }
        }
    }

    /// <summary>
    /// Removes a cached signature file, ignoring I/O and access failures.
    /// </summary>
    internal static void DropStale(string sigPath)
    {
        try { File.Delete(sigPath); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// <see cref="FileNotFoundException"/> / <see cref="DirectoryNotFoundException"/> mean the
    /// source disappeared before it was read — a normal condition, not a warning.
    /// </summary>
    internal static bool IsExpectedRace(Exception ex) =>
        ex is FileNotFoundException or DirectoryNotFoundException;

    internal static void Save(string filePath, string sigPath)
    {
        var dir = Path.GetDirectoryName(sigPath);
        if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);

        // The temp name is sigPath + ".{32 hex digits}.tmp", exactly the shape StaleTempName
        // matches, so an orphan left by a crash here is later reaped by SweepStaleTemps.
        var tmpPath = sigPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The source is opened with write and delete sharing so the user's program can keep
            // editing or remove the file while its signature is built.
            using (var input = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                       FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var output = new FileStream(tmpPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // This hash and checksum pair must match the one every signature consumer uses.
                var builder = new SignatureBuilder(SupportedAlgorithms.Hashing.XxHash3(),
                    SupportedAlgorithms.Checksum.Adler32RollingV3());
                builder.Build(input, new SignatureWriter(output));
            }
            // The move is the commit point: readers see either the old signature or the complete
            // new one, never a partial file. Overwrite lets a rebuilt signature replace the
            // previous one.
            File.Move(tmpPath, sigPath, overwrite: true);
        }
        catch
        {
            // Any failure, including a failed move, removes the temp file before rethrowing; a
            // failure of this delete is ignored so the original exception is what escapes.
            try { File.Delete(tmpPath); } catch { }
            throw;
        }
    }
}

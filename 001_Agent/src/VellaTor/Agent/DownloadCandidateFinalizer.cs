using System.Collections.Concurrent;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

/// <summary>
/// Turns a downloaded candidate into the local file. Integrity failures found on the way are
/// reported as poison, once per object and reason per process, so a bad object that is retried
/// every cycle does not flood the log and telemetry.
/// </summary>
internal static class DownloadCandidateFinalizer
{
    private static readonly ConcurrentDictionary<string, byte> PoisonNoticed = new(StringComparer.Ordinal);

    /// <summary>Logs <paramref name="message" /> and raises one telemetry notice, the first time this object and reason are seen.</summary>
    internal static void CapturePoisonNoticeOnce(string id, string reason, string message)
    {
        if (!PoisonNoticed.TryAdd(id + "\n" + reason, 0))
            return;
        Console.WriteLine(message);
        Telemetry.CaptureNotice(message, "agent-download-poison", "agent-download-poison-" + reason);
    }
    /// <summary>
    /// Checks the staged body (the expected size, the expected hash, as the relay names the object
    /// it holds) and installs it at its target through the rooted commit, which refuses a target
    /// that changed since the download's snapshot (<see cref="LocalFileChangedDuringDownloadException" />).
    /// A sealed body (an encrypted folder's TBE0 payload) is first opened with the folder key
    /// (<see cref="FolderKeyHandoff.TryReadConfigured(string)" /> of the candidate's folder): without
    /// the key it is <see cref="FolderKeyUnavailableForDownloadException" />, and a body that does
    /// not open under it is poison, so ciphertext never becomes the file. The install is registered
    /// with the inbound-move suppression so the watcher does not report it back as a local change.
    /// Bytes that cannot become the object are poison: reported once and thrown as
    /// <see cref="DownloadPoisonException" />. Every failure removes the staging files, so the next
    /// cycle downloads afresh. Returns the SHA-256 of the installed bytes.
    /// </summary>
    internal static async Task<string> FinalizeAsync(DownloadCandidate candidate, CancellationToken cancellationToken)
    {
        var installPath = candidate.StagedPath;
        string actualHash;
        try
        {
            var expectedHash = ExpectedPlaintextHash(candidate);
            (var length, var encrypted, actualHash) = await InspectAsync(candidate, cancellationToken);
            if (candidate.ExpectedLogicalSizeBytes is long expectedSize && expectedSize >= 0 && length != expectedSize)
                throw Poison(candidate, "size-mismatch", $"expected={expectedSize} actual={length}");
            if (!string.IsNullOrWhiteSpace(expectedHash)
                && !string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                throw Poison(candidate, "hash-mismatch", $"expected={expectedHash} actual={actualHash}");
            if (encrypted)
            {
                installPath = candidate.StagedPath + ".opened";
                actualHash = Open(candidate, installPath);
            }

            var registration = candidate.InboundMoveSuppression?.Register(
                installPath, candidate.TargetPath, actualHash, candidate.Target.ContentHash);
            try
            {
                await RootedInboundMutation.CommitFileAsync(
                    installPath,
                    candidate.Target,
                    cancellationToken,
                    actualHash,
                    deleteStagedOnSuccess: true,
                    nativeCandidateReady: path => registration?.SetNativeSource(path));
                registration?.Complete();
            }
            catch
            {
                registration?.Cancel();
                throw;
            }
        }
        catch
        {
            DeleteStaging(candidate.DownloadsRoot, [candidate.StagedPath, installPath, .. candidate.CompanionStagedPaths]);
            throw;
        }

        DeleteStaging(candidate.DownloadsRoot, [candidate.StagedPath, .. candidate.CompanionStagedPaths]);
        return actualHash;
    }

    /// <summary>
    /// Opens the sealed staged body into <paramref name="openedPath" /> with the folder's key and
    /// returns the plaintext's hash.
    /// </summary>
    private static string Open(DownloadCandidate candidate, string openedPath)
    {
        var key = string.IsNullOrWhiteSpace(candidate.EncFolderRoot) ? null : FolderKeyHandoff.TryReadConfigured(candidate.EncFolderRoot);
        if (key is null || string.IsNullOrWhiteSpace(candidate.EncFolderId))
            throw new FolderKeyUnavailableForDownloadException(
                candidate.Id, "the body is sealed with the folder key and this device holds no key for the folder");
        try
        {
            using var sealedBody = RootedInboundMutation.OpenStagedFile(
                candidate.DownloadsRoot, Path.GetRelativePath(candidate.DownloadsRoot, candidate.StagedPath));
            using var opened = RootedInboundMutation.OpenPartialFile(
                candidate.DownloadsRoot, Path.GetRelativePath(candidate.DownloadsRoot, openedPath));
            opened.SetLength(0);
            var hash = PayloadCipher.Open(sealedBody, opened, key.AsSpan(), candidate.EncFolderId);
            opened.Flush(flushToDisk: true);
            return hash;
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException)
        {
            throw Poison(candidate, "unsealable", $"the body does not open under this folder's key ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Removes the staged delta (<c>&lt;id&gt;.delta-dl</c>) and the body rebuilt from it
    /// (<c>&lt;id&gt;.delta-reconstructed</c>); false when one of them is still there afterwards.
    /// </summary>
    internal static bool CleanupDeltaStagingArtifacts(string downloadsRoot, string id)
    {
        string[] paths =
        [
            Path.Combine(downloadsRoot, id + ".delta-dl"),
            Path.Combine(downloadsRoot, id + ".delta-reconstructed"),
        ];
        DeleteStaging(downloadsRoot, paths);
        return !paths.Any(File.Exists);
    }

    private static string? ExpectedPlaintextHash(DownloadCandidate candidate)
    {
        var expected = candidate.ExpectedPlaintextHash ?? candidate.ExpectedContentHash;
        return string.IsNullOrWhiteSpace(expected) ? null : KeyedContentIdentity.FromRelay(expected);
    }

    private static async Task<(long Length, bool Encrypted, string Hash)> InspectAsync(
        DownloadCandidate candidate,
        CancellationToken cancellationToken)
    {
        await using var stream = RootedInboundMutation.OpenStagedFile(
            candidate.DownloadsRoot, Path.GetRelativePath(candidate.DownloadsRoot, candidate.StagedPath));
        var prefix = new byte[PayloadCipher.Magic.Length];
        var read = await stream.ReadAtLeastAsync(prefix, prefix.Length, throwOnEndOfStream: false, cancellationToken);
        var encrypted = candidate.Representation != DownloadPayloadRepresentation.Plaintext
            && PayloadCipher.LooksEncrypted(prefix.AsSpan(0, read));
        stream.Position = 0;
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        return (stream.Length, encrypted, hash);
    }

    private static DownloadPoisonException Poison(DownloadCandidate candidate, string reason, string detail)
    {
        var message = $"[sync][DOWNLOAD][POISON] id={candidate.Id} reason={reason} {detail}";
        CapturePoisonNoticeOnce(candidate.Id, reason, message);
        return new DownloadPoisonException(reason, message);
    }

    private static void DeleteStaging(string downloadsRoot, IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            try
            {
                if (File.Exists(path))
                    RootedInboundMutation.DeleteStagedFile(downloadsRoot, Path.GetRelativePath(downloadsRoot, path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}

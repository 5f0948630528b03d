using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FastRsync.Core;
using FastRsync.Delta;
using FastRsync.Diagnostics;
using FastRsync.Signature;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VellaTor.Agent;
using VellaTor.Core.Sync;
using Cryptography = VellaTor.Core.Crypto;
using VellaTor.Core.Conflicts;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Trash;

internal partial class Program
{
    /// <summary>
    ///   Compute the encryption-policy decision for an upload about to ship <paramref name="objectPath" />. The default/unconfigured folder id and paths outside a '.vellator' folder always ship plaintext; otherwise the folder's local key (if any) and the configured policy decide. The key is only returned for an Encrypt decision.
    /// </summary>
    internal static (Cryptography.EncryptionPolicy.UploadDecision Decision, Cryptography.FolderKey? Key) DecideE2eUpload(string objectPath, string folderId, bool noteHeld = true)
    {
        // "default-folder" is the unconfigured id. It always ships plaintext and never counts as a
        // held upload.
        if (string.IsNullOrWhiteSpace(folderId)
            || string.Equals(folderId, "default-folder", StringComparison.Ordinal))
            return (Cryptography.EncryptionPolicy.UploadDecision.PassThrough, null);
        var folderRoot = LocalFolderRootOf(objectPath);
        if (folderRoot is null)
            return (Cryptography.EncryptionPolicy.UploadDecision.PassThrough, null);
        var key = Cryptography.FolderKeyHandoff.TryReadConfigured(folderRoot);
        var assumePolicy = ReadEnvBool("VELLATOR_E2E_ASSUME_POLICY", false);
        var keyRequired = ReadEnvBool("VELLATOR_E2E_ENABLED", false);
        // Only the presence of the key is passed to the policy. The key itself is handed back just
        // for an Encrypt decision, so callers cannot encrypt on a Hold or PassThrough result.
        var decision = E2ePolicyState.DecideUpload(assumePolicy, keyRequired, key is not null);
        // Callers that only want to probe the decision pass noteHeld=false, so they do not record
        // a held upload.
        if (noteHeld && decision == Cryptography.EncryptionPolicy.UploadDecision.Hold)
            E2ePolicyState.NoteHeldUpload(folderId);
        return (decision, decision == Cryptography.EncryptionPolicy.UploadDecision.Encrypt ? key : null);
    }

    internal static void LogCiphertextArtifactCleanup(EncryptedUploadSweepResult result, string phase)
    {
        // Log only when something was deleted or failed. A sweep that only inspected or protected
        // files stays silent.
        if (result.Deleted == 0 && result.Failed == 0)
            return;
        Console.WriteLine($"[sync][E2E] Ciphertext artifact cleanup phase={phase} inspected={result.Inspected} " +
            $"deleted={result.Deleted} protected={result.Protected} failed={result.Failed}");
    }
    /// <summary>
    /// Polls the folder's peer-state endpoint and records its "enabled peers" verdict in PeerState.
    /// Any transport or parse failure is swallowed: a poll never throws, and never erases the last
    /// good verdict.
    /// </summary>
    /// <param name="httpClient">The agent's configured API client.</param>
    /// <param name="serverUrl">API origin, no trailing slash.</param>
    /// <param name="folderId">The configured folder id.</param>
    /// <param name="cancellationToken">Cancellation surfaces as TaskCanceled and is swallowed.</param>
    internal static async Task PollPeerStateAsync(
        HttpClient httpClient, string serverUrl, string folderId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(folderId)
            || string.Equals(folderId, "default-folder", StringComparison.Ordinal))
            return; // nothing configured to poll — an unconfigured folder carries no verdict

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                serverUrl + "/folders/" + Uri.EscapeDataString(folderId) + "/peer-state");
            using var response = await httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return; // non-2xx: keep the last good verdict
            var payload = await response.Content.ReadFromJsonAsync<PeerStateResponse>(cancellationToken);
            if (payload is null)
                return; // empty body: no authoritative answer — keep the last good verdict
            // A verdict is recorded only after a 2xx response whose body deserialized to a
            // non-null payload. Every other outcome leaves the previous verdict in place.
            PeerState.RecordVerdict(payload.HasEnabledPeers, DateTimeOffset.UtcNow);
        }
        catch (Exception exc)
            when (exc is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Network hiccup / malformed body: keep the last good cached verdict.
        }
    }

    /// <summary>
    ///   Derive the logical folder root from an event/object path: the directory ABOVE '.vellator', e.g.
    ///   "C:\TB-Qa\folder\.vellator\state\snapshot.json" -> "C:\TB-Qa\folder". Returns null when the path is not under '.vellator'. Separators are normalized and the match is case-insensitive.
    /// </summary>
    /// <param name="objectPath"></param>
    internal static string? LocalFolderRootOf(string objectPath)
    {
        if (string.IsNullOrWhiteSpace(objectPath))
            return null;
        var index = objectPath.Replace('\\', '/').IndexOf("/.vellator/", StringComparison.OrdinalIgnoreCase);
        // Index 0 is rejected as well as -1: a path that starts with "/.vellator/" has no folder
        // above it, so there is no root to return. The index found in the normalized copy is valid
        // for the original string because Replace swaps single characters and keeps the length.
        if (index <= 0)
            return null;
        // The root keeps the caller's own separators, since it is cut from the original path and
        // not from the normalized copy.
        return objectPath.Substring(0, index);
    }

    /// <summary>
    ///   Hash a file using SHA256 asynchronously.
    /// </summary>
    /// <param name="path">The path to the file to hash.</param>
    /// <param name="cancellationToken"></param>
    /// <returns>Hex-encoded SHA256 hash.</returns>
    internal static Task<string> HashFileAsync(string path, CancellationToken cancellationToken = default) =>
        FileContentHasher.ComputeAsync(path, cancellationToken);

    /// <summary>
    ///   Hash a file for the change-detection path (the hasher's durable mode).
    /// </summary>
    internal static Task<string> HashFileDurableAsync(string path) =>
        FileContentHasher.ComputeAsync(path, CancellationToken.None, true);

    /// <summary>
    ///   Record in the quarantine store that a held restore was applied, noting whether the path is present on disk.
    /// </summary>
    internal static void NoteHeldRestoreApplied(AuthorizationMutationQuarantineStore quarantine, string folderPath, string relativePath)
    {
        quarantine.NoteHeldRestoreApplied(
            relativePath,
            HeldRemovalRestore.PathPresent(Path.Combine(folderPath, relativePath.Replace('/', Path.DirectorySeparatorChar))));
    }

    /// <summary>
    ///   Best-effort save of a file's delta signature. Logs failures but never throws — the caller's upload already succeeded and shouldn't be reported as failed just because we couldn't write the cached signature.
    /// </summary>
    /// <param name="filePath"></param>
    internal static void SaveSignatureBestEffort(string filePath, string signaturesRoot, string relativePath)
    {
        try
        {
            var sigPath = SignaturePathFor(signaturesRoot, relativePath);
            FileOpenReporter.NoteAgentAccess(filePath);
            DeltaSignatureWriter.SaveWithRetry(filePath, sigPath, 3, 100);
        }
        catch (Exception sigSaveException)
        {
            // A sharing violation drops the stale signature. Otherwise the next delta would be
            // computed against a signature of content that was never saved.
            if (DeltaSignatureWriter.IsSharingViolation(sigSaveException))
            {
                // Another process holds the file; drop the persisted signature so the NEXT change
                // uploads in full. Routine contention is reported as a counted, rate-limited notice.
                DeltaSignatureWriter.DropStale(SignaturePathFor(signaturesRoot, relativePath));
                Console.WriteLine("[sync][DELTA] Signature save skipped, file in use (next change uploads in full) file=" + LogValue.Escape(relativePath));
                if (DeltaSignatureWriter.ShouldReportLockSkip(out var skipped))
                    Telemetry.CaptureNotice(
                        $"delta signature save skipped: file in use by another process ({skipped} skip(s) since last notice)",
                        scope: "sync.delta", tags: ["delta-signature-save-file-in-use"]);
            }
            else
            {
                Console.WriteLine(DeltaSignatureWriter.DescribeSaveFailure(
                    sigSaveException, LogValue.Escape(relativePath)));
                // Expected races are logged but not sent as telemetry.
                if (!DeltaSignatureWriter.IsExpectedRace(sigSaveException))
                    Telemetry.CaptureNotice(
                        DeltaSignatureWriter.DescribeCaptureMessage(sigSaveException),
                        scope: "sync.delta",
                        tags: ["delta-signature-save-failed", sigSaveException.GetType().Name]);
            }
        }
    }

    /// <summary>
    ///   Walk up from a candidate file path (an objects-cache blob or a watched-folder file) to find the enclosing `.vellator/signatures` directory. If the file belongs to a folder that is being synchronized but doesn't yet have a signatures directory, create one at that location so subsequent saves succeed.
    /// </summary>
    /// <param name="objectPath"></param>
    /// <returns>The signatures directory, or null if the file isn't inside a synchronized folder.</returns>
    internal static string? FindSignaturesRoot(string objectPath)
    {
        try
        {
            var dir = Path.GetDirectoryName(objectPath);
            // Walks upward to the drive root. The first ancestor that has a .vellator directory
            // wins, whether or not its signatures folder already exists.
            while (dir is not null)
            {
                var candidate = Path.Combine(dir, ".vellator", "signatures");
                if (Directory.Exists(candidate))
                    return candidate;
                // Only auto-create when we're sitting right at a folder root with no signatures dir yet but the folder exists. Avoid creating directories down the wrong tree.
                var dotVellator = Path.Combine(dir, ".vellator");
                if (Directory.Exists(dotVellator))
                {
                    Directory.CreateDirectory(candidate);
                    return candidate;
                }
                dir = Path.GetDirectoryName(dir);
            }
        }
        catch
        {
            // fall through
        }

        return null;
    }

    /// <summary>
    ///   Read the persisted last_synced_hash for a path, or null if no signature or state database exists / the row is missing / unreadable. Best-effort sqlite open + scalar query — opened read-only since the agent never writes here, and falls through to null on any exception so the caller can safely fall back to a full upload.
    /// </summary>
    /// <param name="signaturesRoot">Absolute path to .vellator/signatures (so callers don't have to recompute).</param>
    /// <param name="relativePath">Folder-relative path.</param>
    internal static string? ReadLastSyncedHash(string signaturesRoot, string relativePath)
    {
        try
        {
            // Without a stored signature no delta is possible, so the hash is not looked up.
            if (!File.Exists(SignaturePathFor(signaturesRoot, relativePath)))
                return null;
            var vellatorDir = Path.GetDirectoryName(signaturesRoot);
            if (vellatorDir is null)
                return null;
            var folderRoot = Path.GetDirectoryName(vellatorDir);
            if (folderRoot is null)
                return null;
            // The per-folder state directory is tried first, then a ".vellator-state.db" file
            // beside the folder root.
            var dbPath = Path.Combine(vellatorDir, "state", "local-state.db");
            if (!File.Exists(dbPath))
                dbPath = Path.Combine(folderRoot, ".vellator-state.db");
            if (!File.Exists(dbPath))
                return null;

            var connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadOnly
            }.ToString();
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT last_synced_hash FROM file_state WHERE relative_path = $path LIMIT 1;";
            cmd.Parameters.AddWithValue("$path", relativePath);
            var result = cmd.ExecuteScalar() as string;
            // An empty or whitespace hash is treated the same as a missing row.
            return string.IsNullOrWhiteSpace(result) ? null : result;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    ///   Try to compute a binary delta for a file about to be uploaded. Returns null when no signature exists for the file, when the service's downloads directory is missing, when the delta reaches the size threshold, or when computing it fails (full upload path).
    /// </summary>
    internal static (string Path, long Size, string ContentHash)? TryComputeDelta(
        string signaturesRoot, string relativePath, string newFilePath,
        string serviceRoot, long fileSize, Func<Stream> openRead, CancellationToken cancellationToken)
    {
        var sigPath = SignaturePathFor(signaturesRoot, relativePath);
        if (!File.Exists(sigPath))
            return null;

        var deltasDir = Path.Combine(serviceRoot, "downloads");   // existing dir under our service root
        if (!Directory.Exists(deltasDir))
            return null;

        var deltaName = $"delta-{Guid.NewGuid():N}.tmp";
        var deltaPath = Path.Combine(deltasDir, deltaName);

        try
        {
            FileOpenReporter.NoteAgentAccess(newFilePath);
            using var sigStream = DeltaSignatureWriter.OpenForRead(sigPath);
            using var newStream = openRead();
            // The delta is written through RootedInboundMutation into the downloads directory, and
            // cleanup deletes it through the same rooted helper.
            using var temp = RootedInboundMutation.OpenPartialFile(deltasDir, deltaName);
            // Observe the bytes actually written so the reported length and hash match the staged delta.
            using var deltaStream = new ProducedUploadDigestStream(temp, leaveOpen: true);
            UploadDeltaBuilder.Build(
                newStream,
                new SignatureReader(sigStream, null),
                new AggregateCopyOperationsDecorator(new BinaryDeltaWriter(deltaStream, 1 * 1024 * 1024)),
                cancellationToken);
            // The flush runs before Complete so that the reported identity describes bytes that
            // have reached the staged file.
            temp.Flush();
            var identity = deltaStream.Complete();
            var deltaSize = identity.Length;

            // Bail out on huge deltas: past the threshold a full upload is used instead.
            var deltaThresholdPercent = ReadEnvInt("VELLATOR_DELTA_THRESHOLD_PERCENT", 50, 1, 100);
            // Integer percentage of the file size, floored, so a delta at or above the threshold
            // is dropped. Example: a 400-byte delta of a 1000-byte file gives 40, under the
            // default 50, so it is kept; 500 bytes gives 50 and falls back to full upload.
            // Math.Max keeps an empty file from dividing by zero; then any non-empty delta counts
            // as at least 100%.
            if (deltaSize * 100 / Math.Max(fileSize, 1) >= deltaThresholdPercent)
            {
                BestEffortDeleteJunk(deltaPath);
                Console.WriteLine($"[sync][DELTA] Delta too large ({deltaSize}/{fileSize} bytes, " +
                    $"{deltaThresholdPercent}% threshold) for {LogValue.Escape(relativePath)}, using full upload");
                return null;
            }

            Console.WriteLine($"[sync][DELTA] Computed delta for {LogValue.Escape(relativePath)}: {deltaSize} bytes (full={fileSize})");
            return (deltaPath, deltaSize, identity.ContentHash);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            TryDeleteDeltaArtifact(deltaPath);
            throw;
        }
        catch (Exception exc)
        {
            Console.WriteLine("[sync][DELTA] Delta computation failed for " + LogValue.Escape(relativePath) + ": " + LogValue.Escape(exc.Message));
            TryDeleteDeltaArtifact(deltaPath);
            return null;
        }
    }

    /// <summary>
    ///   Best-effort removal of a delta temp file. Failures are reported as a telemetry notice and never thrown.
    /// </summary>
    /// <param name="deltaPath"></param>
    internal static void TryDeleteDeltaArtifact(string deltaPath)
    {
        try { BestEffortDeleteJunk(deltaPath); }
        catch (Exception) { Telemetry.CaptureNotice("Could not remove a temporary upload delta artifact.", scope: "agent-sync", tags: ["agent-upload-delta-cleanup-failed"]); }
    }

    internal static void BestEffortDeleteJunk(string deltaPath)
    {
        var directory = Path.GetDirectoryName(deltaPath);
        var relative = Path.GetFileName(deltaPath);
        // A path with no directory or file name part is ignored instead of being passed to the
        // rooted delete.
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(relative))
            return;
        RootedInboundMutation.DeleteStagedFile(directory, relative);
    }
    /// <summary>
    ///   Create a "delta" upload session for a queued entry. Returns null when the server refuses the session.
    /// </summary>
    internal static async Task<UploadSessionDto?> CreateDeltaUploadSessionAsync(
        string serverUrl, HttpClient httpClient, DurableUploadQueueStore uploadQueue,
        UploadConflictRecoveryScope sessionScope, DurableUploadQueueEntry entry, long chunkSizeBytes, long deltaSizeBytes, string baseBlobHash,
        int retryCount, TimeSpan retryBaseDelay, CancellationToken cancellationToken,
        LocalMutationAuthorizationObservation? expectedAuthorization = null)
    {
        var authorization = expectedAuthorization
            ?? AgentReaderMode.ObserveMutationAuthorization();
        // The authorization is checked before the payload is built, again right before each send
        // inside the retry loop, and once more after the response arrives. A change at any of
        // these points aborts the session instead of acting on a stale authorization.
        EnsureDispatchAuthorityCurrent(authorization, sessionScope, cancellationToken);
        var payload = new CreateUploadSessionRequest(
            entry.OperationId,
            entry.RelativePath,
            Path.GetFileName(entry.RelativePath),
            entry.ContentHash,
            deltaSizeBytes,
            chunkSizeBytes,
            "delta",
            baseBlobHash,
            entry.SizeBytes);
        using var response = await SendWithRetryAsync(
            async ct =>
            {
                var json = JsonSerializer.Serialize(payload);
                using var request = new HttpRequestMessage(HttpMethod.Post, serverUrl + "/upload-sessions")
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                return await SendCreateUploadSessionWithAttribution(
                    uploadQueue, new(entry), sessionScope, request,
                    () =>
                    {
                        // Checked inside the send delegate so that every retry attempt sees the
                        // current authorization, not only the first one.
                        EnsureDispatchAuthorityCurrent(authorization, sessionScope, ct);
                        return httpClient.SendAsync(request, ct);
                    },
                    ct,
                    null);
            },
            retryCount,
            retryBaseDelay,
            cancellationToken);
        EnsureDispatchAuthorityCurrent(authorization, sessionScope, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var sessionErrorContent = await response.Content.ReadAsStringAsync(cancellationToken);
            // An operation-id conflict is raised as an exception instead of returning null, so the
            // caller can recover the operation identity rather than fall back to a full upload.
            if (UploadOperationConflictRecovery.IsOperationConflict(response.StatusCode, sessionErrorContent))
                throw new UploadOperationIdentityConflictException();
            LogVersionChallengeIfSanctioned(response.StatusCode, sessionErrorContent, entry.RelativePath);
            Console.WriteLine("[sync][DELTA] Delta upload session creation failed for " + LogValue.Escape(entry.RelativePath) + ": " +
                $"HTTP {(int)response.StatusCode}: {sessionErrorContent}");
            return null;
        }
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var session = await JsonSerializer.DeserializeAsync<UploadSessionDto>(
            stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
            cancellationToken);
        // A session that comes back in a state that cannot be reused is an error, not a refusal. A
        // null body still returns null.
        if (session is not null && !UploadSessionGuard.IsReusable(session.State))
            throw new UploadSessionUnusableException(entry.RelativePath, session.SessionId, session.State);
        return session;
    }

    /// <summary>
    ///   Create a new exclusive temp file for writing, creating its directory if it has gone missing.
    /// </summary>
    internal static FileStream OpenNewTempFile(string tempPath, string targetDirectory)
    {
        try
        {
            // CreateNew fails if the file already exists, so two writers never share a temp file.
            // The retry covers only the case where the directory was removed after it was created.
            return new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }
        catch (DirectoryNotFoundException)
        {
            Directory.CreateDirectory(targetDirectory);
            return new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }
    }

    /// <summary>
    ///   Copy a source file into the objects cache under &lt;objectsRoot&gt;/&lt;hash[0..2]&gt;/&lt;hash[2..4]&gt;/&lt;hash&gt;[extension]. An existing cached copy with the right hash is reused; one with the wrong hash is moved aside. The copy is length- and hash-checked before it is moved into place, and protected profile sources are refused.
    /// </summary>
    /// <returns>The cached object's path.</returns>
    internal static async Task<string> StageObjectAsync(string sourcePath, string contentHash, string objectsRoot)
    {
        var stagingRoot = LocalFolderRootOf(objectsRoot);
        if (stagingRoot is null || ProfileSyncExclusion.Current.TryGetReason(sourcePath, stagingRoot, out _, true))
            throw new IOException("Protected profile source cannot be staged for synchronization.");

        // The first four hex characters make two directory levels. Example: hash "ab12…" goes to
        // objectsRoot/ab/12/. The hash must be at least four characters long or Substring throws.
        var targetDirectory = Path.Combine(objectsRoot, contentHash.Substring(0, 2), contentHash.Substring(2, 2));
        Directory.CreateDirectory(targetDirectory);
        var extension = Path.GetExtension(sourcePath);
        var targetPath = Path.Combine(targetDirectory, string.IsNullOrWhiteSpace(extension) ? contentHash : contentHash + extension);

        if (File.Exists(targetPath))
        {
            if ((await HashFileAsync(targetPath)).Equals(contentHash, StringComparison.OrdinalIgnoreCase))
            {
                using (ValidatedUploadSnapshot.Create(LocalFolderRootOf(targetPath), targetPath, contentHash,
                    new FileInfo(targetPath).Length, true, default))
                {
                    return targetPath;
                }
            }
            // A cached object whose hash does not match is kept under a timestamped ".invalid-"
            // name instead of being deleted. The overwrite flag lets a second mismatch in the same
            // millisecond replace the earlier one.
            var invalidPath = $"{targetPath}.invalid-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}";
            File.Move(targetPath, invalidPath, true);
        }

        var tempPath = Path.Combine(targetDirectory, $"{Guid.NewGuid():N}.tmp");
        try
        {
            long sourceLength;
            await using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                await using (var temp = OpenNewTempFile(tempPath, targetDirectory))
                {
                    sourceLength = source.Length;
                    await source.CopyToAsync(temp);
                }
            }

            var staged = new FileInfo(tempPath);
            // The length is taken before the copy and compared after it, so a file that grew or
            // shrank during the copy is refused before it is hashed.
            if (staged.Length != sourceLength)
                throw new IOException($"File changed while staging object. expected={sourceLength} actual={staged.Length}");
            if (!(await HashFileAsync(tempPath)).Equals(contentHash, StringComparison.OrdinalIgnoreCase))
                throw new IOException("File hash changed while staging object (the file was modified during the copy).");

            using (ValidatedUploadSnapshot.Create(LocalFolderRootOf(targetPath), tempPath, contentHash, sourceLength, true, default))
            {
                // The exclusion is checked a second time after the copy and the hash check, right
                // before the object is published, so a source that became protected while it was
                // being copied is never moved into the cache.
                if (ProfileSyncExclusion.Current.TryGetReason(sourcePath, stagingRoot, out _, true))
                    throw new IOException("Protected profile source cannot be staged for synchronization.");
                try
                {
                    File.Move(tempPath, targetPath);
                }
                catch (IOException) when (File.Exists(targetPath))
                {
                    // Another writer placed the object first: validate that copy instead.
                    ValidatedUploadSnapshot.Create(LocalFolderRootOf(targetPath), targetPath, contentHash, sourceLength, true, default)
                        .Dispose();
                }
            }
        }
        finally
        {
            try
            {
                // The temp file is always cleaned up. After a successful move it no longer exists,
                // so this only removes leftovers from failed attempts. Errors during deletion are
                // ignored so they do not hide the original exception.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
            }
        }

        return targetPath;
    }

    /// <summary>
    ///   Size of a cached object resolved by content hash, or null when it is not cached or cannot be read.
    /// </summary>
    internal static long? CachedObjectSize(string objectsRoot, string? contentHash, string originalPath)
    {
        try
        {
            if (contentHash is not null)
            {
                var resolved = ResolveCachedObjectPath(objectsRoot, contentHash, originalPath);
                return resolved is { } path ? new FileInfo(path).Length : null;
            }
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) { }

        return null;
    }

    /// <summary>
    ///   Resolve the on-disk path of a cached object by content hash. Objects are stored as &lt;objectsRoot&gt;/&lt;hash[0..2]&gt;/&lt;hash[2..4]&gt;/&lt;hash&gt;[<paramref name="originalPath" /> extension]; when that exact path misses, the first file in the directory whose name starts with the hash is returned. Returns null for a malformed hash or a missing directory.
    /// </summary>
    internal static string? ResolveCachedObjectPath(string objectsRoot, string contentHash, string originalPath)
    {
        // Only 64-character hex strings are accepted, which is the length of a SHA-256 digest.
        // This also keeps path characters out of the directory and search pattern built below.
        if (contentHash.Length != 64
            || !contentHash.All(Uri.IsHexDigit))
            return null;

        var dir = Path.Combine(objectsRoot, contentHash.Substring(0, 2), contentHash.Substring(2, 2));
        if (!Directory.Exists(dir))
            return null;

        var ext = Path.GetExtension(originalPath);
        var expected = Path.Combine(dir, string.IsNullOrWhiteSpace(ext) ? contentHash : contentHash + ext);
        if (File.Exists(expected))
            return expected;

        // Falls back to any file whose name starts with the hash, such as the same object stored
        // with a different extension. Which match is returned depends on enumeration order.
        return Directory.EnumerateFiles(dir, contentHash + "*", SearchOption.TopDirectoryOnly)
            .FirstOrDefault();
    }

    /// <summary>
    ///   Map a <see cref="TrashReason" /> to the server's wire string. Unknown reasons fall back to the enum member's name.
    /// </summary>
    internal static string TrashReasonWireName(TrashReason reason) => reason switch
    {
        TrashReason.LocalDelete => "local-delete",
        TrashReason.RemoteDelete => "remote-delete",
        TrashReason.RemoteDeleteWithLocalDivergence => "remote-delete-local-divergence",
        TrashReason.RemoteRename => "remote-rename",
        TrashReason.RemoteOverwriteConflict => "remote-overwrite-conflict",
        TrashReason.RestoreReplacedExisting => "restore-replaced-existing",
        _ => reason.ToString(),
    };

    /// <summary>
    ///   Best-effort free space on the drive hosting the folder. -1 = unknown
    ///   (network share / error). The disk-full test seam forces 0.
    /// </summary>
    internal static long AvailableFreeSpace(string folderPath)
    {
        // The test seam reports zero bytes so the disk-full handling runs without filling a real
        // disk.
        if (DiskFullTestSeam.IsForced())
            return 0;
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(folderPath));
            // Falls back to the raw path when no root can be derived. Exceptions map to -1, so
            // callers must treat negative values as unknown rather than as full.
            return new DriveInfo(string.IsNullOrWhiteSpace(root) ? folderPath : root)
                .AvailableFreeSpace;
        }
        catch
        {
            return -1;
        }
    }
    /// <summary>
    ///   Build a conflict-copy path for <paramref name="targetPath" /> stamped with the current UTC time, avoiding existing files.
    /// </summary>
    internal static string BuildConflictPath(string targetPath)
    {
        // The timestamp has second precision. Clashes within the same second are left to the
        // builder's File.Exists check.
        var token = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        return ConflictPathBuilder.Build(targetPath, token, File.Exists);
    }

    /// <summary>
    ///   Derive the folder root from a target path and its folder-relative path, and verify that the
    ///   relative path rebuilt under that root is exactly the target path.
    /// </summary>
    /// <returns>The folder root.</returns>
    internal static string ResolveInboundFolderRoot(string targetPath, string relativePath)
    {
        var relative = RelativeInboundPath.Parse(relativePath);
        var current = Path.GetFullPath(targetPath);
        // Climbs one directory per relative segment. For "a/b/c.txt" under "D:\f", three steps
        // from "D:\f\a\b\c.txt" give "D:\f". Running out of parents means the relative path is
        // deeper than the target.
        for (var index = 0; index < relative.Segments.Count; index++)
        {
            current = Path.GetDirectoryName(current)
                ?? throw new UnsafeInboundMutationPathException(relativePath);
        }
        // Rebuilds the target from the derived root and the canonical relative path. A mismatch
        // means the relative path does not describe the target, for example because of differing
        // segments or casing on a case-sensitive system.
        var root = Path.GetFullPath(Path.Combine(
            current,
            relative.Canonical.Replace('/', Path.DirectorySeparatorChar)));
        // Windows paths are compared case-insensitively to match its file system; elsewhere the
        // comparison is exact.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        if (!string.Equals(root, Path.GetFullPath(targetPath), comparison))
            throw new UnsafeInboundMutationPathException(relativePath);
        // The returned value is the derived folder root, not the rebuilt path that was compared.
        return current;
    }
}

/*
 * Judges whether a received transfer's saved copy still backs up its record. It checks the
 * record's identity fields, binds a stored record to an expected one, and verifies the file on
 * disk by size and SHA-256 hash. It also accepts a batch folder as published when its optional
 * marker matches and a receipt inside it verifies. Batch checks run in order: a cheap folder check
 * first, then hashing each receipt in that folder, then the folder check again once a hash
 * matches.
 */
using System.Security.Cryptography;
using VellaTor.Core.Paths;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

internal static partial class ReceivedTransferMaterialization
{
    /// <summary>
    /// A record has an identity only with a non-blank id, a non-negative size, a 64-character hex
    /// hash and a local path. Batch id and index must both be null, or both set with the index at
    /// least 0. BatchId "b" with a null BatchIndex fails.
    /// </summary>
    internal static bool HasIdentity(ReceivedTransferRecord record)
    {
        return !string.IsNullOrWhiteSpace(record.Id)
            && record.SizeBytes >= 0
            && record.ContentHash is { Length: 64 } hash
            && hash.All(Uri.IsHexDigit)
            && !string.IsNullOrWhiteSpace(record.LocalPath)
            && (record.BatchId is null && record.BatchIndex is null
                || (!string.IsNullOrWhiteSpace(record.BatchId) && record.BatchIndex is >= 0));
    }
    internal static bool CanBind(ReceivedTransferRecord old, ReceivedTransferRecord expected)
    {
        // Id and size must be equal. A null hash, batch id or batch index on the old record
        // matches any expected value. Hashes compare ignoring case, so "AB..." binds to "ab...".
        return old.Id == expected.Id
            && old.SizeBytes == expected.SizeBytes
            && PathsEqual(old.LocalPath, expected.LocalPath)
            && (old.ContentHash is null
                || string.Equals(old.ContentHash, expected.ContentHash, StringComparison.OrdinalIgnoreCase))
            && (old.BatchId is null || old.BatchId == expected.BatchId)
            && (old.BatchIndex is null || old.BatchIndex == expected.BatchIndex);
    }
    internal static Task<bool> MatchesFileAsync(ReceivedTransferRecord record, CancellationToken cancellationToken) =>
        MatchesFileAsync(record.LocalPath, record.SizeBytes, record.ContentHash, cancellationToken);
    /// <summary>
    /// Records with an explicit Materialized flag rely only on the proof. Older records count while
    /// the copy is unchanged and the ack has left Pending, or the file still exists.
    /// </summary>
    internal static bool CountsAsSaved(ReceivedTransferRecord record) =>
        record.Materialized is not null
            ? record.HasMaterializedProof
            : !record.LocalCopyChanged
              && (record.Ack != ReceivedTransferAckState.Pending || File.Exists(record.LocalPath));
    internal static async Task<bool> MatchesFileAsync(
        string path,
        long expectedSize,
        string? expectedHash,
        CancellationToken cancellationToken) =>
        await VerifyFileAsync(
                path,
                expectedSize,
                expectedHash,
                cancellationToken)
            .ConfigureAwait(false)
        == MaterializedFileVerification.Match;

    /// <summary>
    /// Returns Mismatch when the file is missing or wrong, and Unavailable when it cannot be judged
    /// right now. Cancellation is not caught, so it reaches the caller.
    /// </summary>
    internal static async Task<MaterializedFileVerification> VerifyFileAsync(
        string path,
        long expectedSize,
        string? expectedHash,
        CancellationToken cancellationToken)
    {
        // A malformed expectation can never match, so the disk is not touched.
        if (expectedSize < 0
            || expectedHash is not { Length: 64 } hash
            || !hash.All(Uri.IsHexDigit))
            return MaterializedFileVerification.Mismatch;
        try
        {
            // Directories and reparse points never count. A missing file makes GetAttributes
            // throw, which ends in Mismatch below.
            if ((File.GetAttributes(path)
                    & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0
                || Path.GetDirectoryName(Path.GetFullPath(path)) is not { } folder)
                return MaterializedFileVerification.Mismatch;
            // A folder that fails the session-path check is reported as not checkable, not as
            // wrong.
            if (!FolderSessionPathSafety.IsSafeFolderSessionPath(folder))
                return MaterializedFileVerification.Unavailable;
            await using FileStream stream = new(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                128 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // The length is compared first, so a file of the wrong size is never read in full.
            if (stream.Length != expectedSize)
                return MaterializedFileVerification.Mismatch;
            // Convert.ToHexString yields uppercase hex, while the expected hash is passed on
            // exactly as stored.
            string actualHash = Convert.ToHexString(
                await SHA256.HashDataAsync(stream, cancellationToken)
                    .ConfigureAwait(false));
            return ReceivedTransferValidator.Validate(
                    stream.Length,
                    actualHash,
                    expectedSize,
                    expectedHash).IsValid
                ? MaterializedFileVerification.Match
                : MaterializedFileVerification.Mismatch;
        }
        catch (Exception exception) when (
            exception is FileNotFoundException or DirectoryNotFoundException or ArgumentException)
        {
            // This filter must come before the IOException one, since FileNotFoundException and
            // DirectoryNotFoundException derive from IOException and would otherwise read as
            // Unavailable.
            return MaterializedFileVerification.Mismatch;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            return MaterializedFileVerification.Unavailable;
        }
    }

    /// <summary>
    /// A quick check that hashes nothing. It needs a fully qualified, existing, session-safe folder
    /// with a matching marker, and at least one owning receipt whose file exists and is not a link.
    /// Any I/O or path error gives false.
    /// </summary>
    internal static bool HasPublishedBatchFolderCandidate(
        ReceivedBatchFolderProof proof)
    {
        try
        {
            return Path.IsPathFullyQualified(proof.FolderPath)
                && Directory.Exists(proof.FolderPath)
                && FolderSessionPathSafety.IsSafeFolderSessionPath(proof.FolderPath)
                && MarkerMatches(proof)
                && proof.Receipts.Any(record =>
                    ReceiptBelongsToFolder(record, proof.FolderPath)
                    && File.Exists(record.LocalPath)
                    && new FileInfo(record.LocalPath).LinkTarget is null);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// A legacy proof has no marker to check. Otherwise the marker must be a regular small file in the
    /// folder holding exactly the expected contents; links or larger files never count.
    /// </summary>
    private static bool MarkerMatches(ReceivedBatchFolderProof proof)
    {
        if (proof.MarkerName is null && proof.MarkerContents is null)
            return true;
        // The marker name must be a bare file name. "sub/m" or "../m" differs from its GetFileName
        // and is rejected.
        if (string.IsNullOrEmpty(proof.MarkerName) || proof.MarkerContents is null
            || proof.MarkerName != Path.GetFileName(proof.MarkerName))
            return false;
        var info = new FileInfo(Path.Combine(proof.FolderPath, proof.MarkerName));
        // The size cap is checked before ReadAllText, so no large file is ever read.
        return info.Exists && info.LinkTarget is null && info.Length <= 128
            && File.ReadAllText(info.FullName) == proof.MarkerContents;
    }

    internal static async Task<bool> MatchesPublishedBatchFolderAsync(
        ReceivedBatchFolderProof proof,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!HasPublishedBatchFolderCandidate(proof))
            return false;
        foreach (ReceivedTransferRecord candidate in proof.Receipts
                     .Where(record => ReceiptBelongsToFolder(
                         record,
                         proof.FolderPath)))
        {
            if (await MatchesFileAsync(candidate, cancellationToken)
                    .ConfigureAwait(false))
                return HasPublishedBatchFolderCandidate(proof);
        }
        return false;
    }

    private static bool ReceiptBelongsToFolder(
        ReceivedTransferRecord record,
        string folder)
    {
        try
        {
            // The receipt must carry its own materialization proof, a full owner scope and a batch
            // id, and its file's parent folder must equal the proof folder.
            return record.HasMaterializedProof
                && record.HasCompleteOwnerScope
                && record.BatchId is not null
                && Path.GetDirectoryName(record.LocalPath) is { } recordFolder
                && PathsEqual(recordFolder, folder);
        }
        catch (Exception exception) when (
            exception is ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    internal static bool PathsEqual(string a, string b)
    {
        try
        {
            // Both paths are made full first, so "x/../f" equals "f" against the same working
            // directory. The comparison is ordinal and so case-sensitive. Paths that cannot be
            // resolved compare as unequal.
            return string.Equals(
                Path.GetFullPath(a),
                Path.GetFullPath(b),
                StringComparison.Ordinal);
        }
        catch (Exception exception) when (
            exception is ArgumentException or NotSupportedException or IOException)
        {
            return false;
        }
    }
}

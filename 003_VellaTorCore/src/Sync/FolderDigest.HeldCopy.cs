using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Sync;

/// <summary>
/// Deterministic, order-independent digest of a folder's contents.
/// </summary>
/// <remarks>
/// The digest covers (relative path, content hash) for every file and nothing else: no wallet addresses, no CIDs, no
/// timestamps. Those values differ between two faithful copies of the same folder, so callers must not pass them in.
/// </remarks>
public static class FolderDigest
{
    /// <summary>Prefix that marks a keyed digest.</summary>
    public const string KeyedDigestPrefix = "kd1:";

    /// <summary>Computes the folder digest for the given flat entries.</summary>
    /// <remarks>
    /// A later entry with the same relative path replaces an earlier one. Entries with a missing path or content hash
    /// are skipped rather than failing the whole digest: <see cref="FolderDigestResult.FileCount"/> states exactly how
    /// many files were covered, so a caller that expected every file hashed can see the shortfall.
    /// </remarks>
    public static FolderDigestResult Compute(IEnumerable<FolderManifestEntry> entries)
        => Compute(entries, contentIdentity: null);

    /// <summary>Computes the digest, resolving each file's content through <paramref name="contentIdentity"/> first.</summary>
    /// <param name="contentIdentity">Maps a manifest content hash to the content identity to digest for that file.
    /// Return it unchanged when there is nothing better to name.</param>
    public static FolderDigestResult Compute(
        IEnumerable<FolderManifestEntry> entries,
        Func<string, string>? contentIdentity)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Sorted ordinally by relative path so the digest does not depend on input order.
        var files = new SortedDictionary<string, (long Size, string Hash)>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // A skipped entry leaves FileCount lower than the input count rather than throwing.
            if (string.IsNullOrEmpty(entry.RelativePath) || string.IsNullOrEmpty(entry.ContentHash))
            {
                continue;
            }

            // Only the key is slash-normalized, so "a\\b" and "a/b" collide and the later entry
            // wins.
            var key = entry.RelativePath.Replace('\\', '/');
            var identity = contentIdentity is null ? entry.ContentHash : contentIdentity(entry.ContentHash);
            // Negative sizes count as zero so they cannot reduce TotalBytes; size never enters the
            // hash.
            var size = entry.SizeBytes < 0 ? 0 : entry.SizeBytes;
            // Lowercasing makes "ABC" and "abc" digest alike; the mapped identity is digested, not
            // the raw manifest hash.
            files[key] = (size, identity.ToLowerInvariant());
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long totalBytes = 0;
        foreach (var (path, (size, contentHash)) in files)
        {
            // Each record is path bytes, a zero byte, hash bytes, a newline, so adjacent fields
            // cannot run together into the same byte stream.
            hash.AppendData(Encoding.UTF8.GetBytes(path));
            hash.AppendData(FieldSeparator);
            // ASCII encoding assumes hex-like identities; any non-ASCII character would become
            // '?'.
            hash.AppendData(Encoding.ASCII.GetBytes(contentHash));
            hash.AppendData(RecordSeparator);
            totalBytes += size;
        }

        // Result is 64 lowercase hex characters from SHA-256, with no keyed prefix; an empty input
        // still hashes to a fixed value.
        var digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();

        return new FolderDigestResult { Digest = digest, FileCount = files.Count, TotalBytes = totalBytes };
    }

    /// <summary>Field separator between the relative path and the content hash.</summary>
    private static readonly byte[] FieldSeparator = [0x00];

    /// <summary>Record separator that closes each file's (path, hash) pair.</summary>
    private static readonly byte[] RecordSeparator = [0x0A];

    /// <summary>Whether two digests are both keyed or both unkeyed.</summary>
    public static bool SameForm(string? a, string? b)
    {
        // Null counts as unkeyed, so null and an unprefixed digest share a form.
        return IsKeyed(a) == IsKeyed(b);
    }

    /// <summary>Whether a digest carries the keyed prefix.</summary>
    public static bool IsKeyed(string? digest)
    {
        return digest is not null &&
               digest.StartsWith(KeyedDigestPrefix, StringComparison.Ordinal);
    }
}

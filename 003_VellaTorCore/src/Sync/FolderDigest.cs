using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Sync;

public static class FolderDigest
{
    /// <summary>
    /// A digest keyed by the client's local secret is prefixed with this marker.
    /// Plain SHA-256 digests have no prefix, so the two forms are unambiguous.
    /// </summary>
    public const string KeyedDigestPrefix = "kd1:";

    /// <summary>
    /// Plain form: each content hash is used as given, only lowercased.
    /// </summary>
    public static FolderDigestResult Compute(IEnumerable<FolderManifestEntry> entries)
        => Compute(entries, contentIdentity: null);

    /// <summary>
    /// Computes the whole-folder digest. When <paramref name="contentIdentity"/> is provided each
    /// file's content token is first mapped through it (e.g. a local-secret keyed hash); callers
    /// must use the same form they would compare against.
    /// </summary>
    public static FolderDigestResult Compute(
        IEnumerable<FolderManifestEntry> entries, Func<string, string>? contentIdentity)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // The ordinal sorted map fixes record order whatever the input order. A path repeated
        // after separator normalisation keeps only its last entry, so it counts once in the
        // digest, FileCount and TotalBytes.
        var byPath = new SortedDictionary<string, (long Size, string Digest)>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Entries without a path or content hash are left out of the digest, the count and the
            // total.
            if (string.IsNullOrEmpty(entry.RelativePath) || string.IsNullOrEmpty(entry.ContentHash))
                continue;
            var path = entry.RelativePath.Replace('\\', '/');
            // Lowercasing makes the hex case of a content hash irrelevant to the result.
            var digest = (contentIdentity is null ? entry.ContentHash : contentIdentity(entry.ContentHash))
                .ToLowerInvariant();
            // Sizes only feed TotalBytes and are never hashed; a negative size counts as zero.
            var size = entry.SizeBytes < 0 ? 0L : entry.SizeBytes;
            byPath[path] = (size, digest);
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = 0;
        foreach (var (path, (size, digest)) in byPath)
        {
            // Each record is the UTF-8 path, 0x00, the ASCII digest, then 0x0A. For example
            // "a/x.txt" with digest "ff" contributes the bytes of "a/x.txt\0ff\n". The separators
            // keep path and digest boundaries from shifting between records.
            hash.AppendData(Encoding.UTF8.GetBytes(path));
            hash.AppendData(FieldSeparator);
            hash.AppendData(Encoding.ASCII.GetBytes(digest));
            hash.AppendData(RecordSeparator);
            total += size;
        }

        // Lowercase hex of 64 characters. This method never adds KeyedDigestPrefix itself.
        var result = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        return new FolderDigestResult
        {
            Digest = result,
            FileCount = byPath.Count,
            TotalBytes = total,
        };
    }

    /// <summary>
    /// Whether two digests are directly comparable.
    /// </summary>
    public static bool SameForm(string? a, string? b) => IsKeyed(a) == IsKeyed(b);

    /// <summary>
    /// True for a digest computed with the client's local-only secret. Keyed digests are
    /// canonical inside this client only, so one can never match a digest computed elsewhere
    /// (e.g. the server's plain SHA-256 folder_hash) and must not be read as a mismatch on it.
    /// </summary>
    public static bool IsKeyed(string? digest) => digest is not null
        && digest.StartsWith(KeyedDigestPrefix, StringComparison.Ordinal);

    private static readonly byte[] FieldSeparator = new byte[] { 0x00 };
    private static readonly byte[] RecordSeparator = new byte[] { 0x0A };
}

/*
 * Holds the identity of a file to send: its path, name, size and content hash. The constructor
 * rejects blank strings and negative sizes.
 */
namespace VellaTor.Core.Transfers;

public sealed record SendFileIdentity
{
    public SendFileIdentity(string sourcePath, string fileName, long sizeBytes, string contentHash)
    {
        if (string.IsNullOrWhiteSpace(sourcePath)) throw new ArgumentException("A source path is required.", nameof(sourcePath));
        if (string.IsNullOrWhiteSpace(fileName)) throw new ArgumentException("A file name is required.", nameof(fileName));
        // A size of zero passes, so empty files are accepted.
        if (sizeBytes < 0) throw new ArgumentOutOfRangeException(nameof(sizeBytes));
        if (string.IsNullOrWhiteSpace(contentHash)) throw new ArgumentException("A content hash is required.", nameof(contentHash));

        SourcePath = sourcePath;
        FileName = fileName.Trim();
        SizeBytes = sizeBytes;
        // The hash is stored trimmed and upper-case, so record equality treats hashes that differ
        // only in case as the same identity.
        ContentHash = contentHash.Trim().ToUpperInvariant();
    }

    public string SourcePath { get; }
    public string FileName { get; }
    public long SizeBytes { get; }
    public string ContentHash { get; }
}

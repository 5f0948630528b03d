using VellaTor.Core.Crypto;

namespace VellaTor.Agent;

/// <summary>
/// The encrypted upload artifacts (ciphertext files built from a pinned plaintext snapshot) that one
/// upload attempt produced. The attempt owns them: disposing the set deletes every artifact it
/// tracks, whether the upload went out or not.
/// </summary>
internal sealed class EncryptedUploadArtifactSet : IDisposable
{
    private readonly List<string> _paths = [];
    private bool _disposed;

    /// <summary>Takes ownership of the artifact at <paramref name="artifactPath" />; returns the path.</summary>
    internal string Track(string artifactPath)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _paths.Add(artifactPath);
        return artifactPath;
    }

    /// <summary>
    /// Seals the plaintext <paramref name="openPlaintext" /> reads (the pinned snapshot of
    /// <paramref name="objectPath" />) under <paramref name="folderKey" /> into an artifact in the
    /// folder's downloads area (<c>&lt;owner&gt;/.vellator/downloads</c>) and takes ownership of it.
    /// The sealed bytes must be exactly the queued content: a plaintext that does not hash to
    /// <paramref name="contentHash" /> (the source changed) is an <see cref="IOException" />.
    /// </summary>
    internal EncryptedUploadArtifact Create(
        string objectPath,
        string owner,
        string folderId,
        string contentHash,
        FolderKey folderKey,
        Func<Stream> openPlaintext)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var directory = Path.Combine(owner, ".vellator", "downloads");
        Directory.CreateDirectory(directory);
        var path = Track(Path.Combine(directory, $"sealed-{Guid.NewGuid():N}.tmp"));
        ProducedUploadDigestStream.Digest identity;
        string plaintextHash;
        using (var plaintext = openPlaintext())
        using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var sealedBytes = new ProducedUploadDigestStream(file, leaveOpen: true))
        {
            // The nonce context is the object's place under the folder, so the same content there
            // seals to the same bytes again.
            plaintextHash = PayloadCipher.Seal(plaintext, sealedBytes, folderKey.AsSpan(), folderId,
                Path.GetRelativePath(owner, objectPath).Replace('\\', '/'));
            file.Flush(flushToDisk: true);
            identity = sealedBytes.Complete();
        }
        if (!string.Equals(plaintextHash, contentHash, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The upload source no longer holds the queued content; nothing was sealed for sending.");
        return new EncryptedUploadArtifact(path, identity);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        foreach (var path in _paths)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.WriteLine($"[sync] Encrypted upload artifact could not be removed ({ex.GetType().Name}): {LogValue.Escape(Path.GetFileName(path))}");
            }
        }
        _paths.Clear();
    }
}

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

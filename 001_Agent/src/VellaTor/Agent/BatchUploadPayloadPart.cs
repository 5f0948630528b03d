/*
 * Sends a list of upload parts as one application/octet-stream HTTP body that can be serialized
 * again on each send. Every serialization opens each part in list order, either through its
 * OpenRead delegate or through a ValidatedUploadSnapshot built from its path. It then checks the
 * source length and copies exactly Length bytes through a pooled buffer while hashing them.
 * Finally it compares the resulting hex digest with the recorded SHA-256.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace VellaTor.Agent;

/// <summary>
/// When OpenRead is null, the part is reopened from Path through a snapshot. Sha256 is matched
/// case-insensitively against uppercase hex.
/// </summary>
internal sealed record BatchUploadPayloadPart(string Path, long Length, string Sha256,
    Func<Stream>? OpenRead = null);

/// <summary>
/// Replayable batch upload body. Every serialization reopens each part in
/// order and verifies its length and SHA-256 while streaming it.
/// </summary>
internal sealed class ReplayableBatchPayloadContent : HttpContent
{
    private readonly IReadOnlyList<BatchUploadPayloadPart> _parts;

    public ReplayableBatchPayloadContent(IReadOnlyList<BatchUploadPayloadPart> parts)
    {
        _parts = parts;
        Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
    }

    protected override bool TryComputeLength(out long length)
    {
        // Parts of 10 and 20 bytes give a Content-Length of 30. If the long sum overflows, it
        // returns false, so the body length is reported as unknown.
        try { length = _parts.Sum(part => part.Length); return true; }
        catch (OverflowException) { length = 0; return false; }
    }

    // Do not perform local file IO on SendAsync's synchronous caller stack.
    // Keep serialization on its own task even for tiny or momentarily cached
    // batches; each part is reopened on replay, so every retry still
    // revalidates the source length and the exact sha256.
    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
        SerializeToStreamAsync(stream, CancellationToken.None);

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context,
        CancellationToken cancellationToken) => SerializeToStreamAsync(stream, cancellationToken);

    private async Task SerializeToStreamAsync(Stream destination, CancellationToken cancellationToken)
    {
        // Yielding first moves the file opening and copying off SendAsync's synchronous caller.
        await Task.Yield();
        cancellationToken.ThrowIfCancellationRequested();
        foreach (var part in _parts)
        {
            using ValidatedUploadSnapshot? snapshot = part.OpenRead == null
                ? ValidatedUploadSnapshot.Create(Path.GetDirectoryName(part.Path)!, part.Path, part.Sha256, part.Length, true, default)
                : null;
            var source = part.OpenRead?.Invoke() ?? snapshot!.OpenRead();
            await using (source)
            {
                // The length is checked before any byte of the part is written.
                if (source.Length != part.Length) throw new IOException("Batch payload source length changed before upload.");
                byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(128 * 1024);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long copied = 0;
                try
                {
                    while (copied < part.Length)
                    {
                        // With a 131072-byte buffer, a 200000-byte part is read as 131072 bytes
                        // and then 68928.
                        int wanted = (int)Math.Min(buffer.Length, part.Length - copied);
                        int read = await source.ReadAsync(buffer.AsMemory(0, wanted), cancellationToken);
                        if (read == 0) throw new EndOfStreamException("Batch payload source ended early.");
                        hash.AppendData(buffer, 0, read);
                        await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        copied += read;
                    }
                    // The hash is checked only after the part's bytes were already written, so a
                    // mismatch fails the request mid-body.
                    if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(part.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Batch payload source hash changed before upload.");
                }
                finally
                {
                    // The buffer is cleared so file bytes don't leak to the pool's next renter.
                    CryptographicOperations.ZeroMemory(buffer.AsSpan());
                    System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
                }
            }
        }
    }
}

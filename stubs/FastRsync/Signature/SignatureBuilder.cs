// Stands in for FastRsyncNet (no registry here serves it): cuts a file into fixed blocks and signs each.
using FastRsync.Hash;

namespace FastRsync.Signature;

public sealed class SignatureBuilder(IHashAlgorithm hashAlgorithm, IRollingChecksum rollingChecksum)
{
    public const int ChunkSize = 2048;

    /// <summary>
    /// Reads <paramref name="stream"/> to its end once, front to back, writing one chunk record
    /// (rolling checksum and strong hash) per <see cref="ChunkSize"/> bytes; the last may be shorter.
    /// </summary>
    public void Build(Stream stream, ISignatureWriter signatureWriter)
    {
        signatureWriter.WriteMetadata(hashAlgorithm, rollingChecksum, ChunkSize);
        var block = new byte[ChunkSize];
        long offset = 0;
        int read;
        while ((read = stream.ReadAtLeast(block, ChunkSize, throwOnEndOfStream: false)) > 0)
        {
            var data = block.AsSpan(0, read);
            signatureWriter.WriteChunk(new ChunkSignature(offset, read, rollingChecksum.Calculate(data),
                hashAlgorithm.ComputeHash(data)));
            offset += read;
        }
    }
}

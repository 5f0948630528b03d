// Stands in for FastRsyncNet (no registry here serves it): writes a signature in this stand-in's binary layout.
using System.Text;
using FastRsync.Core;
using FastRsync.Hash;

namespace FastRsync.Signature;

/// <summary>
/// Writes straight through to <c>stream</c> (BinaryWriter holds nothing back), which stays open
/// and owned by the caller.
/// </summary>
public sealed class SignatureWriter(Stream stream) : ISignatureWriter
{
    private readonly BinaryWriter _writer = new(stream, Encoding.UTF8, leaveOpen: true);

    public void WriteMetadata(IHashAlgorithm hashAlgorithm, IRollingChecksum rollingChecksum, int chunkSize)
    {
        _writer.Write(BinaryFormat.SignatureHeader);
        _writer.Write(hashAlgorithm.Name);
        _writer.Write(rollingChecksum.Name);
        _writer.Write(chunkSize);
    }

    public void WriteChunk(ChunkSignature chunk)
    {
        _writer.Write(chunk.Length);
        _writer.Write(chunk.RollingChecksum);
        _writer.Write(chunk.Hash);
    }
}

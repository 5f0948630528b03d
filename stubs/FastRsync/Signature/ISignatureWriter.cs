// Stands in for FastRsyncNet (no registry here serves it): where a signature builder puts what it computes.
using FastRsync.Hash;

namespace FastRsync.Signature;

public interface ISignatureWriter
{
    void WriteMetadata(IHashAlgorithm hashAlgorithm, IRollingChecksum rollingChecksum, int chunkSize);
    void WriteChunk(ChunkSignature chunk);
}

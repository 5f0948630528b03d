// Stands in for FastRsyncNet (no registry here serves it): one block of the basis file in a signature.
namespace FastRsync.Signature;

public sealed record ChunkSignature(long StartOffset, int Length, uint RollingChecksum, byte[] Hash);

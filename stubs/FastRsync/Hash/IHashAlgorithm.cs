// Stands in for FastRsyncNet (no registry here serves it): the strong hash of a signature chunk.
namespace FastRsync.Hash;

public interface IHashAlgorithm
{
    string Name { get; }
    int HashLength { get; }
    byte[] ComputeHash(ReadOnlySpan<byte> data);
}

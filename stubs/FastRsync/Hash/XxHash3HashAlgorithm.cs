// Stands in for FastRsyncNet (no registry here serves it): XxHash3 (System.IO.Hashing) as the strong chunk hash.
namespace FastRsync.Hash;

public sealed class XxHash3HashAlgorithm : IHashAlgorithm
{
    internal const string AlgorithmName = "XXH3";

    public string Name => AlgorithmName;
    public int HashLength => 8;
    public byte[] ComputeHash(ReadOnlySpan<byte> data) => System.IO.Hashing.XxHash3.Hash(data);
}

// Stands in for FastRsyncNet (no registry here serves it): the hash and rolling checksum a signature is built with.
using FastRsync.Hash;

namespace FastRsync.Core;

/// <summary>
/// The algorithms this stand-in knows. A signature file names its pair, and the reader finds
/// them again here by that name.
/// </summary>
public static class SupportedAlgorithms
{
    public static class Hashing
    {
        public static IHashAlgorithm XxHash3() => new XxHash3HashAlgorithm();

        internal static IHashAlgorithm Create(string name) => name == XxHash3HashAlgorithm.AlgorithmName
            ? XxHash3()
            : throw new NotSupportedException($"Unknown signature hash algorithm '{name}'.");
    }

    public static class Checksum
    {
        public static IRollingChecksum Adler32RollingV3() => new Adler32RollingChecksum();

        internal static IRollingChecksum Create(string name) => name == Adler32RollingChecksum.AlgorithmName
            ? Adler32RollingV3()
            : throw new NotSupportedException($"Unknown rolling checksum '{name}'.");
    }
}

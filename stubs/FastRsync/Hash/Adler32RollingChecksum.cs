// Stands in for FastRsyncNet (no registry here serves it): a rolling Adler-32 checksum.
namespace FastRsync.Hash;

/// <summary>
/// Adler-32: a = 1 + the sum of the bytes, b = the sum of every running a, both modulo 65521;
/// the checksum is b in the high and a in the low 16 bits. Moving the window one byte changes
/// a by (add - remove) and b by (a' - 1 - chunkSize * remove), so rolling costs O(1).
/// </summary>
public sealed class Adler32RollingChecksum : IRollingChecksum
{
    internal const string AlgorithmName = "Adler32V3";
    private const uint Modulus = 65521;

    public string Name => AlgorithmName;

    public uint Calculate(ReadOnlySpan<byte> block)
    {
        uint a = 1, b = 0;
        foreach (var value in block)
        {
            a = (a + value) % Modulus;
            b = (b + a) % Modulus;
        }
        return (b << 16) | a;
    }

    public uint Rotate(uint checksum, byte remove, byte add, int chunkSize)
    {
        long a = checksum & 0xFFFF, b = checksum >> 16;
        a = Mod(a - remove + add);
        b = Mod(b - (long)chunkSize % Modulus * remove + a - 1);
        return ((uint)b << 16) | (uint)a;
    }

    private static long Mod(long value) => (value % Modulus + Modulus) % Modulus;
}

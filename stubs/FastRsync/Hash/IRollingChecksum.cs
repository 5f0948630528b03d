// Stands in for FastRsyncNet (no registry here serves it): the weak checksum that slides over the new file byte by byte.
namespace FastRsync.Hash;

public interface IRollingChecksum
{
    string Name { get; }
    uint Calculate(ReadOnlySpan<byte> block);

    /// <summary>
    /// The checksum of the window moved one byte on: <paramref name="remove"/> leaves at the
    /// front, <paramref name="add"/> joins at the back, the window staying <paramref name="chunkSize"/> long.
    /// </summary>
    uint Rotate(uint checksum, byte remove, byte add, int chunkSize);
}

// Stands in for FastRsyncNet (no registry here serves it): plays a delta's commands back to an applier.
namespace FastRsync.Delta;

public interface IDeltaReader
{
    /// <summary>
    /// Feeds every command in order to <paramref name="writeData"/> or <paramref name="copy"/>
    /// (offset, length) and returns the new file's hash the delta closes with.
    /// </summary>
    byte[] Apply(Action<ReadOnlyMemory<byte>> writeData, Action<long, long> copy);
}

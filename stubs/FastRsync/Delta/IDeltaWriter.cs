// Stands in for FastRsyncNet (no registry here serves it): where a delta builder puts its commands.
namespace FastRsync.Delta;

public interface IDeltaWriter
{
    /// <summary>Take <paramref name="length"/> bytes of the basis file from <paramref name="offset"/>.</summary>
    void WriteCopyCommand(long offset, long length);

    /// <summary>Take these bytes, which the basis file does not hold.</summary>
    void WriteDataCommand(ReadOnlySpan<byte> data);

    /// <summary>Closes the delta with the XxHash3 of the whole new file and flushes it.</summary>
    void FinishWriting(ReadOnlySpan<byte> newFileHash);
}

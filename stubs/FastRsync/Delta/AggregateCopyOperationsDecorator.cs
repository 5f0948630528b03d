// Stands in for FastRsyncNet (no registry here serves it): merges back-to-back copies of adjacent basis blocks.
namespace FastRsync.Delta;

/// <summary>
/// Holds the latest copy command and extends it while the next copy starts where it ends, so an
/// unchanged run of blocks becomes one copy command in the delta.
/// </summary>
public sealed class AggregateCopyOperationsDecorator(IDeltaWriter decorated) : IDeltaWriter
{
    private long _copyOffset;
    private long _copyLength;

    public void WriteCopyCommand(long offset, long length)
    {
        if (_copyLength > 0 && _copyOffset + _copyLength == offset)
        {
            _copyLength += length;
            return;
        }
        FlushCopy();
        _copyOffset = offset;
        _copyLength = length;
    }

    public void WriteDataCommand(ReadOnlySpan<byte> data)
    {
        FlushCopy();
        decorated.WriteDataCommand(data);
    }

    public void FinishWriting(ReadOnlySpan<byte> newFileHash)
    {
        FlushCopy();
        decorated.FinishWriting(newFileHash);
    }

    private void FlushCopy()
    {
        if (_copyLength > 0) decorated.WriteCopyCommand(_copyOffset, _copyLength);
        _copyLength = 0;
    }
}

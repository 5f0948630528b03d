namespace VellaTor.Core.Transfers;

/// <summary>
/// Turns byte counts from an upload body into <see cref="UploadByteProgress"/> reports against
/// the wire length. Counts are clamped to the total and never reported twice in a row.
/// </summary>
public sealed class TransferUploadProgressReporter
{
    private readonly long _total;
    private readonly IProgress<UploadByteProgress> _progress;
    private long _last = -1;

    public TransferUploadProgressReporter(long totalBytes, IProgress<UploadByteProgress> progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        _total = Math.Max(0, totalBytes);
        _progress = progress;
    }

    /// <summary>Reports <paramref name="bytesSent"/> of the total (a retry may report a smaller count again).</summary>
    public void Report(long bytesSent)
    {
        var sent = Math.Clamp(bytesSent, 0, _total);
        if (Interlocked.Exchange(ref _last, sent) == sent) return;
        _progress.Report(new UploadByteProgress(sent, _total));
    }
}

namespace VellaTor.Core.Transfers;

/// <summary>Bytes of an upload's wire body that reached the transport, out of its total.</summary>
public readonly record struct UploadByteProgress(long BytesSent, long TotalBytes)
{
    /// <summary>0 to 100; an empty body counts as complete.</summary>
    public double Percent => TotalBytes <= 0
        ? 100
        : Math.Clamp(BytesSent * 100.0 / TotalBytes, 0, 100);

    /// <summary>Bytes of this upload already sent, never below 0 nor above its total.</summary>
    public long InFlightBytes => Math.Clamp(BytesSent, 0, Math.Max(0, TotalBytes));
}

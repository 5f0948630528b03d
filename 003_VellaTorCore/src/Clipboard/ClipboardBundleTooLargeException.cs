namespace VellaTor.Core.Clipboard;

/// <summary>Clipboard content larger than the bundle may carry.</summary>
public sealed class ClipboardBundleTooLargeException : InvalidOperationException
{
    public ClipboardBundleTooLargeException(string message, long limitBytes, long observedBytes)
        : base(message)
    {
        LimitBytes = limitBytes;
        ObservedBytes = observedBytes;
    }

    /// <summary>The limit that was exceeded, in bytes.</summary>
    public long LimitBytes { get; }

    /// <summary>The size seen, in bytes (0 when it was not measured).</summary>
    public long ObservedBytes { get; }
}

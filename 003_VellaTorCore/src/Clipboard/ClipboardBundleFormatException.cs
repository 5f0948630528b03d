namespace VellaTor.Core.Clipboard;

/// <summary>Clipboard content or canonical bytes that break the bundle format.</summary>
public sealed class ClipboardBundleFormatException : FormatException
{
    public ClipboardBundleFormatException(string message)
        : base(message)
    {
    }

    public ClipboardBundleFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

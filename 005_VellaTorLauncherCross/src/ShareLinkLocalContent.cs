namespace VellaTor.Launcher.Cross;

// Local-only state held per row. Kept separate from the wire-shape ShareLinkSummary so
// secrets (url with decryption key, local source path) never accidentally cross the wire;
// ToString prints no member values.
internal sealed record ShareLinkLocalContent(
    string Url,
    string SourcePath,
    string OriginalFileName,
    long? PlainSizeBytes)
{
    /// <summary>
    /// Overrides the generated ToString, which would print Url and SourcePath, so logging a row
    /// shows only the type name.
    /// </summary>
    public override string ToString() => "ShareLinkLocalContent";

    /// <summary>
    /// The kind of content the link carries, read from the original file name: plain-text files
    /// are Text, common image types Image, everything else File.
    /// </summary>
    internal MainWindow.TransferClipboardClass ClipboardClass =>
        System.IO.Path.GetExtension(OriginalFileName ?? string.Empty).ToLowerInvariant() switch
        {
            ".txt" or ".md" or ".csv" or ".log" => MainWindow.TransferClipboardClass.Text,
            ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp" or ".tif" or ".tiff" => MainWindow.TransferClipboardClass.Image,
            _ => MainWindow.TransferClipboardClass.File,
        };
}

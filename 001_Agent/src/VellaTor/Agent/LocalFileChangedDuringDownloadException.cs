namespace VellaTor.Agent;

/// <summary>
/// The download's target changed locally after the download began (it appeared, vanished or got
/// other content), so the downloaded copy is not committed over it.
/// </summary>
internal sealed class LocalFileChangedDuringDownloadException : IOException
{
    public LocalFileChangedDuringDownloadException(string relativePath)
        : base($"Local file changed while the download ran: {relativePath}")
    {
        RelativePath = relativePath;
    }

    public string RelativePath { get; }
}

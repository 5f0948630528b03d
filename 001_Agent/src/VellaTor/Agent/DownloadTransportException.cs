namespace VellaTor.Agent;

/// <summary>
/// The server's answer to a download broke the transfer contract (status, ranges, lengths) or the
/// body could not be read. Unlike <see cref="DownloadPoisonException" /> this says nothing about
/// the object's bytes, so the download is retried.
/// </summary>
internal sealed class DownloadTransportException : IOException
{
    public DownloadTransportException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

namespace VellaTor.Server;

/// <summary>
/// The acquisition facts a public page or the funnel carries along. A download id is the opaque
/// token a download page hands its visitor so a later app event can be tied to that download.
/// </summary>
internal static class AcquisitionContext
{
    internal const int MaxDownloadIdLength = 64;

    /// <summary>A non-blank id of at most 64 ASCII letters, digits, '-' or '_'.</summary>
    internal static bool IsValidDownloadId(string? downloadId) =>
        !string.IsNullOrEmpty(downloadId)
        && downloadId.Length <= MaxDownloadIdLength
        && downloadId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}

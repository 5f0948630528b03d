namespace VellaTor.Server;

/// <summary>
/// Limits of segmented remote-browse file fetches. A staged browse file never outlives its
/// request by more than the hard lifetime, however often its fetch window slides; the orphan
/// sweep treats browse blobs older than that as abandoned.
/// </summary>
internal static class BrowseFileSegmentsProtocol
{
    internal static readonly TimeSpan MaxRequestLifetime = TimeSpan.FromHours(1);
}

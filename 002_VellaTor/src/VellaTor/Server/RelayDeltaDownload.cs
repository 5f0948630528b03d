/*
 * Reports whether a stored blob can be served as a delta download.
 */
using VellaTor.Core.Storage;

namespace VellaTor.Server;

internal static class RelayDeltaDownload
{
    /// <summary>
    /// False when the descriptor is null or its length is unknown.
    /// </summary>
    public static bool CanServe(BlobObjectDescriptor? descriptor)
        => descriptor is not null && descriptor.LengthKnown;
}

using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;

namespace VellaTor.Server;

/// <summary>
/// Process-lifetime latch of additive-migration column probes that have come true.
/// </summary>
internal static class SchemaProbeCache
{
    /// <summary>
    /// Latched at TRUE only: the column has been observed, so it exists for the life of the
    /// process by construction.
    /// </summary>
    internal static readonly ConcurrentDictionary<string, bool> ResetEpochColumnSeen =
        new(StringComparer.Ordinal);
}

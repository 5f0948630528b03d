using System.Globalization;
using System.Text;

namespace VellaTor.Server;

/// <summary>
/// Process-wide GC gauges in the Prometheus text exposition format.
/// </summary>
internal static class RuntimeGcMetrics
{
    /// <summary>
    /// Labels for the GC generation indices followed by the large and pinned object heaps, in index
    /// order.
    /// </summary>
    private static readonly string[] GenerationNames = ["gen0", "gen1", "gen2", "loh", "poh"];

    private static void Gauge(StringBuilder sb, string name, string help, long value)
    {
        sb.Append("# HELP ").Append(name).Append(' ').AppendLine(help);
        sb.Append("# TYPE ").Append(name).AppendLine(" gauge");
        // Invariant culture keeps the digits free of locale separators that a scraper cannot
        // parse.
        sb.Append(name).Append(' ').AppendLine(value.ToString(CultureInfo.InvariantCulture));
    }
}

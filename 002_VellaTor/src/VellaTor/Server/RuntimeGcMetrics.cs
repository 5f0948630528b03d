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

    /// <summary>
    /// Appends the heap size after the last collection per generation (gen0..gen2, LOH, POH), the
    /// collection counts, the total managed heap and the time paused in GC.
    /// </summary>
    internal static void AppendPrometheusMetrics(StringBuilder sb)
    {
        var info = GC.GetGCMemoryInfo();
        var generations = info.GenerationInfo;
        for (var index = 0; index < GenerationNames.Length && index < generations.Length; index++)
        {
            Gauge(sb, $"vellator_gc_{GenerationNames[index]}_size_bytes",
                $"Managed heap bytes in {GenerationNames[index]} after the last collection",
                generations[index].SizeAfterBytes);
        }
        for (var generation = 0; generation <= GC.MaxGeneration; generation++)
        {
            Gauge(sb, $"vellator_gc_gen{generation}_collections",
                $"Garbage collections of generation {generation} since start", GC.CollectionCount(generation));
        }
        Gauge(sb, "vellator_gc_heap_bytes", "Managed heap bytes in use", GC.GetTotalMemory(forceFullCollection: false));
        Gauge(sb, "vellator_gc_committed_bytes", "Managed heap bytes committed", info.TotalCommittedBytes);
        Gauge(sb, "vellator_gc_pause_total_ms", "Time paused in garbage collection since start",
            (long)GC.GetTotalPauseDuration().TotalMilliseconds);
    }

    private static void Gauge(StringBuilder sb, string name, string help, long value)
    {
        sb.Append("# HELP ").Append(name).Append(' ').AppendLine(help);
        sb.Append("# TYPE ").Append(name).AppendLine(" gauge");
        // Invariant culture keeps the digits free of locale separators that a scraper cannot
        // parse.
        sb.Append(name).Append(' ').AppendLine(value.ToString(CultureInfo.InvariantCulture));
    }
}

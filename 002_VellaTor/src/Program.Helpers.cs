using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

internal partial class Program
{
    /// <summary>A refused folder deletion (or deletion preview): a problem answer with its code.</summary>
    internal static IResult BuildFolderDeleteRejection(int statusCode, string reasonCode, string detail) =>
        ProblemResult(statusCode, reasonCode, detail);

    /// <summary>
    /// Writes one lifecycle gauge in the Prometheus text format (<c>vellator_&lt;name&gt;</c> with
    /// its HELP and TYPE lines). A value that could not be computed is left out rather than
    /// reported as 0.
    /// </summary>
    internal static void AppendLifecycleGauge(StringBuilder sb, string name, string help, long? value)
    {
        if (value is null)
            return;
        var metric = "vellator_" + name;
        sb.Append("# HELP ").Append(metric).Append(' ').AppendLine(help);
        sb.Append("# TYPE ").Append(metric).AppendLine(" gauge");
        sb.Append(metric).Append(' ').AppendLine(value.Value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>The first of the named properties that holds a string; null when none does.</summary>
    internal static string? GetStringProperty(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return null;
        foreach (var name in names)
        {
            if (element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                return value.GetString();
        }
        return null;
    }

    /// <summary>Adds two sizes, stopping at long.MaxValue instead of wrapping negative.</summary>
    internal static long AddSaturating(long first, long second) =>
        second > 0 && first > long.MaxValue - second ? long.MaxValue : first + second;

    /// <summary>
    /// An integer query parameter clamped to <paramref name="minValue"/>..<paramref name="maxValue"/>;
    /// missing or unparsable gives <paramref name="defaultValue"/>.
    /// </summary>
    internal static int GetQueryInt(HttpRequest request, string name, int defaultValue, int minValue, int maxValue)
    {
        var raw = request.Query[name].FirstOrDefault();
        var value = int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : defaultValue;
        return Math.Clamp(value, minValue, maxValue);
    }
}

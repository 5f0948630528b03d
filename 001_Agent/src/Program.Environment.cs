using System.Globalization;

internal partial class Program
{
    /// <summary>
    /// A boolean setting from the environment: "1", "true", "yes" or "on" (any case) is true,
    /// "0", "false", "no" or "off" is false; unset or anything else gives <paramref name="fallback" />.
    /// </summary>
    internal static bool EnvBool(string name, bool fallback)
    {
        var value = Environment.GetEnvironmentVariable(name)?.Trim();
        if (string.IsNullOrEmpty(value))
            return fallback;
        return value.ToLowerInvariant() switch
        {
            "1" or "true" or "yes" or "on" => true,
            "0" or "false" or "no" or "off" => false,
            _ => fallback,
        };
    }

    /// <summary>
    /// An integer setting from the environment, clamped to <paramref name="min" />..<paramref name="max" />;
    /// unset or not a number gives <paramref name="fallback" />.
    /// </summary>
    internal static int EnvInt(string name, int fallback, int min = int.MinValue, int max = int.MaxValue)
    {
        var value = Environment.GetEnvironmentVariable(name)?.Trim();
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            return fallback;
        return Math.Clamp(parsed, min, max);
    }
}

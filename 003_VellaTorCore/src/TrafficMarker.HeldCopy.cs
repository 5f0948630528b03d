using System.Net.Http;

namespace VellaTor.Core;

// Label managed-ferry requests as QA or internal when a marker token is
// configured, so analytics/release gates can tell test traffic from real use.
// Without a token no marker headers are sent and the traffic counts as real.
public static class TrafficMarker
{
    public const string TrafficTypeHeader = "X-VellaTor-Traffic-Type";
    public const string TokenHeader = "X-Api-Token";
    public const string TokenEnv = "VELLATOR_TRAFFIC_MARKER_TOKEN";
    public const string TypeEnv = "VELLATOR_TRAFFIC_TYPE";
    public const string Real = "real";
    public const string Qa = "qa";
    public const string Internal = "internal";

    /// <summary>
    /// This is resolved once, on first use. Changes to the environment or the token file after that
    /// are not seen for the rest of the process.
    /// </summary>
    private static readonly Lazy<(string Type, string? Token)> Resolved =
        new(() => Resolve(
            Environment.GetEnvironmentVariable(TokenEnv),
            Environment.GetEnvironmentVariable(TypeEnv),
            DefaultTokenPath()));

    public static string TrafficType => Resolved.Value.Type;
    public static bool IsMarked => Resolved.Value.Token is not null;

    public static string? DefaultTokenPath()
    {
        try
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return string.IsNullOrEmpty(appData)
                ? null
                : Path.Combine(appData, "vellator", "secrets", "traffic-marker-token");
        }
        catch
        {
            return null;
        }
    }

    internal static (string Type, string? Token) Resolve(string? envToken, string? envType, string? tokenPath)
    {
        var token = Clean(envToken);
        // A non-blank environment token takes precedence, and the file is not read at all. A blank
        // or whitespace-only value falls through to the file.
        if (token is null && !string.IsNullOrEmpty(tokenPath))
        {
            try
            {
                if (File.Exists(tokenPath))
                    token = Clean(File.ReadAllText(tokenPath));
            }
            catch
            {
                // An unreadable token file leaves the traffic unmarked and counted as real, rather
                // than failing.
                token = null;
            }
        }
        if (token is null) return (Real, null);
        // Only "qa", ignoring case and surrounding spaces, gives QA. Any other value, including
        // "real" or none, marks the traffic internal once a token exists.
        var type = string.Equals(envType?.Trim().ToLowerInvariant(), Qa, StringComparison.Ordinal) ? Qa : Internal;
        return (type, token);
    }

    public static void Stamp(HttpRequestMessage request)
    {
        Stamp(request, Resolved.Value);
    }

    internal static void Stamp(HttpRequestMessage? request, (string Type, string? Token) marker)
    {
        // Without a token, neither header is added, so unmarked requests stay unchanged.
        if (request is null || marker.Token is null) return;
        try
        {
            // Defensive: avoid duplicate markers if the same request object is
            // ever reused.
            request.Headers.Remove(TrafficTypeHeader);
            request.Headers.Remove(TokenHeader);
            request.Headers.TryAddWithoutValidation(TrafficTypeHeader, marker.Type);
            request.Headers.TryAddWithoutValidation(TokenHeader, marker.Token);
        }
        catch
        {
            // A marking failure must never block ferry traffic.
        }
    }

    private static string? Clean(string? value)
    {
        var cleaned = value?.Trim();
        return string.IsNullOrEmpty(cleaned) ? null : cleaned;
    }
}

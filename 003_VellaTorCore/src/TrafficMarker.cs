using System.Net.Http;

namespace VellaTor.Core;

/// <summary>
/// The client half of the relay's traffic classification. When no marker token
/// is configured, Resolve returns a null token and Stamp leaves the request
/// untouched.
/// </summary>
public static class TrafficMarker
{
    public const string TrafficTypeHeader = "X-VellaTor-Traffic-Type";
    public const string TokenHeader = "X-Api-Token";

    public const string TokenEnv = "VELLATOR_TRAFFIC_MARKER_TOKEN";
    public const string TypeEnv = "VELLATOR_TRAFFIC_TYPE";

    public const string Real = "real";
    public const string Qa = "qa";
    public const string Internal = "internal";

    // The relay's names: the session traffic types a marked request is held to (internal, qa),
    // and the resolved marker value that selects qa.
    public const string Traffic112 = Internal;
    public const string Traffic113 = Qa;
    public const string Traffic113Value = Qa;

    /// <summary>
    /// This is resolved once per process, so environment or file changes after first use are not
    /// seen.
    /// </summary>
    private static readonly Lazy<(string Type, string? Token)> Resolved = new(() =>
        Resolve(
            Environment.GetEnvironmentVariable(TokenEnv),
            Environment.GetEnvironmentVariable(TypeEnv),
            DefaultTokenPath()));

    public static string TrafficType => Resolved.Value.Type;

    public static bool IsMarked => Resolved.Value.Token is not null;

    /// <summary>
    /// The token file under the roaming AppData root, or null when that root
    /// cannot be determined.
    /// </summary>
    public static string? DefaultTokenPath()
    {
        try
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // An empty root yields null, so Resolve skips the file instead of reading a relative
            // path.
            return string.IsNullOrEmpty(root)
                ? null
                : Path.Combine(root, "vellator", "secrets", "traffic-marker-token");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Pure and injectable: tests drive this directly without touching the
    /// process environment or the real AppData directory.
    ///
    /// The token comes from the environment, or else from the token file.
    /// token present -&gt; "qa" when the type value is exactly "qa" (trimmed,
    /// lower-cased), otherwise internal.
    /// token absent -&gt; (real, null), stamping nothing.
    /// </summary>
    internal static (string Type, string? Token) Resolve(string? envToken, string? envType, string? tokenPath)
    {
        var token = Clean(envToken);
        // A non-blank environment token wins, and the file is read only when that token is absent
        // or blank.
        if (token is null && !string.IsNullOrEmpty(tokenPath))
        {
            try
            {
                if (File.Exists(tokenPath))
                {
                    // The content is trimmed, so a trailing newline in the file never reaches the
                    // header.
                    token = Clean(File.ReadAllText(tokenPath));
                }
            }
            catch
            {
                // Any read failure counts as no token, which gives real traffic.
                token = null;
            }
        }

        if (token is null)
        {
            return (Real, null);
        }

        // Example: " QA " gives qa, while null, "internal" or "test" give internal.
        var type = envType is not null && envType.Trim().ToLowerInvariant() == Qa ? Qa : Internal;
        return (type, token);
    }

    /// <summary>
    /// A best-effort no-op on a null request or null marker token: never throw
    /// out of here.
    /// </summary>
    public static void Stamp(HttpRequestMessage request)
        => Stamp(request, Resolved.Value);

    internal static void Stamp(HttpRequestMessage request, (string Type, string? Token) marker)
    {
        if (request is null || marker.Token is null)
        {
            return;
        }

        try
        {
            // Removing first leaves exactly one value even if the request was already stamped.
            request.Headers.Remove(TrafficTypeHeader);
            request.Headers.Remove(TokenHeader);
            // This skips the typed header parser for both values.
            request.Headers.TryAddWithoutValidation(TrafficTypeHeader, marker.Type);
            request.Headers.TryAddWithoutValidation(TokenHeader, marker.Token);
        }
        catch
        {
            // Best-effort.
        }
    }

    private static string? Clean(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}

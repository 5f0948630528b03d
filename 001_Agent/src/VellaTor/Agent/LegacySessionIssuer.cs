using VellaTor.Core.NetworkFallback;

namespace VellaTor.Agent;

/// <summary>
/// Sessions written before server addresses were normalized recorded the relay in the form the
/// user typed it (a ws/wss scheme, a trailing slash, a query). Once the agent has adopted the API
/// base URL it talks to, a stored session whose address is a legacy form of that same relay is
/// read as issued by it; any other address stays as it is and fails the relay match.
/// </summary>
internal static class LegacySessionIssuer
{
    private static string? _adoptedIssuer;

    /// <summary>The API base URL this agent runs against; empty until <see cref="Adopt" /> is called.</summary>
    internal static string AdoptedIssuer => Volatile.Read(ref _adoptedIssuer) ?? string.Empty;

    /// <summary>Records the relay this agent runs against, in its normalized API base form.</summary>
    internal static void Adopt(string serverUrl)
    {
        var normalized = RelayFallbackEndpoints.ResolvePrimaryApiBaseUrl(serverUrl);
        Volatile.Write(ref _adoptedIssuer, normalized.Length == 0 ? null : normalized);
    }

    /// <summary>
    /// True when <paramref name="serverUrl" /> differs from the adopted issuer only by its legacy
    /// spelling, i.e. it normalizes to the same API base URL.
    /// </summary>
    internal static bool NeedsAdoption(string? serverUrl)
    {
        var adopted = Volatile.Read(ref _adoptedIssuer);
        if (adopted is null || string.IsNullOrWhiteSpace(serverUrl))
            return false;
        if (string.Equals(serverUrl, adopted, StringComparison.Ordinal))
            return false;
        return string.Equals(
            RelayFallbackEndpoints.ResolvePrimaryApiBaseUrl(serverUrl),
            adopted,
            StringComparison.OrdinalIgnoreCase);
    }
}

using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The relay's self-description, served at GET /version on both self-hosted relay and Tether-api. The
/// desktop launcher polls it on every health cycle and when the operator adds a relay, replacing
/// the connectivity poll's optimistic "it answered, so it speaks the protocol" with a real
/// capability check.
///
/// Deliberately a small nominal type with its own static parser rather than a JsonElement walk
/// at every call site: the consumer reads two properties, and the one thing that must never be
/// guessed about a response is whether the relay understood the ask. An unrecognised capability
/// *list* is not an error to forgive — it names exactly the cast an old relay would now fail
/// with a baffling HTTP 400, and recommending a repair for that is the bug this type exists to
/// prevent.
/// </summary>
/// <param name="Version">The relay's semantic version. Descriptive only; capability decisions
/// must key off <see cref="Capabilities" />, never off a version-number comparison.</param>
/// <param name="Capabilities">Lower-case feature codes, in the relay's own advertisement order.
/// Unknown codes are expected and ignored — they are how the relay grows.</param>
public sealed record RelayVersion(string Version, IReadOnlyList<string> Capabilities)
{
    /// <summary>Whether the relay explicitly advertised <paramref name="capability" />. Matching
    /// is ordinal: the codes are machine identifiers, not user text.</summary>
    public bool Advertises(string capability)
    {
        // Linear scan with ordinal equality, so "Foo" and "foo" are distinct codes.
        foreach (var advertised in Capabilities)
        {
            if (string.Equals(advertised, capability, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Probes <paramref name="baseUrl" />'s GET /version. Returns <c>null</c> when the relay could
    /// not be read as one — it is simply not listening yet, a proxy answered with its login
    /// page, the connection died — so the caller keeps its current assumption rather than
    /// firing an alert at an operator for a relay that has not finished starting.
    /// </summary>
    /// <remarks>
    /// Only an object body with a string <c>version</c> is read as a relay's answer; trusting a
    /// missing handshake would reopen the very 400s this exists to stop.
    /// </remarks>
    public static async Task<RelayVersion?> ProbeAsync(
        HttpClient http, string baseUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            // baseUrl is concatenated, not resolved, so a trailing slash on it would produce a
            // double slash in the request path.
            using var response = await http.GetAsync(baseUrl + "/version", cancellationToken).ConfigureAwait(false);
            // A non-success status is treated as unreadable rather than as a missing capability,
            // so the caller keeps its prior assumption.
            if (!response.IsSuccessStatusCode) return null;

            using var document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // A JSON body without a string version, such as a proxy's error object, is rejected
            // rather than read as a relay with no capabilities.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("version", out var versionElement)
                || versionElement.ValueKind != JsonValueKind.String)
                return null;

            var capabilities = new List<string>();
            // An absent or non-array capabilities field yields an empty list, meaning nothing is
            // advertised; non-string entries are skipped individually.
            if (document.RootElement.TryGetProperty("capabilities", out var array)
                && array.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in array.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String && item.GetString() is { } code)
                        capabilities.Add(code);
                }
            }
            // GetString on a String element does not return null, so the fallback only guards the
            // nullable annotation.
            return new RelayVersion(versionElement.GetString() ?? string.Empty, capabilities);
        }
        // Leaves the caller believing its current assumption and catches the next poll — the
        // gate read at startup and on FallbackCandidates change finishes faster than the poll.
        // OperationCanceledException is the caller's own shutdown/settings-change signal, so it
        // is not part of that promise.
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch { return null; }
    }
}

using System.Globalization;

namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Compares a client version with the deployed server's. A client ahead of the server by at least
/// the given number of releases may be using routes the server does not have yet, so the result
/// asks for a warning whose text the known-state notice classifier recognises.
/// </summary>
public static class VersionSkew
{
    /// <summary>
    /// Warns when <paramref name="client"/> is ahead of <paramref name="server"/> by at least
    /// <paramref name="minReleasesAhead"/> releases, counted on the most significant part that
    /// differs (major, then minor, then patch).
    /// </summary>
    public static VersionSkewResult Evaluate(Version client, Version server, int minReleasesAhead)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(server);
        var c = Normalize(client);
        var s = Normalize(server);
        if (c <= s) return new VersionSkewResult(false, string.Empty);

        var releases = c.Major != s.Major ? c.Major - s.Major
            : c.Minor != s.Minor ? c.Minor - s.Minor
            : c.Build - s.Build;
        if (releases < Math.Max(1, minReleasesAhead)) return new VersionSkewResult(false, string.Empty);

        var message = string.Create(CultureInfo.InvariantCulture,
            $"Client {Label(c)} is ahead of the deployed server {Label(s)} ({releases} releases behind) — you may be exercising new client code paths against an outdated server. Deploy the server.");
        return new VersionSkewResult(true, message);
    }

    /// <summary>Three parts; a missing patch (Build of -1) reads as 0, the revision is ignored.</summary>
    private static Version Normalize(Version version) =>
        new(version.Major, Math.Max(0, version.Minor), Math.Max(0, version.Build));

    private static string Label(Version version) =>
        string.Create(CultureInfo.InvariantCulture, $"{version.Major}.{version.Minor}.{version.Build}");
}

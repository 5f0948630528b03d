using System.Text;

namespace VellaTor.Core.Sync;

/// <summary>
/// A manifest that lacks entries this device holds. While the agent restages them on its own
/// the shortfall needs no user decision.
/// </summary>
public static class ManifestShortfall
{
    /// <summary>
    /// True when a local-divergence report only describes the agent's own restaging: it says so
    /// and no conflict waits for a decision.
    /// </summary>
    public static bool IsAutomaticRestaging(SyncStatusReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        return report.ManifestRestaging && report.ConflictDecisionsRequired == 0;
    }

    /// <summary>
    /// The key a manifest path is compared under: forward slashes, no leading "./" or "/", no
    /// repeated slashes, Unicode NFC. Case is kept.
    /// </summary>
    public static string NormalizePathKey(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var unified = path.Replace('\\', '/');
        var builder = new StringBuilder(unified.Length);
        foreach (var c in unified)
        {
            if (c == '/' && builder.Length > 0 && builder[^1] == '/') continue;
            builder.Append(c);
        }
        var key = builder.ToString();
        while (key.StartsWith("./", StringComparison.Ordinal)) key = key[2..];
        key = key.TrimStart('/');
        return key.Normalize(NormalizationForm.FormC);
    }
}

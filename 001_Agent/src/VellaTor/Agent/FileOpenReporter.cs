using System.Collections.Concurrent;

namespace VellaTor.Agent;

/// <summary>
/// Remembers when the agent itself opened a local file (to hash, sign or upload it), so that an
/// open observed on that file shortly afterwards can be told apart from another program's.
/// </summary>
internal static class FileOpenReporter
{
    private const int MaxRemembered = 4096;
    private static readonly ConcurrentDictionary<string, DateTimeOffset> AgentAccess =
        new(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);

    /// <summary>Records that the agent is about to open <paramref name="path" />.</summary>
    internal static void NoteAgentAccess(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        // The memory is bounded: when full, the oldest half is forgotten.
        if (AgentAccess.Count >= MaxRemembered)
        {
            foreach (var stale in AgentAccess.OrderBy(entry => entry.Value).Take(MaxRemembered / 2).Select(entry => entry.Key).ToArray())
                AgentAccess.TryRemove(stale, out _);
        }
        AgentAccess[Path.GetFullPath(path)] = DateTimeOffset.UtcNow;
    }

    /// <summary>When the agent last opened <paramref name="path" />, or null if it has not (recently).</summary>
    internal static DateTimeOffset? LastAgentAccessUtc(string path) =>
        AgentAccess.TryGetValue(Path.GetFullPath(path), out var at) ? at : null;
}

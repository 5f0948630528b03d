namespace VellaTor.Agent;

/// <summary>
/// Which device session file the remote-access commands (remote listen and connect) renew for a
/// relay: the command that signs in registers its session file for the relay's URL, and renewal
/// reads it back. URLs compare without a trailing slash and without regard to case.
/// </summary>
internal static class RemoteAccessContext
{
    private static readonly Dictionary<string, string> SessionFiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Registers <paramref name="sessionFile" /> as the renewable session for <paramref name="serverUrl" />.</summary>
    internal static void RegisterSessionFile(string serverUrl, string sessionFile)
    {
        lock (SessionFiles)
            SessionFiles[serverUrl.TrimEnd('/')] = sessionFile;
    }

    /// <summary>The session file to renew for <paramref name="serverUrl" />, or null when none was registered.</summary>
    internal static string? SessionFileForRenewal(string serverUrl)
    {
        lock (SessionFiles)
            return SessionFiles.TryGetValue(serverUrl.TrimEnd('/'), out var file) ? file : null;
    }
}

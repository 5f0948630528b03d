/// <summary>Probe-owned service files required before agent state can initialize.</summary>
internal static class AgentServiceStatePaths
{
    /// <returns>Exact paths, with absent files retained because materialization creates them.</returns>
    internal static IReadOnlyList<string> Build(
        string folderPath,
        string serviceRoot,
        string stateRoot,
        string queueRoot,
        string logsRoot,
        string configuredFolderKeyPath)
    {
        // The service and state roots, lock, session, device-id, log and database files come
        // first.
        var paths = new List<string>
        {
            serviceRoot,
            stateRoot,
            logsRoot,
            queueRoot,
            Path.Combine(stateRoot, "agent.lock"),
            Path.Combine(stateRoot, "auth-session.json"),
            Path.Combine(stateRoot, "device-id"),
            Path.Combine(logsRoot, "agent.log"),
            Path.Combine(folderPath, ".vellator-state.db"),
            Path.Combine(serviceRoot, "agent-queue.db"),
        };
        // A blank configured key path falls back to the default key file under the state root.
        paths.Add(string.IsNullOrWhiteSpace(configuredFolderKeyPath)
            ? Path.Combine(stateRoot, "folder-key")
            : configuredFolderKeyPath);
        // Each database adds itself plus its -wal, -shm and -journal sidecar names, making 12
        // entries.
        foreach (var db in new[]
        {
            Path.Combine(stateRoot, "local-state.db"),
            Path.Combine(queueRoot, "upload-queue.db"),
            Path.Combine(serviceRoot, "trash", "index.db"),
        })
        {
            paths.Add(db);
            paths.Add(db + "-wal");
            paths.Add(db + "-shm");
            paths.Add(db + "-journal");
        }
        // Rotated logs agent.log.1 through agent.log.20 bring the list to 43 paths.
        for (var generation = 1; generation <= 20; generation++)
            paths.Add(Path.Combine(logsRoot, $"agent.log.{generation}"));
        return paths;
    }
}

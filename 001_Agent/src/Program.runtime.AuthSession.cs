using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using VellaTor.Agent;

// Auth-session persistence of Program.runtime.cs (moved out whole; the download half stays there).
internal partial class Program {
    internal static async Task<AgentAuthSession> CommitAuthSessionAsync(
        string authSessionPath, AgentAuthSession session, AgentAuthSession expectedSource,
        CancellationToken cancellationToken,
        string? lockPathOverride = null)
    {
        // All session reads and writes here run under the lock from AcquireAuthRefreshCommitLockAsync, so the compare-and-write
        // below cannot interleave with another writer.
        using var _ = await AcquireAuthRefreshCommitLockAsync(cancellationToken, lockPathOverride);
        cancellationToken.ThrowIfCancellationRequested();
        var current = TryLoadAuthSession(authSessionPath);
        // With no expected source this is a first registration: an existing readable session is
        // returned only if DiskContainsAlreadyAdoptedSuccessor accepts it against the new session, otherwise the call refuses with
        // Conflict.
        if (expectedSource is null) {
            if (current is not null) {
                if (DiskContainsAlreadyAdoptedSuccessor(current, session, session.ServerUrl ?? string.Empty))
                    return current;
                throw new HttpRequestException("Saved device session changed during registration; refusing to overwrite it.", null, HttpStatusCode.Conflict);
            }
            if (File.Exists(authSessionPath)) {
                // Fail closed: never treat an existing-but-unreadable authority file as
                // absent and mint from a placeholder session.
                throw new HttpRequestException("Saved device session could not be validated after registration; refusing to overwrite it.", null, HttpStatusCode.Conflict);
            }
        } else if (!SessionMatchesLoadedSource(current, expectedSource)) {
            if (DiskContainsAlreadyAdoptedSuccessor(current, expectedSource, session.ServerUrl ?? string.Empty))
                return current!;
            throw new HttpRequestException("Saved device session changed during registration; refusing to overwrite it.", null, HttpStatusCode.Conflict);
        }
        // Reached only when the stored session still matches expectedSource, or when no file
        // exists on a first registration.
        PersistAuthSessionAndFanOut(authSessionPath, session, expectedSource);
        return session;
    }

    /// <summary>
    /// Writes the session, then copies it into the other active sync roots and, when a source is
    /// given, into the managed binding targets.
    /// </summary>
    internal static void PersistAuthSessionAndFanOut(string authSessionPath, AgentAuthSession session, AgentAuthSession? expectedSource) {
        AgentSessionPersistence.Shared.Persist(authSessionPath, session, TryWriteCleanupSafeAuthSession);
        if (expectedSource is not null) ReplaceManagedBindingSessions(session, expectedSource);
        var activeRoots = Environment.GetEnvironmentVariable("VELLATOR_ACTIVE_SYNC_ROOTS");
        if (string.IsNullOrWhiteSpace(activeRoots)) return;
        // VELLATOR_ACTIVE_SYNC_ROOTS lists one root per line; blank lines are dropped and each
        // entry is trimmed.
        foreach (var root in activeRoots.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
            try {
                var otherPath = Path.Combine(root, ".vellator", "state", "auth-session.json");
                // The file just written is skipped by comparing full paths ordinally, so the same
                // path reached through another root string is skipped as well.
                if (string.Equals(Path.GetFullPath(otherPath), Path.GetFullPath(authSessionPath), StringComparison.Ordinal)) continue;
                var other = TryLoadAuthSession(otherPath);
                // Another folder is overwritten only when it belongs to the same server, owner and
                // device; an existing file that cannot be read is left alone.
                if (other is not null && !IsSameServerOwnerAndDevice(other, session)) continue;
                // When replacing a known source, a folder that holds neither that source nor the
                // new session has moved on independently and is kept.
                if (other is not null && expectedSource is not null && !SessionMatchesLoadedSource(other, expectedSource) && !SessionMatchesLoadedSource(other, session)) continue;
                if (other is null && File.Exists(otherPath)) continue;
                AgentSessionPersistence.Shared.Persist(otherPath, session, TryWriteCleanupSafeAuthSession);
            } catch (Exception ex) {
                Console.WriteLine("[sync][AUTH] Session fan-out skipped for another folder; type=" + ex.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Returns null outside managed mode. The managed control session path falls back to
    /// VELLATOR_SESSION_FILE and then to auth-session.json under the managed home.
    /// </summary>
    internal static string? GetManagedControlSessionPath() {
        var home = Environment.GetEnvironmentVariable("VELLATOR_MANAGED_HOME");
        if (string.IsNullOrWhiteSpace(home)) return null;
        var configured = Environment.GetEnvironmentVariable("VELLATOR_MANAGED_CONTROL_SESSION_FILE");
        if (string.IsNullOrWhiteSpace(configured)) configured = Environment.GetEnvironmentVariable("VELLATOR_SESSION_FILE");
        if (!string.IsNullOrWhiteSpace(configured)) return configured;
        return Path.Combine(home, "auth-session.json");
    }

    internal static void ReplaceManagedBindingSessions(AgentAuthSession replacement, AgentAuthSession source) {
        var managedHome = Environment.GetEnvironmentVariable("VELLATOR_MANAGED_HOME");
        var explicitControlPath = GetManagedControlSessionPath();
        // Managed fan-out runs only in managed mode, only when SessionMatchesRelay accepts the replacement for its
        // server, and only when the replacement keeps the source's server, owner and device.
        if (string.IsNullOrWhiteSpace(managedHome) || explicitControlPath is null || !SessionMatchesRelay(replacement, replacement.ServerUrl ?? string.Empty) || !IsSameServerOwnerAndDevice(source, replacement)) return;
        // The control session path is always a candidate, even when bindings.json is missing or
        // cannot be parsed.
        var seen = new HashSet<string>(StringComparer.Ordinal) { explicitControlPath };
        try {
            var bindings = VellaTor.Core.Paths.FolderSessionPathSafety.TryReadTextFile(Path.Combine(managedHome, "bindings.json"), out var bindingsText) ? JsonSerializer.Deserialize<List<ManagedBindingSupervisor.ManagedBinding>>(bindingsText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new() : new();
            // Only bindings for the same user and server with a fully qualified path are added;
            // the ordinal set removes duplicate paths.
            foreach (var binding in bindings)
                if (binding.UserId == replacement.OwnerUserId && ServerUrlMatches(binding.ServerUrl, replacement.ServerUrl) && Path.IsPathFullyQualified(binding.ResolvedPath))
                    seen.Add(Path.Combine(binding.ResolvedPath, ".vellator", "state", "auth-session.json"));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException) {
            Console.WriteLine("[serve][AUTH] Managed session candidate list unavailable; type=" + ex.GetType().Name);
        }
        foreach (var target in seen) {
            try {
                // A target is replaced only while it still holds the source session, so a target
                // that was rotated elsewhere is kept.
                if (SessionMatchesLoadedSource(TryLoadAuthSession(target), source)) AgentSessionPersistence.Shared.Persist(target, replacement, TryWriteCleanupSafeAuthSession);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) {
                Console.WriteLine("[serve][AUTH] Managed session target unavailable; type=" + ex.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Both server URLs must be present. Owner and device ids are compared ordinally, so a
    /// difference in case counts as a different session.
    /// </summary>
    internal static bool IsSameServerOwnerAndDevice(AgentAuthSession left, AgentAuthSession right) => !string.IsNullOrWhiteSpace(left.ServerUrl) && !string.IsNullOrWhiteSpace(right.ServerUrl) && ServerUrlMatches(left.ServerUrl, right.ServerUrl) && string.Equals(left.OwnerUserId, right.OwnerUserId, StringComparison.Ordinal) && string.Equals(left.DeviceId, right.DeviceId, StringComparison.Ordinal);

    internal static async Task RetryPendingSessionWritesAsync(string authSessionPath, AgentAuthSession current, CancellationToken cancellationToken) {
        using var _ = await AcquireAuthRefreshCommitLockAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        var currentFile = TryLoadAuthSession(authSessionPath);
        // When the file already holds a different session, a newer write has replaced it and
        // nothing is retried.
        if (currentFile is not null && !SessionMatchesLoadedSource(currentFile, current)) return;
        AgentSessionPersistence.Shared.RetryCurrent(current, TryWriteCleanupSafeAuthSession, pending => {
            var pendingSession = TryLoadAuthSession(pending);
            // A pending path is retried when its file is absent or still holds this session; an
            // unreadable existing file blocks the retry.
            return pendingSession is null ? !File.Exists(pending) : SessionMatchesLoadedSource(pendingSession, current);
        });
    }

    internal static void ApplyBearerToken(HttpClient httpClient, string accessToken) {
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Bearer",
            accessToken
        );
    }
}

using System.IO;
using System.Text.Json;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

// Bounds the sync-error → recovery/poll → decrypt loop per folder key version. A peer that is
// genuinely gone has no key holder to unwrap the key, so blindly retrying can never make the
// loop terminate. After a bounded number of recovery attempts the folder key version becomes
// terminal, polling stops for it, and it is reported at most once. The state is persisted, so
// a restart neither re-reports nor gets a fresh budget; a changed public-key fingerprint starts
// a new budget.
internal sealed class FolderKeyRecoveryTracker
{
    // Recovery attempts within one key version before the folder is declared stuck. Three turns
    // the unbounded recovery cadence into a bounded loop of three recovery passes, each followed
    // by a jittered cooldown. The count is taken after increment, so the terminal transition
    // happens on the last permitted attempt.
    internal const int MaxAttemptsPerGeneration = 3;

    /// <summary>
    /// Base spacing between recovery passes; the jitter stretches it to between 10 and 15 minutes.
    /// </summary>
    private static readonly TimeSpan RecoveryCooldown = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Polls resume 30 seconds after a recovery pass, independent of the longer recovery cooldown.
    /// </summary>
    private static readonly TimeSpan PollCooldown = TimeSpan.FromSeconds(30);
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private readonly string _statePath;
    private readonly Dictionary<string, FolderRecoveryState> _byFolder = new(StringComparer.Ordinal);

    // Seam for tests: a fixed factor makes the jitter assertions exact while production draws a
    // fresh factor per recovery pass.
    internal Func<double>? JitterFactor { get; set; }

    public FolderKeyRecoveryTracker()
        : this(LauncherRuntimeOptions.GetVellaTorPath("folder-key-recovery.json"))
    {
    }

    internal FolderKeyRecoveryTracker(string statePath)
    {
        _statePath = statePath;
        Load();
    }

    /// <summary>
    /// Counts entries reported once; loaded state counts too, so the figure survives restarts.
    /// </summary>
    public int StuckFolderCount => _byFolder.Count(pair => pair.Value.Reported);

    public int TerminalFolderCount => _byFolder.Count(pair => pair.Value.Terminal);

    public bool ShouldReport(string folderId, int keyVersion, string? currentPublicKeyFingerprint)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return false;
        }

        // Fetching state may reset it when the fingerprint changed, so a new key can be reported
        // again.
        var state = StateFor(folderId, keyVersion, currentPublicKeyFingerprint);
        if (state.Reported)
        {
            return false;
        }

        // Saved immediately so a crash after returning true cannot lead to a second report on the
        // next start.
        state.Reported = true;
        Save();
        return true;
    }

    public void Clear(string folderId, int keyVersion)
    {
        if (!string.IsNullOrWhiteSpace(folderId) && _byFolder.Remove(Key(folderId, keyVersion)))
        {
            Save();
        }
    }

    public bool ShouldAttemptRecovery(string folderId, int keyVersion, string? fingerprint, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return false;
        }

        var state = StateFor(folderId, keyVersion, fingerprint);
        if (state.Terminal)
        {
            return false;
        }

        // The first attempt is never delayed; NextRecoveryUtc only gates attempts that follow one.
        if (state.Attempts > 0 && nowUtc < state.NextRecoveryUtc)
        {
            return false;
        }

        state.Attempts++;
        // With a maximum of 3, attempts 1 and 2 leave the version open and attempt 3 runs but
        // marks it terminal, so no fourth ever starts.
        if (state.Attempts >= MaxAttemptsPerGeneration)
        {
            state.Terminal = true;
        }

        var factor = JitterFactor?.Invoke() ?? Random.Shared.NextDouble();
        // The factor is clamped to 0..1, giving a cooldown of 1.0 to 1.5 times the base; factor
        // 0.4 yields 12 minutes.
        var cooldown = TimeSpan.FromTicks((long)(RecoveryCooldown.Ticks * (1d + 0.5 * Math.Clamp(factor, 0d, 1d))));
        state.NextRecoveryUtc = nowUtc + cooldown;
        state.NextPollUtc = nowUtc + PollCooldown;
        Save();
        return true;
    }

    public bool IsRecoveryTerminal(string folderId, int keyVersion)
    {
        return _byFolder.TryGetValue(Key(folderId, keyVersion), out var state) && state.Terminal;
    }

    public int AttemptCount(string folderId, int keyVersion)
    {
        return _byFolder.TryGetValue(Key(folderId, keyVersion), out var state) ? state.Attempts : 0;
    }

    public bool ShouldAttemptPoll(string folderId, int keyVersion, DateTimeOffset nowUtc)
    {
        // Unknown folders may always poll; a terminal version never polls again until cleared or
        // its fingerprint changes.
        return !_byFolder.TryGetValue(Key(folderId, keyVersion), out var state)
               || (!state.Terminal && nowUtc >= state.NextPollUtc);
    }

    private static string Key(string folderId, int keyVersion)
        => $"{folderId}\u001f{keyVersion}";

    // A different public-key fingerprint for the same key version starts a fresh budget.
    private FolderRecoveryState StateFor(string folderId, int keyVersion, string? fingerprint)
    {
        var key = Key(folderId, keyVersion);
        if (!_byFolder.TryGetValue(key, out var state))
        {
            state = new FolderRecoveryState { Fingerprint = fingerprint ?? string.Empty };
            _byFolder[key] = state;
            return state;
        }

        // Compared case-insensitively, so fingerprints differing only in hex case keep the same
        // budget; a null fingerprint equals an empty one.
        if (!string.Equals(state.Fingerprint, fingerprint ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        {
            state.Fingerprint = fingerprint ?? string.Empty;
            // NextRecoveryUtc is kept but ignored, since with zero attempts the cooldown check is
            // skipped.
            state.Attempts = 0;
            state.Terminal = false;
            state.Reported = false;
        }

        return state;
    }

    private void Load()
    {
        if (string.IsNullOrWhiteSpace(_statePath) || !File.Exists(_statePath))
        {
            return;
        }

        try
        {
            var entries = JsonSerializer.Deserialize<List<PersistedEntry>>(File.ReadAllText(_statePath), ReadOptions);
            if (entries is null)
            {
                return;
            }

            foreach (var entry in entries)
            {
                // Entries without a key are skipped rather than failing the whole load.
                if (string.IsNullOrWhiteSpace(entry.Key))
                {
                    continue;
                }

                _byFolder[entry.Key] = new FolderRecoveryState
                {
                    Fingerprint = entry.Fingerprint ?? string.Empty,
                    Attempts = entry.Attempts,
                    Terminal = entry.Terminal,
                    Reported = entry.Reported,
                    NextRecoveryUtc = entry.NextRecoveryUtc,
                    NextPollUtc = entry.NextPollUtc,
                };
            }
        }
        catch (Exception ex)
        {
            // Any read or parse failure leaves the map empty, which grants every folder a fresh
            // budget.
            DiagLog.Warn("E2E", "folder-key recovery state could not be read (" + ex.GetType().Name + "); starting fresh");
        }
    }

    // Written to a temporary file and moved into place, so a crash never leaves a torn file.
    private void Save()
    {
        if (string.IsNullOrWhiteSpace(_statePath))
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(_statePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var entries = _byFolder
                .Select(kv => new PersistedEntry(
                    kv.Key,
                    kv.Value.Fingerprint,
                    kv.Value.Attempts,
                    kv.Value.Terminal,
                    kv.Value.Reported,
                    kv.Value.NextRecoveryUtc,
                    kv.Value.NextPollUtc))
                .ToList();
            var tempPath = $"{_statePath}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(tempPath, JsonSerializer.Serialize(entries, WriteOptions));
                // Overwrite is allowed so the move replaces the previous state file in one step.
                File.Move(tempPath, _statePath, true);
            }
            catch
            {
                try
                {
                    // Cleanup failure is ignored so that the original write or move error is the
                    // one rethrown and logged.
                    File.Delete(tempPath);
                }
                catch
                {
                }

                throw;
            }
        }
        catch (Exception ex)
        {
            // A failed save leaves the in-memory state intact; only persistence across restart is
            // lost.
            DiagLog.Warn("E2E", "folder-key recovery state could not be saved (" + ex.GetType().Name + "); the budget is process-scoped this run");
        }
    }

    private sealed class FolderRecoveryState
    {
        internal int Attempts;
        internal bool Terminal;
        internal DateTimeOffset NextRecoveryUtc;
        internal DateTimeOffset NextPollUtc;
        internal bool Reported;
        internal string Fingerprint = string.Empty;
    }

    private sealed record PersistedEntry(
        string Key,
        string Fingerprint,
        int Attempts,
        bool Terminal,
        bool Reported,
        DateTimeOffset NextRecoveryUtc,
        DateTimeOffset NextPollUtc);
}

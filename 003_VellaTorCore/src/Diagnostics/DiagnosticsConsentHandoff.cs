/*
 * Hands a diagnostics on/off choice from a launcher process to the sidecar agents it spawned,
 * through a JSON consent record in the profile directory. The launcher writes the record under a
 * named mutex and stamps each changed value with a rising generation number. Agents find the file
 * and its owner through three environment variables and read it under the same mutex. An agent
 * trusts a record only if its owner process is still alive, the record matches that owner, and its
 * generation is not lower than any generation the agent has already seen. A one-shot timer polls
 * the record again and again and raises an event when the snapshot changes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Paths;
using VellaTor.Core.Startup;

namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Publishes exact-owner local diagnostics consent for already-spawned isolated sidecars.
/// Launcher generations are monotonic; the agent adopts only a valid generation not lower than the highest seen.
/// Denial may also be discovered synchronously when a task-handler boundary is entered.
/// </summary>
public static class DiagnosticsConsentHandoff
{
    /// <summary>
    /// An agent counts as configured when any of these three variables is present, even if it is
    /// empty; a valid owner also needs a non-blank path and positive numbers.
    /// </summary>
    public const string ConfiguredPathVariable = "VELLATOR_DIAGNOSTICS_CONSENT_PATH";
    public const string LauncherPidVariable = "VELLATOR_LAUNCHER_PID";
    public const string LauncherStartedAtVariable = "VELLATOR_LAUNCHER_STARTED_AT_UTC_TICKS";

    /// <summary>
    /// Records with any other version are treated as unreadable.
    /// </summary>
    private const int RecordVersion = 1;
    /// <summary>
    /// Guards every static field except the two that are read and written with Interlocked.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly TimeSpan MutexWait = TimeSpan.FromSeconds(2);
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Launcher-side state: the owner identity plus the startup, resolved and explicit consent
    /// values that TryApplyLoadedLauncherPreference chooses between.
    /// </summary>
    private static LauncherOwner? _launcherOwner;
    private static bool _launcherStartupConsentEnabled = true;
    private static bool _agentConfigurationLoaded;
    private static AgentOwner? _agentOwner;
    private static bool _agentConfigured;
    private static bool _launcherContextInitialized;
    private static bool _launcherResolvedConsent;
    private static bool _launcherPreferenceResolved;
    private static bool _launcherHasExplicitConsentChoice;
    private static bool _launcherExplicitConsentChoice;
    /// <summary>
    /// Highest generation this launcher has written; InitializeLauncher does not reset it, so
    /// generations keep rising across re-initialization.
    /// </summary>
    private static long _launcherIssuedGeneration;
    /// <summary>
    /// Agent-side floor for accepted generations, advanced by the compare-and-swap loop in
    /// TryObserveGeneration.
    /// </summary>
    private static long _agentHighestGeneration;
    private static DiagnosticsConsentSnapshot? _lastObservedAgentConsent;
    private static Timer? _agentConsentMonitor;
    /// <summary>
    /// Counts record reads attempted under the mutex; it is exposed only through
    /// DispatchPermitReadsForTest.
    /// </summary>
    private static long _dispatchPermitReads;

    /// <summary>
    /// Raised from the poll timer outside Gate with the new snapshot whenever it differs from the
    /// previous one.
    /// </summary>
    internal static event Action<DiagnosticsConsentSnapshot>? AgentConsentChanged;

    public static string? LauncherConsentPath
    {
        get { lock (Gate) { return _launcherOwner?.Path; } }
    }

    public static bool LauncherStartupConsentEnabled
    {
        get
        {
            // Before InitializeLauncher runs this reports true, so processes that are not the
            // launcher are never blocked by it.
            lock (Gate) return !_launcherContextInitialized || _launcherStartupConsentEnabled;
        }
    }

    /// <summary>Owns diagnostics authority independently of the optional consent record.</summary>
    public static bool LauncherContextInitialized
    {
        get
        {
            lock (Gate) return _launcherContextInitialized;
        }
    }

    /// <summary>
    /// Returns whether the first record was written; on any failure the context stays initialized
    /// with no owner, so later writes return false.
    /// </summary>
    public static bool InitializeLauncher(string profileDirectory, bool enabled)
    {
        lock (Gate)
        {
            // The reset happens before any I/O, so a failed start cannot leave stale preferences
            // or an old owner path behind.
            _launcherContextInitialized = true;
            _launcherStartupConsentEnabled = enabled;
            _launcherPreferenceResolved = false;
            _launcherResolvedConsent = false;
            _launcherHasExplicitConsentChoice = false;
            _launcherExplicitConsentChoice = false;
            _launcherOwner = null;
        }
        // Diagnostics authority does not depend on the optional consent snapshot.
        // If this file cannot be staged, children remain isolated but diagnostics stays off.
        if (string.IsNullOrWhiteSpace(profileDirectory)) return false;

        LauncherOwner owner;
        try
        {
            using var self = Process.GetCurrentProcess();
            var pid = Environment.ProcessId;
            var started = ProcessStartStamp.UtcTicks(self);
            // Process id and start stamp make the file name unique to this process instance and
            // give agents the identity they must match.
            var fileName = $"launcher-{pid}-{started}.json";
            owner = new LauncherOwner(Path.GetFullPath(Path.Combine(profileDirectory, fileName)), pid, started);
        }
        catch
        {
            return false;
        }

        lock (Gate)
        {
            _launcherOwner = owner;
            return TryWriteLauncherConsent(owner, enabled);
        }
    }

    public static bool TrySetLauncherConsent(bool enabled)
    {
        lock (Gate)
        {
            var owner = _launcherOwner;
            if (owner is null || !TryWriteLauncherConsent(owner, enabled)) return false;
            _launcherPreferenceResolved = true;
            _launcherResolvedConsent = enabled;
            _launcherHasExplicitConsentChoice = true;
            _launcherExplicitConsentChoice = enabled;
            return true;
        }
    }

    /// <summary>Applies the loaded opt-in exactly once in the launcher and exposes it to retries.</summary>
    public static bool TryApplyLoadedLauncherPreference(bool requested, out bool effective)
    {
        lock (Gate)
        {
            if (!_launcherContextInitialized)
            {
                effective = requested;
                return true;
            }
            // Precedence is explicit choice, then an earlier resolution, then the request gated by
            // the startup flag; for example, with no explicit choice, requested true and startup
            // false give false.
            effective = _launcherHasExplicitConsentChoice ? _launcherExplicitConsentChoice
                : _launcherPreferenceResolved ? _launcherResolvedConsent : requested && _launcherStartupConsentEnabled;
            var owner = _launcherOwner;
            // A failed write resolves consent to off, and the explicit choice is cleared, so a
            // retry cannot bring back an unsaved opt-in.
            if (owner is null || !TryWriteLauncherConsent(owner, effective))
            {
                effective = false;
                _launcherPreferenceResolved = true;
                _launcherResolvedConsent = false;
                _launcherHasExplicitConsentChoice = false;
                _launcherExplicitConsentChoice = false;
                return false;
            }
            // An explicit choice is kept in its own fields, so the resolved value is recorded only
            // when no explicit choice exists.
            if (!_launcherHasExplicitConsentChoice)
            {
                _launcherPreferenceResolved = true;
                _launcherResolvedConsent = effective;
            }
            return true;
        }
    }

    /// <summary>
    /// Serializes all launcher-owned mutations of the path named by its private handoff environment.
    /// The atomic file replacement remains lock-free for agents; only this co-owner validates and
    /// monotonically increments the shared generation under the same exact-owner mutex.
    /// </summary>
    private static bool TryWriteLauncherConsent(LauncherOwner owner, bool enabled)
    {
        Mutex? mutex = null;
        var locked = false;
        try
        {
            // Agents derive the same mutex name from the same full path, so readers and this
            // writer exclude each other across processes.
            mutex = new Mutex(false, MutexName(owner.Path));
            locked = TryWait(mutex);
            if (!locked) return false;

            // The owner-alive check is skipped because the launcher itself is the owner.
            var current = TryReadRecord(owner.Path, owner.ProcessId, owner.StartedAtUtcTicks, checkOwnerAlive: false);
            // Example: file generation 3 (enabled) and issued 3; writing enabled again keeps 3,
            // while writing disabled gives 4, so agents see a bump only when the value changes.
            var floor = Math.Max(current?.Generation ?? 0, _launcherIssuedGeneration);
            var next = current is not null && current.Enabled == enabled && current.Generation >= floor
                ? current.Generation : checked(floor + 1);
            var updated = new ConsentRecord(
                RecordVersion, owner.ProcessId, owner.StartedAtUtcTicks, next, enabled);
            if (!FolderSessionPathSafety.TryWriteAtomicFile(
                owner.Path, JsonSerializer.Serialize(updated, JsonOptions))) return false;
            // The issued floor rises only after the atomic write succeeds.
            _launcherIssuedGeneration = Math.Max(_launcherIssuedGeneration, next);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // The mutex is released only if it was acquired; disposing it alone closes the handle.
            if (locked) { try { mutex?.ReleaseMutex(); } catch { /* ignore */ } }
            mutex?.Dispose();
        }
    }

    internal static DiagnosticsConsentSnapshot ConfigureAgentFromEnvironment()
    {
        lock (Gate)
        {
            if (!_agentConfigurationLoaded)
            {
                var rawPath = Environment.GetEnvironmentVariable(ConfiguredPathVariable);
                var rawPid = Environment.GetEnvironmentVariable(LauncherPidVariable);
                var rawStarted = Environment.GetEnvironmentVariable(LauncherStartedAtVariable);
                // Presence of a variable, not validity, marks the agent as configured, so a
                // malformed handoff gives a configured agent with no owner, which reads as denied.
                _agentConfigured = rawPath is not null || rawPid is not null || rawStarted is not null;
                // NumberStyles.None rejects signs, whitespace and separators, so values such as "
                // 12" or "-1" fail.
                if (_agentConfigured
                    && !string.IsNullOrWhiteSpace(rawPath)
                    && int.TryParse(rawPid, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) && pid > 0
                    && long.TryParse(rawStarted, NumberStyles.None, CultureInfo.InvariantCulture, out var started) && started > 0)
                {
                    try { _agentOwner = new AgentOwner(Path.GetFullPath(rawPath!), pid, started); }
                    catch { _agentOwner = null; }
                }
                // Set even when parsing fails, so the environment is read only once per process.
                _agentConfigurationLoaded = true;
            }
        }
        return GetCurrentAgentConsent();
    }

    internal static void StartAgentConsentMonitoring()
    {
        ConfigureAgentFromEnvironment();
        lock (Gate)
        {
            // Unconfigured agents get no monitor, and a second call never starts a second timer.
            if (!_agentConfigured || _agentConsentMonitor is not null) return;
            _lastObservedAgentConsent = GetCurrentAgentConsent();
            // The timer fires once; PollAgentConsent re-arms it, so polls never overlap.
            _agentConsentMonitor = new Timer(_ => PollAgentConsent(), null,
                AgentConsentPollDelay(_lastObservedAgentConsent.Value), Timeout.InfiniteTimeSpan);
        }
    }

    internal static DiagnosticsConsentSnapshot GetCurrentAgentConsent()
    {
        AgentOwner? owner;
        bool configured;
        lock (Gate)
        {
            if (!_agentConfigurationLoaded)
            {
                var rawPath = Environment.GetEnvironmentVariable(ConfiguredPathVariable);
                var rawPid = Environment.GetEnvironmentVariable(LauncherPidVariable);
                var rawStarted = Environment.GetEnvironmentVariable(LauncherStartedAtVariable);
                _agentConfigured = rawPath is not null || rawPid is not null || rawStarted is not null;
                if (_agentConfigured
                    && !string.IsNullOrWhiteSpace(rawPath)
                    && int.TryParse(rawPid, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) && pid > 0
                    && long.TryParse(rawStarted, NumberStyles.None, CultureInfo.InvariantCulture, out var started) && started > 0)
                {
                    try { _agentOwner = new AgentOwner(Path.GetFullPath(rawPath!), pid, started); }
                    catch { _agentOwner = null; }
                }
                _agentConfigurationLoaded = true;
            }
            configured = _agentConfigured;
            owner = _agentOwner;
        }
        // Not configured gives enabled with generation 0; configured without a valid owner gives
        // denied.
        if (!configured) return new(false, true, 0);
        if (owner is null) return new(true, false, 0);
        // The permit is disposed as soon as the snapshot is built, so it is not held past this
        // call.
        using var permit = TryAcquireAgentDispatch(owner);
        return new(true, permit.Allowed, permit.Generation);
    }

    /// <summary>
    /// Reuses the last monitored snapshot while the monitor is running.
    /// Snapshot-only consumers keep synchronous current reads.
    /// </summary>
    internal static DiagnosticsConsentSnapshot GetAdmissionAgentConsent()
    {
        lock (Gate)
        {
            // While the monitor runs, admission reuses the polled snapshot and skips the mutex and
            // the file read; otherwise it reads the record synchronously.
            if (_agentConsentMonitor is not null && _lastObservedAgentConsent is { } observed)
                return observed;
        }
        return GetCurrentAgentConsent();
    }

    internal static long DispatchPermitReadsForTest => Interlocked.Read(ref _dispatchPermitReads);

    internal static DiagnosticsConsentDispatchPermit TryAcquireAgentDispatch()
    {
        AgentOwner? owner;
        bool configured;
        lock (Gate)
        {
            if (!_agentConfigurationLoaded)
            {
                var rawPath = Environment.GetEnvironmentVariable(ConfiguredPathVariable);
                var rawPid = Environment.GetEnvironmentVariable(LauncherPidVariable);
                var rawStarted = Environment.GetEnvironmentVariable(LauncherStartedAtVariable);
                _agentConfigured = rawPath is not null || rawPid is not null || rawStarted is not null;
                if (_agentConfigured
                    && !string.IsNullOrWhiteSpace(rawPath)
                    && int.TryParse(rawPid, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) && pid > 0
                    && long.TryParse(rawStarted, NumberStyles.None, CultureInfo.InvariantCulture, out var started) && started > 0)
                {
                    try { _agentOwner = new AgentOwner(Path.GetFullPath(rawPath!), pid, started); }
                    catch { _agentOwner = null; }
                }
                _agentConfigurationLoaded = true;
            }
            configured = _agentConfigured;
            owner = _agentOwner;
        }
        if (!configured) return new DiagnosticsConsentDispatchPermit(false, true, 0, null);
        if (owner is null) return new DiagnosticsConsentDispatchPermit(true, false, 0, null);
        return TryAcquireAgentDispatch(owner);
    }

    /// <summary>
    /// On success the permit keeps the acquired mutex; every failure path returns a denied permit
    /// with no mutex.
    /// </summary>
    private static DiagnosticsConsentDispatchPermit TryAcquireAgentDispatch(AgentOwner owner)
    {
        Mutex? mutex = null;
        try
        {
            mutex = new Mutex(false, MutexName(owner.Path));
            // A two-second timeout counts as denial rather than an error.
            if (!TryWait(mutex))
            {
                mutex.Dispose();
                return new DiagnosticsConsentDispatchPermit(true, false, 0, null);
            }
            Interlocked.Increment(ref _dispatchPermitReads);
            var record = TryReadRecord(owner.Path, owner.ProcessId, owner.StartedAtUtcTicks, checkOwnerAlive: true);
            // A record whose generation is older than one already seen is dropped, so a replaced
            // file cannot roll consent back.
            if (record is not null && !TryObserveGeneration(record.Generation)) record = null;
            return new DiagnosticsConsentDispatchPermit(
                true, record?.Enabled ?? false, record?.Generation ?? 0, mutex);
        }
        catch
        {
            try { mutex?.Dispose(); } catch { /* ignore */ }
            return new DiagnosticsConsentDispatchPermit(true, false, 0, null);
        }
    }

    private static bool TryObserveGeneration(long generation)
    {
        while (true)
        {
            // Example: with highest 5, generation 4 is rejected, 5 is accepted unchanged, and 6 is
            // stored by compare-and-swap; if another thread stores a value first, the loop runs
            // again against it.
            var highest = Interlocked.Read(ref _agentHighestGeneration);
            if (generation < highest) return false;
            if (generation == highest) return true;
            if (Interlocked.CompareExchange(ref _agentHighestGeneration, generation, highest) == highest) return true;
        }
    }

    private static void PollAgentConsent()
    {
        // One second is the fallback delay if the poll throws before a new delay is computed.
        var pollDelay = TimeSpan.FromSeconds(1);
        try
        {
            var current = GetCurrentAgentConsent();
            pollDelay = AgentConsentPollDelay(current);
            Action<DiagnosticsConsentSnapshot>? changed = null;
            lock (Gate)
            {
                // Snapshot equality decides whether to notify, so an unchanged poll raises no
                // event.
                if (_lastObservedAgentConsent != current)
                {
                    _lastObservedAgentConsent = current;
                    changed = AgentConsentChanged;
                }
            }
            // UI receives the lifecycle fact, never a permission to start capture work.
            // Launch/close handlers re-enter DiagnosticsConsentService and re-check gates.
            try { changed?.Invoke(current); } catch { /* consent UI must stay best-effort */ }
        }
        catch
        {
            // A failed poll keeps the previous snapshot until the next poll.
        }
        finally
        {
            lock (Gate)
            {
                // Re-arming under Gate keeps it in step with StartAgentConsentMonitoring creating
                // the timer.
                try { _agentConsentMonitor?.Change(pollDelay, Timeout.InfiniteTimeSpan); }
                catch (ObjectDisposedException) { /* process-lifetime disposal race */ }
            }
        }
    }

    /// <summary>
    /// Polling is faster while consent is on, so a revocation is seen within about 200 ms.
    /// </summary>
    private static TimeSpan AgentConsentPollDelay(DiagnosticsConsentSnapshot snapshot)
        => TimeSpan.FromMilliseconds(snapshot.Enabled ? 200 : 1000);

    private static ConsentRecord? TryReadRecord(string path, int expectedPid, long expectedStartedAtUtcTicks, bool checkOwnerAlive)
    {
        try
        {
            if (!FolderSessionPathSafety.TryReadTextFile(path, out var json)) return null;
            var record = JsonSerializer.Deserialize<ConsentRecord>(json, JsonOptions);
            // Generation 0 and any owner mismatch are rejected, so a file left by another launcher
            // instance is ignored even at the expected path.
            if (record is null || record.Version != RecordVersion || record.Generation < 1
                || record.OwnerProcessId != expectedPid || record.OwnerStartedAtUtcTicks != expectedStartedAtUtcTicks) return null;
            // Only agents check that the owner is alive; a record whose launcher has exited counts
            // as missing.
            if (checkOwnerAlive && !IsOwnerAlive(expectedPid, expectedStartedAtUtcTicks)) return null;
            return record;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsOwnerAlive(int pid, long startedAtUtcTicks)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // Comparing the start stamp rejects a different process that reuses the same process
            // id.
            return !process.HasExited && ProcessStartStamp.UtcTicks(process) == startedAtUtcTicks;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryWait(Mutex mutex)
    {
        try { return mutex.WaitOne(MutexWait); }
        catch (AbandonedMutexException) { return true; }
        catch { return false; }
    }

    private static string MutexName(string path)
    {
        // The hex SHA-256 digest holds only letters and digits, so path separators never reach the
        // mutex name, and equal full paths give equal names.
        var normalized = Path.GetFullPath(path);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        return "VellaTor.DiagnosticsConsent." + hash;
    }

    private sealed record LauncherOwner(string Path, int ProcessId, long StartedAtUtcTicks);
    private sealed record AgentOwner(string Path, int ProcessId, long StartedAtUtcTicks);
    /// <summary>
    /// Serialized with camel-case property names; both owner fields must match the expected
    /// identity for the record to be used.
    /// </summary>
    private sealed record ConsentRecord(int Version, int OwnerProcessId, long OwnerStartedAtUtcTicks, long Generation, bool Enabled);
}

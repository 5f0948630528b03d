/*
 * Caps the number and total bytes of concurrent upload reservations for one device. Each
 * reservation is a lease file in a directory shared by local Agent processes, and the directory is
 * read and changed only while holding two exclusive file locks, identity gate first and ledger
 * gate second. Acquisition, probing, heartbeats and deletion each confirm the ledger identity in
 * the gate file and the marker before and after touching leases. InitializeAfterQuiescence writes
 * that identity once a caller's process census, built by the helpers here from /proc, sysctl or ps
 * data, finds no peer Agent. Static sets track this process's leases so draining can close
 * admission and await their cleanup.
 */
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Startup;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Bounds the number and total size of concurrent upload reservations for one device through a lease
/// ledger shared by local Agent processes. Stale leases are removed from the ledger.
/// </summary>
internal sealed class DeviceUploadBudget
{
    /// <summary>
    /// Both limits are at least 1, as the constructor enforces; TryAcquire compares the live leases
    /// against them.
    /// </summary>
    private readonly int _maxRequests;
    private readonly long _maxBytes;
    private readonly string _directory;
    private readonly string _lockPath;
    private readonly string _identityLockPath;
    private readonly string _markerPath;
    /// <summary>
    /// Caches the first identity this instance verified. EnsureLedgerIdentity rejects any later
    /// different identity, so one instance never carries on across a re-bootstrap of the ledger.
    /// </summary>
    private string? _ledgerId;
    /// <summary>
    /// Guards the three process-wide collections and flags below. It also serializes the
    /// read-decide-publish steps of TryAcquire and the probe inside this process.
    /// </summary>
    private static readonly object OwnedCleanupGate = new();
    /// <summary>
    /// Leases this process has created and not yet finished deleting; WaitForOwnedLeaseCleanupAsync
    /// awaits their CleanupCompletion tasks.
    /// </summary>
    private static readonly HashSet<Lease> OwnedCleanup = [];
    /// <summary>
    /// Lease paths written by TryAcquire but not yet wrapped in a Lease object, keyed by path. The
    /// Lease constructor takes over the entry, so a reservation stays awaited in the gap between
    /// file publication and wrapper creation.
    /// </summary>
    private static readonly Dictionary<string, TaskCompletionSource<bool>> OwnedPublications =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Is 1 while the ledger is reported unavailable and 0 otherwise. It is swapped with
    /// Interlocked so the notice and the release callback each fire once per transition.
    /// </summary>
    private int _unavailableNoticed;
    /// <summary>
    /// Only StopOwnedReservationAdmission sets this, and nothing here clears it, so every later
    /// acquisition or probe in this process fails.
    /// </summary>
    private static bool _ownedAdmissionClosed;

    public DeviceUploadBudget(int maxRequests, long maxBytes) : this(maxRequests, maxBytes, DefaultDirectory()) { }

    /// <summary>
    /// Replaceable delegates. CaptureLinuxOwnership supplies the ownership line written into Linux
    /// leases, and a null result blocks publication; ObserveLinuxOwnership decides on Linux whether
    /// a lease owner is gone.
    /// </summary>
    internal Func<string?> CaptureLinuxOwnership { get; set; } = LinuxProcessOwnership.CaptureCurrent;
    internal Func<int, string, LinuxProcessOwnershipLiveness> ObserveLinuxOwnership { get; set; } =
        LinuxProcessOwnership.Observe;

    internal DeviceUploadBudget(int maxRequests, long maxBytes, string directory)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxRequests, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 1);
        _maxRequests = maxRequests;
        _maxBytes = maxBytes;
        // The directory is made absolute once, so later working-directory changes cannot move the
        // ledger.
        _directory = Path.GetFullPath(directory);
        _lockPath = Path.Combine(_directory, "ledger.lock");
        // The identity lock is a sibling file named after the directory rather than a file inside
        // it. InitializeAfterQuiescence therefore creates and locks it before the ledger directory
        // itself exists.
        _identityLockPath = _directory + ".identity.lock";
        _markerPath = Path.Combine(_directory, "ledger.id");
    }

    private static string DefaultDirectory() => UploadLedgerLocation.Directory();

    public async ValueTask<Lease> AcquireAsync(long requestedBytes, CancellationToken cancellationToken)
    {
        // Zero or negative sizes are raised to 1 byte, so every lease reserves some capacity and
        // passes the bytes > 0 check in ReadLease. A request above the whole budget could never
        // fit, so it fails at once instead of looping.
        requestedBytes = Math.Max(1, requestedBytes);
        if (requestedBytes > _maxBytes)
            throw new ArgumentOutOfRangeException(
                nameof(requestedBytes), "The requested device payload exceeds the device budget.");
        long? unavailableSince = null;
        // Polls every 25 ms. A null from TryAcquire means the ledger is reachable but full, so the
        // wait continues until capacity frees or the token is cancelled; only I/O failures count
        // toward the two-second unavailability limit.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var lease = TryAcquire(requestedBytes);
                // Any successful pass over the ledger, even one that found no room, resets the
                // failure timer and clears a latched unavailable state.
                unavailableSince = null;
                ClearUnavailable();
                // TryAcquire has just verified the identity, so _ledgerId is already set here.
                if (lease != null) return new Lease(this, lease, _ledgerId!);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ThrowIfCoordinationUnavailable(ex, ref unavailableSince);
            }
            await Task.Delay(TimeSpan.FromMilliseconds(25), cancellationToken);
        }
    }

    /// <summary>
    /// Confirms the ledger accepts a lease write and that every existing lease parses, retrying on
    /// I/O errors under the same rules as AcquireAsync. Nothing stays reserved afterwards.
    /// </summary>
    internal async ValueTask EnsureAvailableForStreamingAsync(CancellationToken cancellationToken)
    {
        long? unavailableSince = null;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                ProbeLeaseWriteCore(validateReservations: true);
                ClearUnavailable();
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ThrowIfCoordinationUnavailable(ex, ref unavailableSince);
            }
            await Task.Delay(TimeSpan.FromMilliseconds(25), cancellationToken);
        }
    }

    // A missing or inaccessible ledger fails at once; other failures only after a bounded wait.
    private void ThrowIfCoordinationUnavailable(Exception ex, ref long? unavailableSince)
    {
        // The timer starts at the first failure of a run and persists through the ref parameter.
        // For example, failures at 0 ms, 25 ms and so on keep retrying until one is seen at or
        // after 2 s; that one latches the notice and throws.
        var started = unavailableSince ?? Stopwatch.GetTimestamp();
        unavailableSince = started;
        if (ex is DirectoryNotFoundException or UnauthorizedAccessException
            || Stopwatch.GetElapsedTime(unavailableSince.Value) >= TimeSpan.FromSeconds(2))
        {
            LatchUnavailable();
            throw new DeviceUploadCoordinationException(ex);
        }
    }

    internal Action? CoordinationReleased { get; set; }
    /// <summary>
    /// Runs the release callback only on a 1-to-0 transition, so repeated successes do not notify
    /// again. Callback failures are recorded and swallowed, so a successful acquisition still
    /// returns its lease.
    /// </summary>
    private void ClearUnavailable()
    {
        if (Interlocked.Exchange(ref _unavailableNoticed, 0) != 1) return;
        try { CoordinationReleased?.Invoke(); }
        catch (Exception ex) { Telemetry.CaptureError("Re-sending the folder status after the upload hold cleared failed", ex); }
    }

    private void LatchUnavailable()
    {
        // The notice is sent only on the 0-to-1 transition, so once per outage.
        if (Interlocked.Exchange(ref _unavailableNoticed, 1) == 0)
            Telemetry.CaptureNotice(
                "The local upload reservation ledger is unavailable; uploads remain queued. Restore the ledger or stop all folder agents before repairing it.",
                "agent-upload-budget", ["device-upload-coordination-unavailable"]);
    }

    /// <summary>
    /// True from the first terminal ledger failure until the next successful pass over the ledger.
    /// </summary>
    internal bool CoordinationHeld => Volatile.Read(ref _unavailableNoticed) == 1;

    private string? TryAcquire(long requestedBytes)
    {
        // The lock order is identity gate, then ledger gate, as on every other path here.
        // FileMode.Open makes an uninitialized ledger fail here instead of creating the gate file.
        using var identityGate = new FileStream(
            _identityLockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        var identity = EnsureLedgerIdentity(identityGate);
        using var gate = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // The identity is read again after the ledger lock is granted, because it could have
        // changed while this call waited for that lock.
        EnsureLedgerIdentity(identityGate, identity);

        lock (OwnedCleanupGate)
        {
        EnsureOwnedAdmissionOpen();
        // Serialize the complete read-decide-publish ledger transition, including stale-lease cleanup and publication.
        var contents = CreateLeaseContents(requestedBytes);

        // ReadLease may delete a malformed lease whose owner is dead and returns null for a file
        // that vanished. For any other unreadable lease it throws, which aborts this attempt.
        var leases = Directory.EnumerateFiles(_directory, "*.lease")
            .Select(ReadLease)
            .Where(static lease => lease != null)
            .Select(static lease => lease!.Value)
            .ToList();
        // Stale leases are deleted before counting, so a crashed owner's reservation stops
        // consuming capacity.
        foreach (var lease in leases.Where(IsStale).ToList())
        {
            File.Delete(lease.Path);
            leases.Remove(lease);
        }

        // The new lease fits only if the count stays within _maxRequests and the byte sum within
        // _maxBytes. Example with _maxBytes 100 and a request of 30: remaining starts at 70, and
        // existing leases of 40 and 25 leave 30, then 5, so the lease is published. Existing
        // leases of 40 and 35 fail at 35 > 30, and null is returned.
        if (leases.Count >= _maxRequests) return null;
        var remainingBytes = _maxBytes - requestedBytes;
        foreach (var existing in leases)
        {
            if (existing.Bytes > remainingBytes) return null;
            remainingBytes -= existing.Bytes;
        }

        // The file name starts with the process id and a dash, which MalformedLeaseOwnerIsDead
        // uses to find the owner of an unparseable lease. The GUID keeps names unique within one
        // process.
        var path = Path.Combine(_directory, Environment.ProcessId + "-" + Guid.NewGuid().ToString("N") + ".lease");
        WriteLeaseAtomically(path, contents);
        // The path is registered before the final identity check, so WaitForOwnedLeaseCleanupAsync
        // sees the published file even if the caller never receives it.
        OwnedPublications.Add(
            path, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
        // If the identity changed during publication, the new lease is retired through a Lease
        // object so the file and its pending registration are cleaned up; the failure still
        // propagates.
        try { EnsureLedgerIdentity(identityGate, identity); }
        catch
        {
            new Lease(this, path, identity).Dispose();
            throw;
        }
        return path;
        }
    }

    /// <summary>
    /// Returns the normalized identity from the gate file after checking that it equals the marker
    /// file, the cached _ledgerId and, when given, expectedId. An empty gate means bootstrap never
    /// ran, and a missing or malformed marker raises an exception from ReadLedgerIdentity.
    /// </summary>
    private string EnsureLedgerIdentity(FileStream gate, string? expectedId = null)
    {
        if (gate.Length == 0) throw new DeviceUploadLedgerNotBootstrappedException();
        var identity = ReadLedgerIdentity(gate);
        if ((_ledgerId != null && _ledgerId != identity)
            || (expectedId != null && expectedId != identity)
            || ReadLedgerIdentity(_markerPath) != identity)
            throw new DeviceUploadLedgerInconsistentException("The local upload reservation ledger identity changed.");
        _ledgerId ??= identity;
        return identity;
    }

    // Under the identity and ledger locks, create the ledger's identity once no peer Agent remains. The callback
    // learns whether an inconsistent ledger is being recovered; the result reports that recovery.
    internal bool InitializeAfterQuiescence(Func<bool> isQuiesced, Action? onIdentityContention = null)
    {
        ArgumentNullException.ThrowIfNull(isQuiesced);
        // This single-argument form ignores whether an inconsistent ledger is being recovered.
        return InitializeAfterQuiescence(_ => isQuiesced(), onIdentityContention);
    }

    internal bool InitializeAfterQuiescence(Func<bool, bool> isQuiesced, Action? onIdentityContention = null)
    {
        ArgumentNullException.ThrowIfNull(isQuiesced);
        // Creates the parent of both the identity lock and the ledger directory before the gate is
        // opened with OpenOrCreate.
        Directory.CreateDirectory(Path.GetDirectoryName(_identityLockPath)!);
        using var identityGate = OpenBootstrapIdentityGate(_identityLockPath, onIdentityContention);
        var recoverInconsistency = false;
        // A non-empty gate that matches the marker means the ledger is already initialized, and
        // nothing is written. A mismatched gate or a missing marker switches to recovery instead
        // of failing.
        if (identityGate.Length != 0)
        {
            try
            {
                EnsureLedgerIdentity(identityGate);
                return false;
            }
            catch (IOException ex) when (IsInconsistentLedger(ex))
            {
                recoverInconsistency = true;
            }
        }
        // Quiescence is checked before the ledger lock is taken and again after it, so a peer that
        // started while this call waited for the lock still blocks bootstrap.
        if (!isQuiesced(recoverInconsistency))
            throw new DeviceUploadBootstrapPeersException(recoverInconsistency
                ? "Other Agent processes may still use the inconsistent upload ledger."
                : "Other Agent processes may still own upload reservations.");

        Directory.CreateDirectory(_directory);
        using var ledgerGate = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (!isQuiesced(recoverInconsistency))
            throw new DeviceUploadBootstrapPeersException("Other Agent processes appeared during upload ledger bootstrap.");
        // Leases from dead owners are tolerated, but any live lease means a peer still holds
        // capacity. ReadLease also deletes a malformed lease whose owner is proven gone.
        foreach (var lease in Directory.EnumerateFiles(_directory, "*.lease"))
        {
            var owner = ReadLease(lease);
            if (owner != null && !IsStale(owner.Value))
                throw new IOException("A live upload reservation prevents ledger bootstrap.");
        }
        string? existingIdentityCandidate = null;
        // During recovery the old marker is never reused, so a fresh identity is generated and any
        // Lease holding the old identity fails its checks.
        if (!recoverInconsistency && File.Exists(_markerPath))
        {
            // An unreadable marker is replaced by a new identity.
            try { existingIdentityCandidate = ReadLedgerIdentity(_markerPath); }
            catch (DeviceUploadLedgerInconsistentException)
            {
            }
        }
        // The marker is written before the gate. If the two writes are interrupted, the gate stays
        // empty or mismatched, and the next bootstrap handles it as first setup or as recovery.
        var identity = existingIdentityCandidate ?? Guid.NewGuid().ToString("N");
        // The identity gate holds the same identity as the marker.
        if (existingIdentityCandidate == null) WriteLedgerIdentityAtomically(_markerPath, identity);
        // The gate file itself stores the identity as 32 hex digits and a newline, the 33-byte
        // form ReadLedgerIdentity requires. SetLength drops any longer earlier content.
        var trailer = Encoding.ASCII.GetBytes(identity + "\n");
        identityGate.Position = 0;
        identityGate.Write(trailer.AsSpan());
        identityGate.SetLength(trailer.Length);
        identityGate.Flush(flushToDisk: true);
        // Verifies the gate against the marker once more and caches the identity in _ledgerId.
        EnsureLedgerIdentity(identityGate, identity);
        return recoverInconsistency;
    }

    /// <summary>
    /// A missing marker file or directory counts as an inconsistent ledger to be recovered, not as
    /// a transient error.
    /// </summary>
    private static bool IsInconsistentLedger(IOException ex) =>
        ex is DeviceUploadLedgerInconsistentException or FileNotFoundException or DirectoryNotFoundException;

    internal string DirectoryPath => _directory;
    /// <summary>
    /// Runs the action while holding both gates, so no acquisition, heartbeat or deletion can
    /// proceed meanwhile. The action receives a function that reports the identity at the moment it
    /// is called, or "uninitialized" for an empty gate.
    /// </summary>
    internal T WithManagedLaunchGate<T>(Func<Func<string>, T> action)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_identityLockPath)!);
        using var identityGate = new FileStream(_identityLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        Directory.CreateDirectory(_directory);
        using var ledgerGate = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        return action(() => identityGate.Length == 0 ? "uninitialized" : EnsureLedgerIdentity(identityGate));
    }

    // Managed drain is asynchronous and can race with process exit, so lease cleanup awaits these tasks.
    internal static void StopOwnedReservationAdmission()
    {
        // The flag is set under the same lock that TryAcquire and the probe hold, so once this
        // returns, this process publishes no new lease.
        lock (OwnedCleanupGate) _ownedAdmissionClosed = true;
    }

    private static void EnsureOwnedAdmissionOpen()
    {
        if (_ownedAdmissionClosed)
            throw new IOException("The managed worker is draining; new upload reservations are held.");
    }

    internal static async Task WaitForOwnedLeaseCleanupAsync(CancellationToken cancellationToken)
    {
        // Snapshots the pending cleanups and publications under the lock, waits for them, then
        // loops, because leases created or disposed meanwhile add new tasks. The method returns
        // only when a snapshot finds both sets empty.
        while (true)
        {
            Task[] pending;
            lock (OwnedCleanupGate)
                pending = OwnedCleanup.Select(static lease => lease.CleanupCompletion)
                    .Concat(OwnedPublications.Values.Select(static publication => publication.Task))
                    .ToArray();
            if (pending.Length == 0) return;
            await Task.WhenAll(pending).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    // Proves that the ledger's exclusive locks can be taken by creating and deleting a real lease under them.
    internal void ProbeLeaseWrite() => ProbeLeaseWriteCore(validateReservations: false);

    /// <summary>
    /// Writes a one-byte lease, deletes it at once and re-checks the identity. If a later step
    /// fails, the leftover file is handed to a Lease. That Lease is disposed in the finally, after
    /// the gates opened in the try have closed, so its own deletion can take them.
    /// </summary>
    private void ProbeLeaseWriteCore(bool validateReservations)
    {
        Lease? probe = null;
        try
        {
            using var identityGate = new FileStream(_identityLockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            var identity = EnsureLedgerIdentity(identityGate);
            using var ledgerGate = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            EnsureLedgerIdentity(identityGate, identity);
            lock (OwnedCleanupGate)
            {
            EnsureOwnedAdmissionOpen();
            string? path = null;
            try
            {
                var contents = CreateLeaseContents(1);
                // Streaming callers also validate every existing reservation.
                if (validateReservations)
                    foreach (var lease in Directory.EnumerateFiles(_directory, "*.lease")) ReadLease(lease);
                path = Path.Combine(_directory, Environment.ProcessId + "-" + Guid.NewGuid().ToString("N") + ".lease");
                WriteLeaseAtomically(path, contents);
                File.Delete(path);
                path = null;
                EnsureLedgerIdentity(identityGate, identity);
            }
            catch
            {
                if (path != null) probe = new Lease(this, path, identity);
                throw;
            }
            }
        }
        finally
        {
            probe?.Dispose();
        }
    }

    // Waits up to two seconds for the exclusive identity gate, reporting each contention.
    private static FileStream OpenBootstrapIdentityGate(string path, Action? onIdentityContention)
    {
        // Only sharing conflicts are retried; missing-file and missing-directory errors propagate
        // at once. Example: a peer that holds the gate for 100 ms causes about four contention
        // callbacks, 25 ms apart, before the open succeeds.
        var started = Stopwatch.GetTimestamp();
        while (true)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException ex) when (ex is not FileNotFoundException and not DirectoryNotFoundException)
            {
                if (Stopwatch.GetElapsedTime(started) >= TimeSpan.FromSeconds(2))
                    throw new DeviceUploadBootstrapBusyException(ex);
                onIdentityContention?.Invoke();
                Thread.Sleep(25);
            }
        }
    }

    /// <summary>
    /// A process whose name starts with the product prefix, or is exactly dotnet, may be an Agent.
    /// </summary>
    internal static bool IsBootstrapProcessCandidate(string processName) => processName.StartsWith("VellaTor", StringComparison.OrdinalIgnoreCase)
        || string.Equals(processName, "dotnet", StringComparison.OrdinalIgnoreCase);

    internal static bool IsProvenUnrelatedDotnetHost(string? commandLine)
    {
        // A blank or unknown command line is never proven unrelated. Quotes group arguments
        // without escape handling; for example, dotnet "my app.dll" yields the two arguments
        // dotnet and my app.dll.
        if (string.IsNullOrWhiteSpace(commandLine)) return false;
        var args = Regex.Matches(commandLine, "\"([^\"]*)\"|'([^']*)'|([^\\s]+)").Select(static match =>
            match.Groups[1].Success ? match.Groups[1].Value
            : match.Groups[2].Success ? match.Groups[2].Value
            : match.Groups[3].Value).ToArray();
        return IsProvenUnrelatedDotnetHost(args);
    }

    private static bool IsProvenUnrelatedDotnetHost(IReadOnlyList<string>? args)
    {
        // Returns true only when the host is dotnet and its verb or target shows a different
        // program. That is a listed CLI verb, a dotnet run naming exactly one non-Agent project,
        // or a directly run or exec'd non-Agent application. Example: dotnet run without a project
        // option yields no projects and returns false.
        if (args == null || args.Count == 0
            || !string.Equals(Path.GetFileNameWithoutExtension(args[0]), "dotnet", StringComparison.OrdinalIgnoreCase)
            || args.Count < 2) return false;
        var verb = args[1];
        if (IsNonAgentDotnetCliVerb(verb)) return true;
        if (string.Equals(verb, "run", StringComparison.OrdinalIgnoreCase))
        {
            var projects = GetDotnetRunProjects(args);
            return projects.Count == 1 && !string.IsNullOrWhiteSpace(projects[0]) && !IsAgentApplicationTarget(projects[0]);
        }
        // For exec the target follows the exec verb; otherwise the application path itself is the
        // second argument, as in dotnet app.dll.
        var commandIndex = string.Equals(verb, "exec", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
        return TryGetDotnetApplicationTarget(args, commandIndex, out var target) && !IsAgentApplicationTarget(target);
    }

    // Built-in host commands that operate on a project/workspace/source and do not execute or become the Agent
    // application.  Unknown verbs remain conservative so they continue to receive normal Agent identity proof.
    private static bool IsNonAgentDotnetCliVerb(string verb) => verb.ToLowerInvariant()
        is "--info" or "--help" or "--version" or "--list-sdks" or "--list-runtimes" or "-h" or "format"
        or "vstest" or "build" or "clean" or "build-server" or "msbuild" or "publish" or "restore"
        or "pack" or "test";

    // Collects every project named before `--`; an option without a value records an empty entry.
    private static IReadOnlyList<string> GetDotnetRunProjects(IReadOnlyList<string> args)
    {
        // Scanning starts after the dotnet and run arguments. Examples: --project a.csproj -- x
        // gives [a.csproj], and -p --no-build gives one empty entry because the next value looks
        // like an option.
        List<string> projects = [];
        for (var index = 2; index < args.Count; index++)
        {
            if (args[index] == "--") break;
            if (args[index].StartsWith("--project=", StringComparison.Ordinal)) projects.Add(args[index]["--project=".Length..]);
            else if (args[index].StartsWith("-p=", StringComparison.Ordinal)) projects.Add(args[index]["-p=".Length..]);
            else if (args[index] is "--project" or "-p")
            {
                if (index + 1 >= args.Count || args[index + 1].StartsWith("-", StringComparison.Ordinal)) projects.Add(string.Empty);
                else projects.Add(args[++index]);
            }
        }
        return projects;
    }

    // Only known host options are skipped together with their values; an unknown option yields no target.
    private static bool TryGetDotnetApplicationTarget(
        IReadOnlyList<string> args, int startIndex, out string target)
    {
        // Example: after exec, --runtimeconfig r.json app.dll skips the option and its value and
        // returns app.dll. --roll-forward=Major consumes only itself. An option missing its
        // following value, or an unknown option, returns false.
        target = string.Empty;
        for (var index = startIndex; index < args.Count; index++)
        {
            var arg = args[index];
            if (arg == "--") return false;
            if (!arg.StartsWith("-", StringComparison.Ordinal)) { target = arg; return true; }
            var option = arg.Split('=', 2)[0];
            if (option is not "--runtimeconfig" and not "--depsfile" and not "--additionalprobingpath"
                and not "--additional-deps" and not "--fx-version" and not "--roll-forward"
                and not "--roll-forward-on-no-candidate-fx")
                return false;
            if (!arg.Contains('=')) { if (index + 1 >= args.Count) return false; index++; }
        }
        return false;
    }

    private static bool IsAgentApplicationTarget(string target)
    {
        // Only the last path segment is compared, after trailing separators are trimmed and
        // ".csproj" is stripped. For example, src/VellaTor.Agent/ and VellaTor.Agent.csproj both
        // match.
        var file = target.TrimEnd('/', '\\').Split('/', '\\').Last();
        if (file.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
            file = file[..^".csproj".Length];
        return string.Equals(file, "VellaTor.Agent", StringComparison.OrdinalIgnoreCase)
            || string.Equals(file, "VellaTor.Agent.dll", StringComparison.OrdinalIgnoreCase)
            || string.Equals(file, "VellaTor.Agent.exe", StringComparison.OrdinalIgnoreCase);
    }

    // Reads the full command lines of the given processes through ps; any failure yields null.
    private static IReadOnlyDictionary<int, string>? TryReadDotnetCommandLines(IReadOnlyCollection<int> processIds)
    {
        // An empty request succeeds with no entries and does not start ps.
        if (processIds.Count == 0) return new Dictionary<int, string>();
        try
        {
            // ps is asked for wide output with header-less pid and full command columns, so each
            // line parses as a pid and a command.
            using var process = Process.Start(new ProcessStartInfo("/bin/ps")
            {
                ArgumentList = { "-ww", "-p", string.Join(",", processIds), "-o", "pid=,command=" },
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            if (process == null) return null;
            // Both pipes are drained concurrently before the wait, so a full output buffer cannot
            // block ps. After one second ps is killed and the result is discarded.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(1000))
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(1000);
                return null;
            }
            errorTask.GetAwaiter().GetResult();
            return process.ExitCode != 0 ? null : ParseProcessCommandSnapshot(outputTask.GetAwaiter().GetResult());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
        }
        return null;
    }

    internal static IReadOnlyDictionary<int, string>? ParseProcessCommandSnapshot(string output)
    {
        ArgumentNullException.ThrowIfNull(output);
        // Any malformed line makes the whole snapshot null. A pid seen twice is removed and kept
        // out, so an ambiguous pid never maps to a command. Example: "  42 dotnet app.dll" maps 42
        // to "dotnet app.dll", while a line "42" alone returns null.
        var commands = new Dictionary<int, string>();
        var duplicates = new HashSet<int>();
        foreach (var rawLine in output.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(line)) continue;
            var trimmed = line.TrimStart();
            var separator = 0;
            while (separator < trimmed.Length && !char.IsWhiteSpace(trimmed[separator])) separator++;
            if (separator == trimmed.Length
                || !int.TryParse(trimmed.AsSpan(0, separator), NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
                return null;
            var command = trimmed[separator..].Trim();
            if (command.Length == 0) return null;
            if (!duplicates.Contains(pid) && !commands.TryAdd(pid, command))
            {
                commands.Remove(pid);
                duplicates.Add(pid);
            }
        }
        return commands;
    }

    internal static string? CommandLineForUnchangedProcess(
        int pid, long? startBeforeSnapshot, long? startBeforeProcessNameRead, long? startAfterProcessNameRead,
        IReadOnlyDictionary<int, string>? commandSnapshot)
    {
        // Returns the snapshot command only when all three start readings exist and are equal and
        // the pid is in the snapshot. A pid reused between readings therefore cannot inherit
        // another process's command.
        if (startBeforeSnapshot is not { } first || startBeforeProcessNameRead is not { } beforeName
            || startAfterProcessNameRead is not { } afterName || first != beforeName || first != afterName
            || commandSnapshot == null || !commandSnapshot.TryGetValue(pid, out var command)) return null;
        return command;
    }

    /// <summary>
    /// Null fields mean unknown. An empty LedgerRoot stands for the default root, and LedgerRootId
    /// comes from DirectoryIdentity.
    /// </summary>
    internal readonly record struct CensusProcess(
        int Pid, string Name, long? StartTicks, int? Uid = null, string? ExePath = null,
        IReadOnlyList<string>? CommandLine = null, string? LedgerRoot = null, string? LedgerRootId = null,
        string? CommandLineText = null);

    internal readonly record struct CensusScope(int? Uid, string LedgerRoot)
    {
        /// <summary>
        /// The UID is read only on Linux. The ledger root is the validated environment override, or
        /// empty for the default.
        /// </summary>
        public static CensusScope Current() => new CensusScope(
            OperatingSystem.IsLinux() ? ReadProcUid("self") : null,
            UploadLedgerLocation.ValidOverride(Environment.GetEnvironmentVariable("VELLATOR_UPLOAD_LEDGER_DIR")) ?? "");
    }

    // Whether a process may be an Agent using the same upload ledger as this scope. Unknown identity counts as a match.
    internal static bool IsLedgerAgent(CensusProcess process, CensusScope scope)
    {
        // A UID or ledger root rules a process out only when it is known on both sides and
        // differs. Anything else falls through to the image checks.
        if (scope.Uid is { } scopedUid && process.Uid is { } processUid && processUid != scopedUid) return false;
        if (process.LedgerRoot != null && !SameLedgerRoot(process, scope)) return false;
        var command = process.CommandLineText ?? (process.CommandLine is { Count: > 0 }
            ? string.Join(' ', process.CommandLine) : null);
        // A dotnet host counts as an Agent unless its arguments prove otherwise; the parsed
        // argument list is preferred over the raw text.
        if (string.Equals(process.Name, "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            if ((process.CommandLine is { Count: > 0 } ? IsProvenUnrelatedDotnetHost(process.CommandLine)
                : IsProvenUnrelatedDotnetHost(command))) return false;
            return true;
        }
        // When neither the executable nor the arguments are known, only the process name decides.
        if (process.ExePath == null && process.CommandLine == null) return IsBootstrapProcessCandidate(process.Name);
        if ((process.CommandLine == null || process.CommandLine.Count == 0)
            && (string.Equals(process.Name, "dotnet", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(process.ExePath!), "dotnet",
                    StringComparison.OrdinalIgnoreCase))) return true;
        return IsAgentImage(process.ExePath, process.CommandLine);
    }

    // Exact single-file, proper-source dotnet run, or built DLL path: VellaTor.Agent.
    private static bool IsAgentImage(string? exePath, IReadOnlyList<string>? commandLine)
    {
        // Matches the Agent binary by executable path, then by argv[0], and otherwise accepts a
        // dotnet host that loads the Agent DLL or runs the Agent project.
        if (IsAgentFile(exePath)) return true;
        if (commandLine == null || commandLine.Count == 0) return false;
        if (IsAgentFile(commandLine[0])) return true;
        // Only a dotnet host can run the Agent assembly or project.
        if (!string.Equals(Path.GetFileNameWithoutExtension(StripDeleted(exePath) ?? commandLine[0]), "dotnet", StringComparison.OrdinalIgnoreCase)) return false;
        if (!commandLine.Any(arg => string.Equals(Path.GetFileName(arg), "VellaTor.Agent.dll", StringComparison.OrdinalIgnoreCase)))
            return GetDotnetRunProjects(commandLine).Any(IsAgentApplicationTarget);
        return true;
    }

    private static bool IsAgentFile(string? path)
    {
        var file = Path.GetFileName(StripDeleted(path));
        return file != null && (string.Equals(file, "VellaTor.Agent", StringComparison.OrdinalIgnoreCase)
            || string.Equals(file, "VellaTor.Agent.exe", StringComparison.OrdinalIgnoreCase));
    }

    private static string? StripDeleted(string? path)
        => path != null && path.EndsWith(" (deleted)", StringComparison.Ordinal) ? path[..^10] : path;

    private static bool SameLedgerRoot(CensusProcess process, CensusScope scope)
    {
        // Empty roots are resolved to the default root. When the process's directory identity is
        // known and the scope's can be read, device and inode decide, which matches different
        // paths to the same directory; otherwise normalized full paths are compared ordinally.
        var processRoot = process.LedgerRoot!.Length == 0 ? UploadLedgerLocation.DefaultRoot() : process.LedgerRoot;
        var scopeRoot = scope.LedgerRoot.Length == 0 ? UploadLedgerLocation.DefaultRoot() : scope.LedgerRoot;
        if (process.LedgerRootId != null && DirectoryIdentity(scopeRoot) is { } scopeIdentity)
            return string.Equals(process.LedgerRootId, scopeIdentity, StringComparison.Ordinal);
        return string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(processRoot)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(scopeRoot)), StringComparison.Ordinal);
    }

    internal static string? DirectoryIdentity(string path)
    {
        // Returns null off Linux, when libc lacks statx, or unless statx succeeds, reports both
        // requested fields, passes the mode check and gives a non-zero inode. Otherwise it formats
        // device major, device minor and inode in hex, e.g. 8:1:2a.
        if (!OperatingSystem.IsLinux()) return null;
        try
        {
            const int statTypeAndInode = 0x101, atFdCwd = -100;
            if (statx(atFdCwd, path, 0, statTypeAndInode, out var info) != 0
                || (info.Mask & statTypeAndInode) != statTypeAndInode
                || (info.Mode & 0xf000) != 0x4000
                || info.Inode == 0) return null;
            return $"{info.DeviceMajor:x}:{info.DeviceMinor:x}:{info.Inode:x}";
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    [DllImport("libc", EntryPoint = "statx", SetLastError = true)]
    private static extern int statx(
        int directory, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mask, out StatxInfo info);

    [DllImport("libSystem.B.dylib", EntryPoint = "sysctl", SetLastError = true)]
    private static extern int ReadMacSysctl(
        int[] name, uint nameLength, byte[] buffer, ref nuint length, nint newValue, nuint newLength);

    /// <summary>
    /// Only the fields used by DirectoryIdentity are mapped into the 256-byte buffer that statx
    /// fills.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 256)]
    private struct StatxInfo
    {
        [FieldOffset(0)] public uint Mask;
        [FieldOffset(28)] public ushort Mode;
        [FieldOffset(32)] public ulong Inode;
        [FieldOffset(136)] public uint DeviceMajor;
        [FieldOffset(140)] public uint DeviceMinor;
    }

    internal static string DescribeProcess(CensusProcess process)
    {
        // Example: a dotnet process whose arguments include /app/tool.dll is described as "dotnet
        // tool.dll pid 1234". Other processes use the executable file name, or the process name
        // when the executable is unknown.
        var executable = StripDeleted(process.ExePath);
        var label = executable != null ? Path.GetFileName(executable) : process.Name;
        if (string.Equals(label, "dotnet", StringComparison.OrdinalIgnoreCase) && process.CommandLine is { } command)
        {
            var dll = command.Skip(1).FirstOrDefault(a => a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
            if (dll != null) label = "dotnet " + Path.GetFileName(dll);
        }
        return $"{label} pid {process.Pid}";
    }

    internal enum CensusVerdict { Quiet, OwnFolderAgentsOnly, Blocked }
    internal sealed record BootstrapCensus(
        CensusVerdict Verdict, string? Blocker, IReadOnlyList<int> OwnFolderAgents, string? BlockerDetail = null)
    {
        public bool IsQuiet => Verdict == CensusVerdict.Quiet;
    }

    /// <summary>
    /// A census that found only own folder agents is accepted only on first setup without repair.
    /// Repair always requires a fully quiet census.
    /// </summary>
    internal static bool QuietForBootstrap(BootstrapCensus census, bool repair, bool firstSetup)
        => census.IsQuiet
           || (firstSetup && !repair && census.Verdict == CensusVerdict.OwnFolderAgentsOnly);

    internal static BootstrapCensus TakeBootstrapCensus(
        int? launcherPid, long? launcherStartTicks, IReadOnlyDictionary<int, LauncherOwnership.OwnAgent>? ownAgents,
        IEnumerable<CensusProcess> processes, CensusScope? scope = null)
    {
        // Walks each process once and stops at the first blocker. This process and the launcher
        // with a matching start time are skipped, but a launcher pid with another or unknown start
        // time blocks. Non-Agents are ignored, own agents with matching start times are collected
        // when they can lease, and any other Agent blocks. Example: own agents 10 (CanLease) and
        // 11 give OwnFolderAgentsOnly with [10]; only 11 gives Quiet.
        var censusScope = scope ?? CensusScope.Current();
        List<int> leasedAgents = [];
        foreach (var process in processes)
        {
            if (process.Pid == Environment.ProcessId) continue;
            if (launcherPid == process.Pid
                && launcherStartTicks is { } expectedLauncherTicks
                && process.StartTicks is { } actualLauncherTicks
                && SameStart(actualLauncherTicks, expectedLauncherTicks)) continue;
            if (launcherPid == process.Pid)
                return new BootstrapCensus(CensusVerdict.Blocked,
                    DescribeProcess(process) + ", not the launcher that started this check", []);
            if (!IsLedgerAgent(process, censusScope)) continue;
            if (ownAgents != null && ownAgents.TryGetValue(process.Pid, out var own)
                && process.StartTicks is { } actualTicks && SameStart(actualTicks, own.StartTicks))
            {
                if (own.CanLease) leasedAgents.Add(process.Pid);
                continue;
            }
            return new BootstrapCensus(CensusVerdict.Blocked, DescribeProcess(process), [],
                BlockerDetail: $"exe={process.ExePath ?? "?"} uid={process.Uid?.ToString(CultureInfo.InvariantCulture) ?? "?"} ledger={(process.LedgerRoot == null ? "?" : process.LedgerRoot.Length == 0 ? "default" : process.LedgerRoot)}");
        }
        return leasedAgents.Count == 0
            ? new BootstrapCensus(CensusVerdict.Quiet, null, [])
            : new BootstrapCensus(CensusVerdict.OwnFolderAgentsOnly, null, leasedAgents);
    }

    private static bool SameStart(long actualTicks, long expectedTicks)
        => Math.Abs(actualTicks - expectedTicks) <= LauncherOwnership.StartTimeTolerance.Ticks;

    // Reads a macOS process's executable and arguments and keeps them only while its start time is unchanged.
    internal static CensusProcess WithMacDetails(CensusProcess process)
    {
        // Reads the argument-space size first and rejects sizes outside 4 bytes to 1 MiB. Then it
        // reads the process's argument block into a buffer 4 bytes larger. Details are kept only
        // if the start time still equals the recorded one, and any failure invalidates the
        // identity. The buffer is zeroed afterwards.
        if (!OperatingSystem.IsMacOS()) return process;
        var sizeBytes = new byte[4];
        var size = (nuint)sizeBytes.Length;
        const int CTL_KERN = 1, KERN_ARGMAX = 8, KERN_PROCARGS2 = 49;
        if (ReadMacSysctl([CTL_KERN, KERN_ARGMAX], 2, sizeBytes, ref size, 0, 0) != 0 || size != 4) return process;
        var argumentBytes = BitConverter.ToInt32(sizeBytes);
        if (argumentBytes is < 4 or > 1048576) return process;
        var buffer = new byte[argumentBytes + 4];
        try
        {
            var len = (nuint)buffer.Length;
            if (ReadMacSysctl([CTL_KERN, KERN_PROCARGS2, process.Pid], 3, buffer, ref len, 0, 0) != 0
                || len > (nuint)buffer.Length
                || !TryParseMacProcessArguments(buffer.AsSpan(0, checked((int)len)), out var exe, out var args)) return process;
            using var current = Process.GetProcessById(process.Pid);
            return WithMacDetailsIfCurrent(
                process, exe, args, current.HasExited ? null : current.StartTime.ToUniversalTime().Ticks);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception
                                   or NotSupportedException)
        {
            return InvalidateMacCensusIdentity(process);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    internal static CensusProcess WithMacDetailsIfCurrent(
        CensusProcess process, string? executable, IReadOnlyList<string>? commandLine, long? currentStartTicks) =>
        process.StartTicks is { } start && currentStartTicks == start
            ? process with { ExePath = executable, CommandLine = commandLine }
            : InvalidateMacCensusIdentity(process);

    internal static CensusProcess ResolveMacCensusProcessAfterProbe(
        CensusProcess process, long? startBeforeSnapshot, long? startBeforeProbe, long? startAfterProbe,
        IReadOnlyDictionary<int, string>? commandSnapshot)
    {
        // The probe's before and after start readings must equal the recorded start. A dotnet
        // process then also receives the ps snapshot command, if that snapshot was taken from the
        // same process.
        if (process.StartTicks is not { } start || startBeforeProbe != start || startAfterProbe != start)
            return InvalidateMacCensusIdentity(process);
        return !string.Equals(process.Name, "dotnet", StringComparison.OrdinalIgnoreCase)
            ? process
            : process with
            {
                CommandLineText = CommandLineForUnchangedProcess(
                    process.Pid, startBeforeSnapshot, start, startAfterProbe, commandSnapshot)
            };
    }

    /// <summary>
    /// An invalidated process looks like a dotnet host with nothing known. IsLedgerAgent finds no
    /// proof that it is unrelated and counts it as an Agent, and without a start time it cannot
    /// match an own agent, so the census blocks.
    /// </summary>
    private static CensusProcess InvalidateMacCensusIdentity(CensusProcess process) => process with
    {
        Name = "dotnet", StartTicks = null, Uid = null, ExePath = null, CommandLine = null, LedgerRoot = null,
        LedgerRootId = null, CommandLineText = null
    };

    internal static bool TryParseMacProcessArguments(
        ReadOnlySpan<byte> bytes, out string? executable, out IReadOnlyList<string>? arguments)
    {
        executable = null;
        arguments = null;
        // Layout: a 32-bit argument count, the NUL-terminated executable path, NUL padding, then
        // that many NUL-terminated arguments. Example: count 2 followed by /usr/bin/dotnet, NULs,
        // dotnet and app.dll gives the path and [dotnet, app.dll]. Invalid UTF-8, a count beyond
        // the buffer, an empty path or an empty argv[0] fail.
        if (bytes.Length < 4) return false;
        var count = BitConverter.ToInt32(bytes);
        if (count <= 0 || count > bytes.Length - 4) return false;
        var offset = 4;
        var decoder = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        try
        {
            var end = bytes[offset..].IndexOf((byte)0);
            if (end <= 0) return false;
            var path = decoder.GetString(bytes.Slice(offset, end));
            offset += end + 1;
            while (offset < bytes.Length && bytes[offset] == 0) offset++;
            var values = new List<string>(count);
            for (var i = 0; i < count; i++)
            {
                if (offset >= bytes.Length) return false;
                end = bytes[offset..].IndexOf((byte)0);
                // argv[0] is the executable path; later entries may be empty.
                if (end < 0 || (i == 0 && end == 0)) return false;
                values.Add(decoder.GetString(bytes.Slice(offset, end)));
                offset += end + 1;
            }
            executable = path;
            arguments = values;
            return true;
        }
        catch (DecoderFallbackException) { return false; }
    }

    internal static CensusProcess WithProcDetails(CensusProcess process)
    {
        // Each /proc read may fail on its own and leaves only that detail unknown. The ledger
        // directory identity is taken through the process's /proc root link, so it names the
        // directory that process would see.
        var directory = "/proc/" + process.Pid.ToString(CultureInfo.InvariantCulture);
        string? exe = null;
        try { exe = new FileInfo(directory + "/exe").LinkTarget; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        List<string>? args = null;
        try { args = SplitNul(File.ReadAllBytes(directory + "/cmdline")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        string? root = null;
        try { root = LedgerRootFromEnvironment(SplitNul(File.ReadAllBytes(directory + "/environ"))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        var validRoot = root == null ? null : root.Length == 0 ? UploadLedgerLocation.DefaultRoot() : root;
        var rootId = validRoot == null ? null : DirectoryIdentity(directory + "/root" + validRoot);
        return process with
        {
            Uid = ReadProcUid(process.Pid.ToString(CultureInfo.InvariantCulture)), ExePath = exe,
            CommandLine = args is { Count: > 0 } ? args : null, LedgerRoot = root, LedgerRootId = rootId,
            CommandLineText = args is { Count: > 0 } ? string.Join(' ', args) : null
        };
    }

    // A missing or invalid value means no explicit configuration and resolves to the Agent default.
    // Unreadable environment metadata remains unknown and therefore conservative proof.
    internal static string? LedgerRootFromEnvironment(IReadOnlyList<string> environment)
    {
        // Example: an environment without the variable yields an empty string, which stands for
        // the default root.
        var prefix = "VELLATOR_UPLOAD_LEDGER_DIR=";
        return UploadLedgerLocation.ValidOverride(environment
            .FirstOrDefault(value => value.StartsWith(prefix, StringComparison.Ordinal))?[prefix.Length..]) ?? "";
    }

    /// <summary>
    /// Empty entries are dropped, so empty arguments do not appear in the resulting list.
    /// </summary>
    private static List<string> SplitNul(byte[] bytes) => Encoding.UTF8.GetString(bytes).Split('\0',
        StringSplitOptions.RemoveEmptyEntries).ToList();

    private static int? ReadProcUid(string pid)
    {
        try
        {
            // Returns the second value on the Uid: line, the effective UID; an unreadable file or
            // field gives null.
            foreach (var line in File.ReadLines("/proc/" + pid + "/status"))
                if (line.StartsWith("Uid:", StringComparison.Ordinal))
                {
                    var fields = line[4..].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    return fields.Length > 1 && int.TryParse(fields[1], out var uid) ? uid : null;
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }


    private static string ReadLedgerIdentity(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return ReadLedgerIdentity(stream);
    }

    private static string ReadLedgerIdentity(FileStream stream)
    {
        // The identity must be exactly 33 bytes: 32 hex digits of a GUID in N format followed by a
        // newline. It is re-formatted through Guid so that case differences compare equal.
        if (stream.Length != 33)
            throw new DeviceUploadLedgerInconsistentException(
                "The local upload reservation ledger identity is incomplete.");
        Span<byte> bytes = stackalloc byte[33];
        stream.Position = 0;
        stream.ReadExactly(bytes);
        if (bytes[32] != (byte)'\n' || !Guid.TryParseExact(
            Encoding.ASCII.GetString(bytes[..32]), "N", out var parsed))
            throw new DeviceUploadLedgerInconsistentException(
                "The local upload reservation ledger identity is invalid.");
        return parsed.ToString("N");
    }

    private static void WriteLedgerIdentityAtomically(string path, string identity)
    {
        // Writes to a unique pending file, flushes it to disk and moves it over the target, so
        // readers see either the old or the complete new identity. The finally removes a pending
        // file left by a failure.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.ASCII.GetBytes(identity + "\n"));
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally { TryDelete(temporaryPath); }
    }

    // A lease records its owning process, the reserved bytes and the UTC time of its last heartbeat.
    private readonly record struct LeaseData(
        string Path, int ProcessId, long ProcessStartTicks, long Bytes, DateTimeOffset Heartbeat,
        string? ProcessOwnershipIdentity);

    /// <summary>
    /// A lease holds the pid, start ticks, reserved bytes and heartbeat UTC ticks on separate
    /// lines, then an optional ownership line. A missing file reads as null. A malformed file is
    /// deleted only if its owner is proven dead; otherwise an IOException is thrown.
    /// </summary>
    private LeaseData? ReadLease(string path)
    {
        string contents;
        try { contents = File.ReadAllText(path); }
        catch (FileNotFoundException) { return null; }
        var fields = contents.Split('\n').Select(static field => field.TrimEnd('\r')).ToArray();
        if (fields.Length < 4
            || !int.TryParse(fields[0], out var pid)
            || !long.TryParse(fields[1], out var startTicks)
            || !long.TryParse(fields[2], out var bytes)
            || !long.TryParse(fields[3], out var heartbeat)
            || pid <= 0 || startTicks < 0 || bytes <= 0
            || heartbeat < DateTimeOffset.MinValue.UtcTicks || heartbeat > DateTimeOffset.MaxValue.UtcTicks)
        {
            if (MalformedLeaseOwnerIsDead(path, fields, contents))
            {
                File.Delete(path);
                return null;
            }
            throw new IOException("The local upload reservation ledger contains an unreadable reservation.");
        }
        return new LeaseData(
            path, pid, startTicks, bytes, new DateTimeOffset(heartbeat, TimeSpan.Zero),
            ReadOwnershipExtension(fields));
    }

    private bool IsStale(LeaseData lease)
    {
        // On Linux, staleness is decided only by the ownership observer. Elsewhere a lease is
        // stale when its pid has exited, or when its recorded non-zero start time differs from the
        // live process's.
        if (OperatingSystem.IsLinux())
            return ObserveLinuxOwnership(lease.ProcessId, lease.ProcessOwnershipIdentity!)
                == LinuxProcessOwnershipLiveness.Gone;
        try
        {
            using var p = Process.GetProcessById(lease.ProcessId);
            return p.HasExited || (lease.ProcessStartTicks > 0
                && ProcessStartStamp.UtcTicks(p) != lease.ProcessStartTicks);
        }
        // An exited or reused PID makes the lease stale; an inaccessible process is treated as alive.
        catch (ArgumentException) { return true; }
        catch (InvalidOperationException) { return true; }
        catch (Win32Exception) { return false; }
    }

    // A malformed lease is removed only when the process named in its file name is proven gone.
    private bool MalformedLeaseOwnerIsDead(string path, string[] fields, string contents)
    {
        // Example: a malformed file 1234-abc.lease is checked against pid 1234, and kept if its
        // first line parses to another pid. The start ticks are used only when the second line
        // ended with a newline, so a truncated number is not relied on.
        var name = Path.GetFileNameWithoutExtension(path);
        var separator = name.IndexOf('-');
        if (separator <= 0 || !int.TryParse(name.AsSpan(0, separator), out var pid) || pid <= 0) return false;
        if (fields.Length > 0 && int.TryParse(fields[0], out var declared) && declared != pid) return false;
        var firstNewline = contents.IndexOf('\n');
        var secondNewline = firstNewline < 0 ? -1 : contents.IndexOf('\n', firstNewline + 1);
        var startTicks = secondNewline >= 0 && fields.Length > 1
            && long.TryParse(fields[1], out var declaredStart) && declaredStart > 0
            ? declaredStart : 0L;
        return IsStale(new LeaseData(path, pid, startTicks, 0, default, ReadOwnershipExtension(fields)));
    }


    private static void WriteLeaseAtomically(string path, string contents)
    {
        // Uses the same temp-then-move pattern as the identity writer, so new leases and heartbeat
        // rewrites never expose a partly written file.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, Encoding.UTF8))
            {
                writer.Write(contents);
                writer.Flush();
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            TryDelete(temporaryPath);
        }
    }

    private static string? ReadOwnershipExtension(string[] fields)
    {
        // Returns null with four or fewer lines. It returns the fifth line when the file has
        // exactly five lines, or six with an empty sixth, as left by Refresh's trailing newline.
        // Any other shape yields a NUL string.
        if (fields.Length <= 4) return null;
        return fields[4].Length == 0 || fields.Length is not (5 or 6)
            || (fields.Length == 6 && fields[5].Length != 0)
            ? "\0" : fields[4];
    }

    private string CreateLeaseContents(long bytes)
    {
        // Non-Linux leases record the real start ticks. Linux leases write 0 there and append the
        // captured ownership line, which IsStale later passes to the observer; failing to capture
        // it throws before any file is written.
        if (!OperatingSystem.IsLinux())
            return Environment.ProcessId + "\n" + GetProcessStartTicks() + "\n" + bytes + "\n"
                + DateTimeOffset.UtcNow.UtcTicks;
        return Environment.ProcessId + "\n0\n" + bytes + "\n" + DateTimeOffset.UtcNow.UtcTicks + "\n"
            + (CaptureLinuxOwnership() ?? throw new IOException(
                "Exact Linux upload ownership is unavailable; no new reservation was published."));
    }

    private static long GetProcessStartTicks()
    {
        // A start time that cannot be read is recorded as 0, so IsStale then only checks whether
        // the pid has exited.
        try
        {
            using var p = Process.GetCurrentProcess();
            return ProcessStartStamp.UtcTicks(p);
        }
        catch
        {
            return 0;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Holds one published reservation until disposed. A timer refreshes its heartbeat every 30 s.
    /// Disposal deletes the file under both gates, falling back to a background retry until that
    /// succeeds, and only then completes CleanupCompletion.
    /// </summary>
    public sealed class Lease : IDisposable
    {
        private readonly DeviceUploadBudget _owner;
        private readonly string _path;
        private readonly string _ledgerId;
        private readonly Timer _heartbeat;
        private readonly object _lifetimeGate = new();
        private readonly TaskCompletionSource<bool> _cleanupComplete =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Starts as the lease path and switches to the renamed .released file after the rename, so
        /// retries delete that file instead of renaming again.
        /// </summary>
        private string _cleanupPath;
        private Task? _cleanupTask;
        private bool _disposed;
        /// <summary>
        /// The publication task TryAcquire registered for this path; it is completed together with
        /// cleanup.
        /// </summary>
        private TaskCompletionSource<bool>? _publicationCleanup;
        private Action? BeforeHeartbeatPublication { get; set; }

        internal Task CleanupCompletion => _cleanupComplete.Task;
        private void AcknowledgeCleanup()
        {
            // Completes both tasks and leaves the owned set under the shared lock, so a waiter's
            // snapshot sees either the pending tasks or neither.
            lock (OwnedCleanupGate)
            {
                _cleanupComplete.TrySetResult(true);
                _publicationCleanup?.TrySetResult(true);
                OwnedCleanup.Remove(this);
            }
        }

        internal Lease(DeviceUploadBudget owner, string path, string ledgerId)
        {
            _owner = owner;
            _path = path;
            _ledgerId = ledgerId;
            _cleanupPath = path;
            // The first heartbeat fires 30 s after creation.
            _heartbeat = new Timer(static state => ((Lease)state!).Refresh(), this,
                TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
            lock (OwnedCleanupGate)
            {
                // Taking over the pending publication entry moves tracking of this path from
                // OwnedPublications to OwnedCleanup in one locked step.
                if (OwnedPublications.Remove(path, out var publication)) _publicationCleanup = publication;
                OwnedCleanup.Add(this);
            }
        }

        public void Dispose()
        {
            // The lifetime gate makes Dispose idempotent and excludes a concurrent Refresh, so a
            // heartbeat never rewrites a lease that is being deleted.
            lock (_lifetimeGate)
            {
                if (_disposed) return;
                _disposed = true;
                _heartbeat.Dispose();
                if (TryDeleteUnderLedgerLock())
                {
                    AcknowledgeCleanup();
                    return;
                }

                // Dispose returns without waiting for the background task; CleanupCompletion stays
                // pending until that task succeeds.
                _cleanupTask = Task.Run(RetryDeleteAsync);
            }
        }

        private bool TryDeleteUnderLedgerLock()
        {
            try
            {
                using var identityGate = new FileStream(
                    _owner._identityLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // The identity is checked before and after the ledger lock, as in TryAcquire. A
                // mismatch surfaces as an IOException, so the deletion is retried instead of
                // running against another ledger.
                _owner.EnsureLedgerIdentity(identityGate, _ledgerId);
                using var ledger = new FileStream(_owner._lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                _owner.EnsureLedgerIdentity(identityGate, _ledgerId);
                if (_cleanupPath == _path)
                {
                    // Exact rename removes this lease even if the original path has been externally replaced.
                    var releasing = _path + "." + Guid.NewGuid().ToString("N") + ".released";
                    try { File.Move(_path, releasing); }
                    catch (FileNotFoundException)
                    {
                        // When the rename finds nothing, cleanup counts as done only if no file
                        // exists at the path after the identity is confirmed again.
                        _owner.EnsureLedgerIdentity(identityGate, _ledgerId);
                        return !File.Exists(_path);
                    }
                    _cleanupPath = releasing;
                }
                File.Delete(_cleanupPath);
                return true;
            }
            // A peer still holds the ledger; the deletion is retried later.
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private async Task RetryDeleteAsync()
        {
            // Retries every 250 ms with no upper limit. After two seconds one notice is sent, and
            // a failure to send it is ignored so the loop continues.
            var started = Stopwatch.GetTimestamp();
            var noticed = false;
            while (true)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250)).ConfigureAwait(false);
                if (TryDeleteUnderLedgerLock())
                {
                    AcknowledgeCleanup();
                    return;
                }
                if (!noticed && Stopwatch.GetElapsedTime(started) >= TimeSpan.FromSeconds(2))
                {
                    noticed = true;
                    try
                    {
                        Telemetry.CaptureNotice(
                            "Local upload reservation cleanup is retrying; visible capacity remains reserved until the lease is retired.",
                            "agent-upload-budget", ["device-upload-lease-cleanup-pending"]);
                    }
                    catch
                    {
                    }
                }
            }
        }


        private void Refresh()
        {
            // Runs on the timer thread under the lifetime gate. Only the heartbeat line is
            // replaced and the other lines, including the ownership line, are kept; a file with
            // fewer than four lines is left unchanged. The rewrite ends with a newline, which
            // ReadLease handles by trimming carriage returns and ReadOwnershipExtension by
            // allowing an empty sixth field.
            lock (_lifetimeGate)
            {
                if (_disposed) return;
                try
                {
                    using var identityGate = new FileStream(
                        _owner._identityLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    _owner.EnsureLedgerIdentity(identityGate, _ledgerId);
                    using var ledger = new FileStream(_owner._lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    _owner.EnsureLedgerIdentity(identityGate, _ledgerId);
                    // A lease file that has disappeared raises FileNotFoundException, an
                    // IOException, so the heartbeat simply tries again at the next interval.
                    var lines = File.ReadAllLines(_path);
                    if (lines.Length < 4) return;
                    lines[3] = DateTimeOffset.UtcNow.UtcTicks.ToString();
                    BeforeHeartbeatPublication?.Invoke();
                    WriteLeaseAtomically(_path, string.Join(Environment.NewLine, lines) + Environment.NewLine);
                    _owner.EnsureLedgerIdentity(identityGate, _ledgerId);
                }
                catch (IOException)
                {
                    // Retry on the next interval.
                }
                catch (UnauthorizedAccessException) { /* Retry on the next interval. */ }
            }
        }
    }
}

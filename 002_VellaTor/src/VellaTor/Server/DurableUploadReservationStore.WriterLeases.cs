/*
 * Records and removes per-writer lease rows in durable_upload_reservation_writers, tagging each
 * with a per-run instance id, the host machine id, the process id, and either a process start
 * stamp (Windows, macOS) or a Linux ownership identity. ClassifyWriterProcess reads those tags
 * back to judge whether a recorded writer is live, proven dead on this host, or unknown; anything
 * but unknown needs a matching machine id and a parsable positive pid. Host and process identity
 * are probed once into static fields, and the probes shown here turn any failure into null rather
 * than an error. The file also holds the capacity arithmetic in Fits, request validation, and the
 * row and snapshot types used when reading reservations back.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Npgsql;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Startup;

namespace VellaTor.Server;

/// <summary>
/// Durably reserves unvalidated upload capacity under a relational scope.
/// </summary>
public sealed partial class DurableUploadReservationStore
{
    /// <summary>
    /// Fresh for every process start, formatted as 32 hex digits without hyphens, so two runs that
    /// reuse the same pid still write different instance ids.
    /// </summary>
    private static readonly string ProcessInstanceId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Keyed by writer id with ordinal comparison; InsertWriterLeaseAsync changes an existing
    /// entry's value from 0 to 1 when Linux ownership could not be captured.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> ActiveLocalWriterIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Probed once at type initialization and only off Linux; on Linux it stays null.
    /// </summary>
    private static readonly string? NonLinuxHostMachineId = OperatingSystem.IsLinux() ? null : TryGetHostMachineId();
    /// <summary>
    /// Written with invariant culture so ClassifyWriterProcess can parse it back using
    /// NumberStyles.None, which accepts digits only.
    /// </summary>
    private static readonly string ProcessId = Environment.ProcessId.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// UTC start ticks of this process as text, left null on Linux, where the Linux ownership
    /// identity is stored in its place.
    /// </summary>
    private static readonly string? ProcessStartIdentity = OperatingSystem.IsLinux() ? null : TryGetCurrentProcessStartIdentity();

    /// <summary>
    /// Inserts one lease row inside the caller's transaction, so the lease commits or rolls back
    /// together with the caller's reservation work.
    /// </summary>
    private async Task InsertWriterLeaseAsync(
        DbConnection connection,
        DbTransaction transaction,
        string scope,
        string operationId,
        string writerId,
        CancellationToken ct)
    {
        string? machineIdentity = HostMachineId;
        // Ownership identity is captured only on Linux; on other platforms the start stamp in
        // ProcessStartIdentity serves instead.
        string? ownershipIdentity = OperatingSystem.IsLinux() ? CaptureLinuxOwnership() : null;
        // A missing probe on Linux does not stop the insert; it is reported and the row is stored
        // with nulls, which ClassifyWriterProcess later treats as Unknown.
        if (OperatingSystem.IsLinux() && (machineIdentity is null || ownershipIdentity is null))
        {
            ReportOwnershipDegraded(machineIdentity is null ? "machine-id" : "ownership-probe");
        }

        await using DbCommand insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
            INSERT INTO durable_upload_reservation_writers(
                scope, operation_id, writer_id, started_at_utc, process_instance_id,
                machine_id, process_id, process_start_identity, process_ownership_identity)
            VALUES(@scope, @operation_id, @writer_id, @now, @process_instance_id,
                @machine_id, @process_id, @process_start_identity, @process_ownership_identity);
            """;
        AddKey(insert, scope, operationId);
        insert.AddParam("@writer_id", writerId);
        // The "O" format gives a round-trip ISO 8601 string, so the start time is stored as text
        // with its offset.
        insert.AddParam("@now", DateTimeOffset.UtcNow.ToString("O"));
        insert.AddParam("@process_instance_id", ProcessInstanceId);
        // DbType is given explicitly because the value may be null, and a null alone carries no
        // type for the provider to infer.
        insert.AddParam("@machine_id", machineIdentity, DbType.String);
        insert.AddParam("@process_id", ProcessId);
        insert.AddParam("@process_start_identity", ProcessStartIdentity, DbType.String);
        insert.AddParam("@process_ownership_identity", ownershipIdentity, DbType.String);
        await insert.ExecuteNonQueryAsync(ct);

        // An unknown Linux ownership is persisted for restart, but this already-running
        // process remains an actual local writer and is tracked exactly like trusted ones.
        if (OperatingSystem.IsLinux() && ownershipIdentity is null)
            ActiveLocalWriterIds.TryUpdate(writerId, 1, 0);
    }

    /// <summary>
    /// Removes the lease identified by scope, operation id and writer id; outside reaping, deleting
    /// zero rows is accepted silently.
    /// </summary>
    private static async Task DeleteWriterLeaseAsync(
        DbConnection connection,
        DbTransaction transaction,
        string scope,
        string operationId,
        string writerId,
        CancellationToken ct,
        bool reaping = false)
    {
        await using DbCommand delete = connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = """
            DELETE FROM durable_upload_reservation_writers
            WHERE scope = @scope AND operation_id = @operation_id AND writer_id = @writer_id;
            """;
        AddKey(delete, scope, operationId);
        delete.AddParam("@writer_id", writerId);
        // The affected-row count is read so that a reaping call can detect that the lease was
        // already gone.
        int deleted = await delete.ExecuteNonQueryAsync(ct);
        // When reaping, anything other than exactly one deleted row fails, so a lease removed
        // elsewhere is not silently ignored.
        if (reaping && deleted != 1)
            throw new InvalidOperationException("The durable upload writer lease is missing.");
    }

    private static void ReportOwnershipDegraded(string missing)
    {
        // The exchange returns the previous flag, so only the first caller across all threads sees
        // 0 and emits the notice; later degraded inserts stay silent.
        if (Interlocked.Exchange(ref _ownershipDegradedReported, 1) != 0)
            return;

        // The tag includes which probe failed ("machine-id" or "ownership-probe"), keeping the two
        // cases distinct in telemetry.
        Telemetry.CaptureNotice(
            "Linux upload writer " + missing + " is unavailable; actual local leases remain tracked, while untyped predecessor custody stays unknown and fenced.",
            "relay-storage", [
            "durable-writer-ownership-degraded-" + missing
        ]);
    }

    /// <summary>
    /// Decides whether a recorded writer process can still be holding its lease, and returns
    /// Unknown whenever the evidence cannot settle it.
    /// </summary>
    private DurableWriterProcessLiveness ClassifyWriterProcess(
        string? machineId,
        string? processId,
        string? processStartIdentity,
        string? ownershipIdentity)
    {
        string? hostMachineId = HostMachineId;
        // Liveness can only be judged for rows written on this same machine with a pid such as
        // "1234"; a foreign machine id, or a pid like "-5", " 12" or "0", gives Unknown.
        if (hostMachineId is null
            || machineId is null
            || processId is null
            || !string.Equals(machineId, hostMachineId, StringComparison.Ordinal)
            || !int.TryParse(
                processId,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int pid)
            || pid <= 0)
            return DurableWriterProcessLiveness.Unknown;

        if (OperatingSystem.IsLinux())
        {
            // Without the ownership identity captured at insert time there is nothing to compare
            // against, so the row cannot be judged.
            if (ownershipIdentity is null)
                return DurableWriterProcessLiveness.Unknown;

            // Any Linux observation other than Live or ProvenDead maps to Unknown.
            return ObserveLinuxOwnership(pid, ownershipIdentity) switch
            {
                LinuxProcessOwnershipLiveness.Live => DurableWriterProcessLiveness.Live,
                LinuxProcessOwnershipLiveness.ProvenDead => DurableWriterProcessLiveness.ProvenDeadOnSameHost,
                _ => DurableWriterProcessLiveness.Unknown
            };
        }

        // Windows and macOS keep their existing start-boundary behavior. The
        // Linux-specific UUID/namespace evidence above is not used here.
        if (processStartIdentity is null)
            return DurableWriterProcessLiveness.Unknown;

        // Pid reuse is caught by comparing start stamps: if pid 1234 now belongs to a process
        // started at a different tick count, the original writer is proven dead.
        try
        {
            using Process process = Process.GetProcessById(pid);
            // The stamp is formatted exactly as TryGetCurrentProcessStartIdentity formatted it at
            // insert time, so ordinal string equality is a valid comparison.
            string current = ProcessStartStamp.UtcTicks(process)
                .ToString(CultureInfo.InvariantCulture);
            return string.Equals(current, processStartIdentity, StringComparison.Ordinal)
                ? DurableWriterProcessLiveness.Live
                : DurableWriterProcessLiveness.ProvenDeadOnSameHost;
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process with that id is running,
            // which proves the writer has exited.
            return DurableWriterProcessLiveness.ProvenDeadOnSameHost;
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException is treated as proof of exit too, such as a process that
            // ended between lookup and inspection.
            return DurableWriterProcessLiveness.ProvenDeadOnSameHost;
        }
        catch (Exception ex) when (ex is Win32Exception or NotSupportedException)
        {
            // Access-denied or unsupported platform queries say nothing about liveness, so they
            // yield Unknown instead of a death verdict.
            return DurableWriterProcessLiveness.Unknown;
        }
    }

    /// <summary>
    /// Produces the value stored as process_start_identity; any failure yields null, which later
    /// makes the row Unknown.
    /// </summary>
    private static string? TryGetCurrentProcessStartIdentity()
    {
        try
        {
            using Process current = Process.GetCurrentProcess();
            return ProcessStartStamp.UtcTicks(current)
                .ToString(CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries one fixed source per platform and returns the first non-blank, trimmed identifier, or
    /// null if none works.
    /// </summary>
    private static string? TryGetHostMachineId()
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                // /etc/machine-id is checked first; the dbus path is used only if the first is
                // absent or blank.
                foreach (string path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (!File.Exists(path))
                        continue;

                    string value = File.ReadAllText(path).Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }
            else if (OperatingSystem.IsWindows())
            {
                using RegistryKey? machine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // Only a non-blank string value is accepted; a missing key or a non-string value
                // falls through to null.
                if (machine?.GetValue("MachineGuid") is string machineGuid
                    && !string.IsNullOrWhiteSpace(machineGuid))
                    return machineGuid.Trim();
            }
            else if (OperatingSystem.IsMacOS() && File.Exists("/usr/sbin/ioreg"))
            {
                using Process? process = Process.Start(new ProcessStartInfo
                {
                    FileName = "/usr/sbin/ioreg",
                    ArgumentList = { "-rd1", "-c", "IOPlatformExpertDevice" },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                // Process.Start can return null when no process is started, which is treated as an
                // unknown machine id.
                if (process is null)
                    return null;

                // Reading stdout starts before waiting, so a full output pipe cannot block the
                // child while this thread waits for it to exit.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                // The probe is given three seconds; on timeout the tree is killed and the result
                // is null rather than a partial read.
                if (!process.WaitForExit(3_000))
                {
                    // A kill failure is ignored because the result is already null.
                    try { process.Kill(entireProcessTree: true); }
                    catch { /* best-effort */ }
                    return null;
                }

                string text = output.GetAwaiter().GetResult();
                const string key = "\"IOPlatformUUID\"";
                // Given output containing "IOPlatformUUID" = "ABC", the search finds the key, then
                // the '=', then the opening and closing quotes, and returns ABC.
                int keyIndex = text.IndexOf(key, StringComparison.Ordinal);
                if (keyIndex >= 0)
                {
                    int equals = text.IndexOf('=', keyIndex + key.Length);
                    int start = equals < 0 ? -1 : text.IndexOf('"', equals + 1);
                    int end = start < 0 ? -1 : text.IndexOf('"', start + 1);
                    // A key without a properly quoted value after '=' falls through to null.
                    if (start >= 0 && end > start)
                        return text[(start + 1)..end];
                }
            }
        }
        catch
        {
            /* The capability is deliberately probed only on fixed absolute
             * paths/services. Any absent or unexpected probe result is Unknown
             * for untyped predecessor writer rows. */
        }

        // Reached for every failed or inconclusive probe, including unsupported platforms.
        return null;
    }

    /// <summary>
    /// Checks that requested bytes fit in what remains of limit after committed and held. With
    /// limit 100, committed 40 and held 30, a request of 30 fits and 31 does not. Each subtraction
    /// runs only after the earlier checks keep it non-negative, so nothing overflows the way
    /// committed + held + requested could.
    /// </summary>
    private static bool Fits(long limit, long committed, long held, long requested)
        => limit >= 0
            && committed >= 0
            && held >= 0
            && requested >= 0
            && committed <= limit
            && held <= limit - committed
            && requested <= limit - committed - held;

    /// <summary>
    /// Rejects malformed reservation requests before any database work.
    /// </summary>
    private static void Validate(DurableUploadReservationRequest request)
    {
        ValidateKey(request.Scope, request.OperationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.UserId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Fingerprint);
        // The payload blob name is optional, but if present it must contain non-whitespace text.
        if (request.PayloadBlobName is not null
            && string.IsNullOrWhiteSpace(request.PayloadBlobName))
            throw new ArgumentException("Named payload blob name cannot be empty.", nameof(request));
        // A default expiry value is rejected, so every stored reservation carries a real expiry.
        if (request.UserBytes < 0
            || request.GlobalBytes < 0
            || request.UserLimitBytes < 0
            || request.ExpiresAtUtc == default)
            throw new ArgumentOutOfRangeException(nameof(request));
    }

    private static void Validate(DurableNamedPayloadHoldRequest request)
    {
        ValidateKey(request.Scope, request.OperationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.UserId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Fingerprint);
        // Unlike plain reservations, a named payload hold always requires a blob name.
        ArgumentException.ThrowIfNullOrWhiteSpace(request.PayloadBlobName);
        if (request.UserQuotaBytes < 0
            || request.GlobalBytes < 0
            || request.UserLimitBytes < 0
            || request.ExpiresAtUtc == default)
            throw new ArgumentOutOfRangeException(nameof(request));
    }

    private static void ValidateKey(string scope, string operationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scope);
        ArgumentException.ThrowIfNullOrWhiteSpace(operationId);
    }

    private static void AddKey(DbCommand command, string scope, string operationId)
    {
        command.AddParam("@scope", scope);
        command.AddParam("@operation_id", operationId);
    }

    /// <summary>
    /// One reservation row as read back: reserved and held byte counts for both user and global
    /// scope, its status, and an optional payload blob name.
    /// </summary>
    private sealed record ReservationRow(
        string UserId,
        string Fingerprint,
        long ReservedUserBytes,
        long ReservedGlobalBytes,
        long UserHoldBytes,
        long GlobalHoldBytes,
        string Status,
        string? PayloadBlobName);

    /// <summary>
    /// Accumulates a pending named-payload hold plus its writer snapshots while rows are read, then
    /// emits an immutable snapshot.
    /// </summary>
    private sealed class PendingNamedPayloadBuilder
    {
        private string _scope;
        private string _operationId;
        private string _userId;
        private string _fingerprint;
        private string _payloadBlobName;
        private string _status;
        private long _userQuotaBytes;
        private long _globalBytes;
        private long _userHoldBytes;
        private long _globalHoldBytes;
        private DateTimeOffset _createdAtUtc;
        private DateTimeOffset _expiresAtUtc;

        public PendingNamedPayloadBuilder(
            string scope,
            string operationId,
            string userId,
            string fingerprint,
            string payloadBlobName,
            string status,
            long userQuotaBytes,
            long globalBytes,
            long userHoldBytes,
            long globalHoldBytes,
            DateTimeOffset createdAtUtc,
            DateTimeOffset expiresAtUtc)
        {
            _scope = scope;
            _operationId = operationId;
            _userId = userId;
            _fingerprint = fingerprint;
            _payloadBlobName = payloadBlobName;
            _status = status;
            _userQuotaBytes = userQuotaBytes;
            _globalBytes = globalBytes;
            _userHoldBytes = userHoldBytes;
            _globalHoldBytes = globalHoldBytes;
            _createdAtUtc = createdAtUtc;
            _expiresAtUtc = expiresAtUtc;
            // Starts empty; callers add writer snapshots through Writers before calling
            // ToSnapshot.
            Writers = new List<DurableUploadWriterSnapshot>();
        }

        public List<DurableUploadWriterSnapshot> Writers { get; }

        /// <summary>
        /// ToArray copies the writers, so writers added to the builder afterwards do not appear in
        /// an already returned snapshot.
        /// </summary>
        public DurableNamedPayloadPendingHold ToSnapshot()
            => new(
                _scope,
                _operationId,
                _userId,
                _fingerprint,
                _payloadBlobName,
                _status,
                _userQuotaBytes,
                _globalBytes,
                _userHoldBytes,
                _globalHoldBytes,
                _createdAtUtc,
                _expiresAtUtc,
                Writers.ToArray());
    }
}

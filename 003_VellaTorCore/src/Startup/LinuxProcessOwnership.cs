/*
 * Records and later checks the identity of a Linux process, so that a stored pid can be told apart
 * from a reused one. Capture reads a Scope (boot id plus pid and time namespace numbers) and the
 * process start ticks through an IProbe, and Format turns them into a pipe-separated string.
 * Observe parses such a string back and compares it with a fresh reading to answer Live,
 * ProvenDead or Unknown. NativeProbe is the real IProbe: it holds one directory handle on /proc
 * and reads entries relative to it through libc calls. Each public entry point opens and disposes
 * its own probe, and observation failures become null or Unknown rather than exceptions.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VellaTor.Core.Startup;

public static class LinuxProcessOwnership {
    /// <summary>
    /// First field of every formatted identity; TryParse rejects any string whose first field
    /// differs, so Observe answers Unknown for it.
    /// </summary>
    private const string Tag = "linux-proc-start-v1";

    /// <summary>
    /// Identity string of this process, or null when the platform is unsupported or any scope or
    /// process read fails.
    /// </summary>
    public static string? CaptureCurrent()
    {
        if (!SupportedNativePlatform()) return null;
        try {
            // The probe's own pid is what TryReadScope checks the thread-self link and getpid
            // against, so it must be this process's id.
            using var probe = new NativeProbe(Environment.ProcessId);
            return CaptureCurrent(probe, Environment.ProcessId);
        } catch (Exception ex) when (IsObservationFailure(ex)) {
            return null;
        }
    }

    /// <summary>
    /// Identity of a child process this process started, read in this process's own scope;
    /// null when it cannot be observed (unsupported platform, exited, or another namespace).
    /// </summary>
    public static string? CaptureOwned(System.Diagnostics.Process child)
    {
        ArgumentNullException.ThrowIfNull(child);
        if (!SupportedNativePlatform()) return null;
        try {
            using var probe = new NativeProbe(Environment.ProcessId);
            return CaptureCurrent(probe, child.Id);
        } catch (Exception ex) when (IsObservationFailure(ex) || ex is InvalidOperationException) {
            return null;
        }
    }

    /// <summary>
    /// Compares a stored identity string with the process now at pid; Unknown on unsupported
    /// platforms or when any read fails.
    /// </summary>
    public static LinuxProcessOwnershipLiveness Observe(int pid, string identity)
    {
        if (!SupportedNativePlatform()) return LinuxProcessOwnershipLiveness.Unknown;
        try {
            using var probe = new NativeProbe(Environment.ProcessId);
            return Observe(probe, pid, identity);
        } catch (Exception ex) when (IsObservationFailure(ex)) {
            return LinuxProcessOwnershipLiveness.Unknown;
        }
    }

    /// <summary>
    /// Only these two architectures have open flag values in DirectoryFlag and NoFollowFlag; others
    /// would throw NotSupportedException later.
    /// </summary>
    static bool SupportedNativePlatform() => OperatingSystem.IsLinux()
        && RuntimeInformation.ProcessArchitecture is
            Architecture.X64 or Architecture.Arm64;

    /// <summary>
    /// Only these exception types count as "could not observe"; any other exception escapes the
    /// public methods.
    /// </summary>
    static bool IsObservationFailure(Exception ex) => ex is IOException
        or UnauthorizedAccessException or System.ComponentModel.Win32Exception
        or DllNotFoundException or EntryPointNotFoundException
        or NotSupportedException;

    /// <summary>
    /// The scope is read before and after the process entry and both readings must be equal, and
    /// the process must share the caller's pid and time namespaces; any mismatch or failed read
    /// yields null rather than an identity from a mixed view.
    /// </summary>
    internal static string? CaptureCurrent(IProbe probe, int pid)
    {
        if (pid <= 0 || !probe.TryReadScope(out var before)
            || !probe.TryReadProcess(pid, out var process)
            || process.ProcessId != pid
            || process.PidNamespace != before.PidNamespace
            || process.TimeNamespace != before.TimeNamespace
            || !probe.TryReadScope(out var afterScope) || before != afterScope)
            return null;
        return Format(new Identity(before, pid, process.StartClockTicks));
    }

    internal static LinuxProcessOwnershipLiveness Observe(IProbe probe,
        int pid, string text)
    {
        // A malformed string, or one recorded for a different pid, can prove nothing, so the
        // answer is Unknown.
        if (!TryParse(text, out var expected) || expected.ProcessId != pid
            || !probe.TryReadScope(out var scope))
            return LinuxProcessOwnershipLiveness.Unknown;
        // The boot id changed, so the recorded process cannot still be running; a second scope
        // read must match the first before death is claimed.
        if (scope.BootId != expected.Scope.BootId) {
            return probe.TryReadScope(out var changed) && changed == scope
                ? LinuxProcessOwnershipLiveness.ProvenDead
                : LinuxProcessOwnershipLiveness.Unknown;
        }
        // Same boot but different namespaces: the pid cannot be compared, so nothing is concluded.
        if (scope != expected.Scope) return LinuxProcessOwnershipLiveness.Unknown;
        var readable = probe.TryReadProcess(pid, out var process);
        // If the entry cannot be read, fall back to a signal-0 existence probe, which can tell a
        // missing pid from a denied one.
        var existence = readable ? Existence.Exists : probe.ProbeExistence(pid);
        // Re-reading the scope ensures both observations came from the same view; a change in
        // between makes the result Unknown.
        if (!probe.TryReadScope(out var afterScope) || afterScope != scope)
            return LinuxProcessOwnershipLiveness.Unknown;
        if (!readable) {
            return existence == Existence.Absent
                ? LinuxProcessOwnershipLiveness.ProvenDead
                : LinuxProcessOwnershipLiveness.Unknown;
        }
        if (process.ProcessId != pid || process.PidNamespace != scope.PidNamespace
            || process.TimeNamespace != scope.TimeNamespace)
            return LinuxProcessOwnershipLiveness.Unknown;
        // Same pid and namespaces but different start ticks means the pid was reused, so the
        // recorded process is dead.
        return process.StartClockTicks == expected.StartClockTicks
            ? LinuxProcessOwnershipLiveness.Live
            : LinuxProcessOwnershipLiveness.ProvenDead;
    }

    /// <summary>
    /// Fields are joined with invariant culture; for example boot id B, namespaces 7 and 9, pid 42
    /// and ticks 1000 give "linux-proc-start-v1|B|7|9|42|1000".
    /// </summary>
    internal static string Format(Identity identity)
        => string.Join('|', Tag, identity.Scope.BootId.ToString("D"),
            identity.Scope.PidNamespace.ToString(System.Globalization.CultureInfo.InvariantCulture),
            identity.Scope.TimeNamespace.ToString(System.Globalization.CultureInfo.InvariantCulture),
            identity.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            identity.StartClockTicks.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Parses all six fields strictly, with no signs or whitespace; zero namespaces, an empty boot
    /// id and pid &lt;= 0 are rejected, as is text over 256 characters.
    /// </summary>
    internal static bool TryParse(string? text, out Identity identity)
    {
        identity = default;
        if (text is null || text.Length > 256) return false;
        var fields = text.Split('|');
        if (fields.Length != 6 || fields[0] != Tag
            || !Guid.TryParseExact(fields[1], "D", out var bootId) || bootId == Guid.Empty
            || !ulong.TryParse(fields[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var pidNamespace)
            || pidNamespace == 0
            || !ulong.TryParse(fields[3], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var timeNamespace)
            || timeNamespace == 0
            || !int.TryParse(fields[4], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var pid) || pid <= 0
            || !ulong.TryParse(fields[5], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var start))
            return false;
        identity = new Identity(new Scope(bootId, pidNamespace, timeNamespace), pid, start);
        // The text must round-trip exactly through Format, so a non-canonical form such as pid
        // "042" (which parses to 42 but formats as "42") fails.
        return string.Equals(text, Format(identity), StringComparison.Ordinal);
    }

    /// <summary>
    /// Extracts the start ticks from a stat line whose leading pid must equal expectedPid.
    /// </summary>
    internal static bool TryParseStat(string stat, int expectedPid, out ulong ticks)
    {
        ticks = 0;
        var commandStart = stat.IndexOf(" (", StringComparison.Ordinal);
        // The last ')' is used because the command name may itself contain spaces or parentheses.
        var commandEnd = stat.LastIndexOf(')');
        if (commandStart <= 0 || commandEnd <= commandStart
            || !int.TryParse(stat.AsSpan(0, commandStart),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var statPid)
            || statPid != expectedPid || commandEnd + 2 >= stat.Length
            || stat[commandEnd + 1] != ' ') return false;
        var fields = stat[(commandEnd + 2)..]
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // After the command, field 0 must be a single state letter from the accepted set and field
        // 19 is parsed as the start ticks; fewer than 50 fields is treated as malformed.
        return fields.Length >= 50 && fields[0].Length == 1
            && "RSDZTtWXxKPI".Contains(fields[0][0])
            && ulong.TryParse(fields[19], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out ticks);
    }


    /// <summary>
    /// True only when status, newline-terminated, at most 16384 chars and NUL-free, has exactly one
    /// NSpid line holding one canonical number equal to expectedPid. Several tab-separated ids fail
    /// to parse, and a second NSpid line fails at once.
    /// </summary>
    internal static bool IsProcMountedInCurrentPidView(string status, int expectedPid)
    {
        if (expectedPid <= 0 || status.Length == 0 || status.Length > 16384
            || status[^1] != '\n' || status.Contains('\0')) return false;
        var found = false;
        foreach (var line in status.Split('\n')) {
            if (line.StartsWith("NSpid:", StringComparison.Ordinal)) {
                if (found) return false;
                found = true;
                var value = line[6..].Trim(' ', '\t');
                if (!int.TryParse(value, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var observed)
                    || observed <= 0 || observed != expectedPid
                    || value != observed.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    return false;
            }
        }
        return found;
    }
    internal readonly record struct Scope(Guid BootId, ulong PidNamespace,
        ulong TimeNamespace);
    internal readonly record struct Identity(Scope Scope, int ProcessId,
        ulong StartClockTicks);
    internal readonly record struct ProcessObservation(int ProcessId,
        ulong PidNamespace, ulong TimeNamespace, ulong StartClockTicks);
    /// <summary>
    /// Unknown means the probe could not decide, for example when the existence check fails with an
    /// error other than the one mapped to Absent.
    /// </summary>
    internal enum Existence { Unknown, Exists, Absent }
    internal interface IProbe {
        bool TryReadScope(out Scope scope);
        bool TryReadProcess(int pid, out ProcessObservation process);
        Existence ProbeExistence(int pid);
    }

    /// <summary>
    /// kill(pid, 0) returning 0 means the pid exists; -1 with error code 3 maps to Absent; every
    /// other outcome stays Unknown.
    /// </summary>
    internal static Existence ClassifyExistenceResult(int result, int error)
        => result == 0 ? Existence.Exists
            : result == -1 && error == 3 ? Existence.Absent : Existence.Unknown;

    /// <summary>
    /// Owns the /proc directory handle for its lifetime; all later opens are relative to it, so
    /// Dispose must run after the last read.
    /// </summary>
    private sealed class NativeProbe : IProbe, IDisposable {
        private const int CloseOnExecFlag = 0x80000;
        private readonly SafeFileHandle _root;
        private readonly int _selfPid;

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        static extern int openat(SafeFileHandle directory, string path, int flags);

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        static extern int openat(int directory, string path, int flags);

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        static extern nint readlinkat(SafeFileHandle directory, string path,
            [System.Runtime.InteropServices.Out] byte[] buffer, nuint length);

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        static extern int fstatfs(SafeFileHandle descriptor,
            [System.Runtime.InteropServices.Out] byte[] buffer);

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        static extern int kill(int pid, int signal);

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int getpid();

        static int DirectoryFlag => RuntimeInformation.ProcessArchitecture switch {
            Architecture.X64 => 0x10000, Architecture.Arm64 => 0x4000,
            _ => throw new NotSupportedException(
                "Linux upload ownership requires a supported process ABI.")
        };
        static int NoFollowFlag => RuntimeInformation.ProcessArchitecture switch {
            Architecture.X64 => 0x20000, Architecture.Arm64 => 0x8000,
            _ => throw new NotSupportedException(
                "Linux upload ownership requires a supported process ABI.")
        };

        /// <summary>
        /// Opens /proc and checks the filesystem type from the first eight bytes of the fstatfs
        /// buffer; on mismatch or failure the handle is disposed before rethrowing.
        /// </summary>
        internal NativeProbe(int selfPid)
        {
            _selfPid = selfPid;
            _root = OpenDirectory(-100, "/proc");
            try {
                var stat = new byte[256];
                if (fstatfs(_root, stat) != 0
                    || BitConverter.ToInt64(stat, 0) != 0x9fa0L)
                    throw new IOException(
                        "A verified proc filesystem is required for Linux upload ownership.");
            } catch { _root.Dispose(); throw; }
        }

        /// <summary>
        /// Builds the Scope only from a self-consistent view. The thread-self link must read
        /// "tgid/task/tid" with tgid equal to this pid, getpid must agree, and process and thread
        /// must share pid and time namespaces. The boot id must be a non-empty GUID. Status and
        /// stat are read again at the end, and unchanged start ticks show the view stayed stable.
        /// </summary>
        public bool TryReadScope(out Scope scope)
        {
            scope = default;
            try {
                using var self = OpenDirectory(_root, "self");
                using var thread = OpenDirectory(_root, "thread-self");
                var threadParts = ReadLinkAt(_root, "thread-self").Split('/');
                if (threadParts.Length != 3 || threadParts[1] != "task"
                    || !int.TryParse(threadParts[0],
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var tgid) || tgid != _selfPid
                    || !int.TryParse(threadParts[2],
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var tid) || tid <= 0
                    || getpid() != _selfPid
                    || !IsProcMountedInCurrentPidView(ReadTextAt(self, "status"), _selfPid)
                    || !TryParseStat(ReadTextAt(self, "stat"), _selfPid, out var before)
                    || !TryParseStat(ReadTextAt(thread, "stat"), tid, out var threadBefore)
                    || !TryNamespace(ReadLinkAt(self, "ns/pid"), "pid", out var pidNamespace)
                    || !TryNamespace(ReadLinkAt(self, "ns/time"), "time", out var timeNamespace)
                    || !TryNamespace(ReadLinkAt(thread, "ns/pid"), "pid", out var threadPidNamespace)
                    || threadPidNamespace != pidNamespace
                    || !TryNamespace(ReadLinkAt(thread, "ns/time"), "time", out var threadTimeNamespace)
                    || threadTimeNamespace != timeNamespace
                    || !Guid.TryParseExact(ReadTextAt(_root, "sys/kernel/random/boot_id")
                        .TrimEnd('\n'), "D", out var bootId) || bootId == Guid.Empty
                    || !IsProcMountedInCurrentPidView(ReadTextAt(self, "status"), _selfPid)
                    || !TryParseStat(ReadTextAt(self, "stat"), _selfPid, out var after)
                    || before != after) return false;
                scope = new Scope(bootId, pidNamespace, timeNamespace);
                return true;
            } catch (Exception ex) when (IsObservationFailure(ex)) {
                return false;
            }
        }

        /// <summary>
        /// Start ticks are read before and after the namespace links; differing values mean the
        /// entry changed between reads, so the observation is discarded.
        /// </summary>
        public bool TryReadProcess(int pid, out ProcessObservation process)
        {
            process = default;
            if (pid <= 0) return false;
            try {
                using var entry = OpenDirectory(_root,
                    pid.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (!TryParseStat(ReadTextAt(entry, "stat"), pid, out var before)
                    || !TryNamespace(ReadLinkAt(entry, "ns/pid"), "pid", out var pidNamespace)
                    || !TryNamespace(ReadLinkAt(entry, "ns/time"), "time", out var timeNamespace)
                    || !TryParseStat(ReadTextAt(entry, "stat"), pid, out var after)
                    || before != after) return false;
                process = new ProcessObservation(pid, pidNamespace, timeNamespace, before);
                return true;
            } catch (Exception ex) when (IsObservationFailure(ex)) {
                return false;
            }
        }

        public Existence ProbeExistence(int pid)
        {
            if (pid <= 0) return Existence.Unknown;
            // The error is taken right after the call so no other native call can overwrite it.
            var result = kill(pid, 0);
            var error = System.Runtime.InteropServices.Marshal.GetLastPInvokeError();
            return ClassifyExistenceResult(result, error);
        }

        public void Dispose() => _root.Dispose();

        /// <summary>
        /// Accepts only links of the exact form kind:[n] with n &gt; 0 and no leading zeros; for
        /// example "pid:[123]" yields 123, while "pid:[0123]" fails the final comparison.
        /// </summary>
        static bool TryNamespace(string link, string kind, out ulong value)
        {
            value = 0;
            var prefix = kind + ":[";
            return link.StartsWith(prefix, StringComparison.Ordinal)
                && link.EndsWith(']')
                && ulong.TryParse(link.AsSpan(prefix.Length,
                    link.Length - prefix.Length - 1),
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out value)
                && value > 0
                && link == prefix + value.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) + "]";
        }

        /// <summary>
        /// The directory flag makes the open fail when the name is not a directory.
        /// </summary>
        static SafeFileHandle OpenDirectory(SafeFileHandle parent, string name)
            => Own(openat(parent, name, DirectoryFlag | CloseOnExecFlag));
        static SafeFileHandle OpenDirectory(int parent, string name)
            => Own(openat(parent, name, DirectoryFlag | CloseOnExecFlag));
        /// <summary>
        /// A negative descriptor becomes IOException, which the callers' filters turn into a failed
        /// observation; success hands the descriptor to a handle that closes it.
        /// </summary>
        static SafeFileHandle Own(int descriptor)
        {
            if (descriptor < 0) throw new IOException(
                "Linux upload ownership observation is unavailable.");
            return new SafeFileHandle(descriptor, true);
        }

        /// <summary>
        /// The no-follow flag makes the open refuse a symlink as the last path component.
        /// </summary>
        static string ReadTextAt(SafeFileHandle parent, string name)
        {
            using var descriptor = Own(openat(parent, name,
                CloseOnExecFlag | NoFollowFlag));
            using var stream = new FileStream(descriptor, FileAccess.Read);
            // The buffer is one byte larger than the status limit: filling it completely means the
            // file exceeds the bound, so an exception is thrown instead of returning truncated
            // text.
            var buffer = new byte[16385]; var count = 0;
            while (count < buffer.Length) {
                var read = stream.Read(buffer, count, buffer.Length - count);
                if (read == 0) return Encoding.ASCII.GetString(buffer, 0, count);
                count += read;
            }
            throw new IOException("Linux upload ownership observation exceeds its bound.");
        }

        static string ReadLinkAt(SafeFileHandle parent, string name)
        {
            var buffer = new byte[128];
            var count = readlinkat(parent, name, buffer, (nuint)buffer.Length);
            // A result that fills the whole buffer may be truncated, so it is treated like a
            // failure.
            if (count <= 0 || count >= buffer.Length)
                throw new IOException("Linux upload ownership namespace is unavailable.");
            return Encoding.ASCII.GetString(buffer, 0, (int)count);
        }
    }
}

using VellaTor.Core.Localization;

namespace VellaTor.Core.Transfers;

// Safe opener for user-selected send paths. Surfaces open the source for streaming only through
// this, so a locked path fails cleanly at prepare-time instead of throwing mid-send, and callers
// never hold a FileStream open across long waits.
public static partial class TransferFileAccess
{
    /// <summary>
    /// 64 * 1024 = 65536 bytes of FileStream buffer, used with SequentialScan.
    /// </summary>
    private const int StreamBufferBytes = 64 * 1024;

    // Readable + Write/Delete-tolerant: lets a concurrently-writing producer keep its handle while
    // we stream a snapshot at the moment the path was offered. Callers must dispose promptly.
    public static FileStream OpenSequentialRead(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, StreamBufferBytes, FileOptions.SequentialScan);

    // Bounded prepare-time probe: every failure mode (lock, privacy, path length, cloud-only stub,
    // stall…) becomes a finite result rather than an app-level hang. Policy belongs to the caller.
    public static readonly TimeSpan DefaultProbeTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Reason and ReasonKey are set together only on a failure from the timeout path. A timed-out
    /// probe comes back Readable with Reason null and no ReasonKey.
    /// </summary>
    public readonly record struct ReadProbe(bool Readable, long Length, string Reason)
    {
        // Canonical key for the human-readable Reason. Reason itself is the key's current English
        // rendering (kept so existing diagnostics/tests that read literal strings still hold); all
        // UI display goes through ReasonKey so the reason explains in the user's language. Left out
        // of deconstruction, so adding it is non-breaking.
        public string? ReasonKey { get; init; }
    }

    /// <summary>
    /// A timeout counts as readable, not as a failure. Only an exception while reading the length
    /// turns it into a rejection.
    /// </summary>
    public static ReadProbe ProbeWithin(string path, TimeSpan timeout)
    {
        // Runs on the thread pool so a blocking open or first read holds a worker thread, not the
        // caller, and the caller returns within roughly the timeout.
        var task = Task.Run(() => Probe(path));
        // Wait returning false does not stop the probe. The task keeps running on its pool thread,
        // and its result is never read.
        if (task.Wait(timeout))
            return task.Result;

        // Blocked on open or a hydrating first read (cloud placeholder). Best-effort length for the
        // count line; the stuck worker thread is abandoned to finish or die with its own I/O.
        try { return new ReadProbe(Readable: true, Length: new FileInfo(path).Length, Reason: null!); }
        catch (Exception ex) { return new ReadProbe(Readable: false, Length: 0, Reason: DescribeFailure(ex)) { ReasonKey = FailureReasonKey(ex) }; }
    }

    // Human, non-jargon rationale in the user's language.
    public static string DescribeFailure(Exception ex) => Loc.T(FailureReasonKey(ex));

    // True only for the genuine "another process holds it open" win32 pair — never for data
    // corruption, missing file, or permission failures (those have their own reasons and must not
    // be misfiled as a locked file).
    public static bool IsSharingViolation(IOException io) =>
        unchecked((uint)io.HResult) is 0x80070020u or 0x80070021u // SHARING / LOCK_VIOLATION
        || (OperatingSystem.IsWindows() && (io.HResult & 0xFFFF) is 32 or 33);

    // Canonical human-readable reason key. Locked is split out of the shared Permission/Unavailable
    // buckets so the rejection screen can say "the file is locked" instead of a generic
    // "permission denied".
    public static string FailureReasonKey(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "Send_RejectReason_Permission",
        IOException io when IsSharingViolation(io) => "Send_RejectReason_Locked",
        FileNotFoundException or DirectoryNotFoundException => "Send_RejectReason_Gone",
        PathTooLongException => "Send_RejectReason_PathTooLong",
        _ => "Send_RejectReason_Unavailable"
    };
}

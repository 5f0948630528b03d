using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace VellaTor.Core.Sync;

/// <summary>
/// A request from the UI for the background service to resolve a preserved-local entry.
///
/// The service publishes a listing, the UI writes a request, the service consumes it and writes
/// a result, and the UI reads the result. The UI never opens the service's database.
/// </summary>
public sealed record PreservedLocalRequest(
    string RequestId,
    string RelativePath,
    string Action,
    string? HoldKind = null,
    string? HoldFingerprint = null);

public sealed record PreservedLocalResult(
    string RequestId,
    string Outcome,
    string? Detail);

/// <summary>
/// Filesystem queue between the UI (which writes a request) and the background service (which
/// consumes it). Each request is its own file named after its id. Results are written atomically:
/// the service writes <c>&lt;id&gt;.result</c> under a staging path and renames it into place, so a
/// reader that sees the result file also sees the full JSON.
///
/// Why not a channel file: each request is a discrete file, so a consumer doing a
/// read-then-delete cannot lose one that lands between its read and its delete.
/// </summary>
public static class PreservedLocalRequestQueue
{
    public const string DirectoryName = "preserved-resolve";

    /// <summary>
    /// Fixed, derivable id for the confirmation result of the restore-shared-copy action.
    /// </summary>
    public static string RestoreCompletionId(string requestId) => requestId + "-restored";

    /// <summary>
    /// How long a result file may sit unconsumed before the service sweeps it. A result nobody
    /// collects in a day belongs to a UI that no longer exists, so leaving it behind only grows a
    /// queue directory the service scans every pass.
    /// </summary>
    public static readonly TimeSpan ResultRetention = TimeSpan.FromHours(24);

    public static string ResolveDirectory(string serviceRoot) => Path.Combine(serviceRoot, DirectoryName);

    /// <summary>The UI calls this. Atomically writes a request the service will pick up.</summary>
    public static bool TryWriteRequest(string serviceRoot, PreservedLocalRequest request)
    {
        // Validated on BOTH sides: the service re-checks what is on disk, because this folder is
        // readable and writable by anything running as the same account. RequestId is
        // interpolated into result and staging filenames, so a separator or control character in
        // it would escape the directory.
        if (string.IsNullOrWhiteSpace(request.RequestId) || !IsSafeId(request.RequestId)) return false;
        if (!PreservedLocalResolution.IsSafeRelativePath(request.RelativePath)) return false;
        if (!PreservedLocalResolution.TryParseAction(request.Action, out _)) return false;
        try
        {
            var dir = ResolveDirectory(serviceRoot);
            Directory.CreateDirectory(dir);
            // The file name comes straight from the id, and an existing request with the same id
            // is replaced.
            WriteAtomic(Path.Combine(dir, request.RequestId + ".request"), JsonSerializer.Serialize(request));
            return true;
        }
        catch { return false; }
    }

    /// <summary>The service calls this. Drains all pending request files.</summary>
    /// <remarks>
    /// Also sweeps results that nobody collected within <see cref="ResultRetention"/>, so the
    /// state directory stays bounded even if a UI crashes between writing a request and reading
    /// its result.
    /// </remarks>
    public static IReadOnlyList<PreservedLocalRequest> Drain(string serviceRoot)
    {
        var batch = new List<PreservedLocalRequest>();
        try
        {
            var dir = ResolveDirectory(serviceRoot);
            if (!Directory.Exists(dir)) return batch;
            // The sweep only removes result and staging files. Pending request files are never
            // aged out here.
            SweepStale(dir);
            // Staging files end in a GUID rather than ".request", so a request still being written
            // is never picked up.
            foreach (var path in Directory.EnumerateFiles(dir, "*.request"))
            {
                PreservedLocalRequest? request = null;
                try
                {
                    request = JsonSerializer.Deserialize<PreservedLocalRequest>(File.ReadAllText(path));
                }
                catch { /* drained and discarded */ }
                // The file is deleted whether or not it parsed or passed validation, so a
                // malformed file is not retried every tick. A request is also gone from disk
                // before the caller acts on it.
                try { File.Delete(path); } catch { }
                // This is the service-side recheck of everything TryWriteRequest validated,
                // because the file on disk may not have come from that method.
                if (request is not null && IsSafeId(request.RequestId)
                    && PreservedLocalResolution.IsSafeRelativePath(request.RelativePath)
                    && PreservedLocalResolution.TryParseAction(request.Action, out _))
                {
                    batch.Add(request);
                }
            }
        }
        catch { /* next service tick */ }
        return batch;
    }

    /// <summary>
    /// The service calls this. Atomic: the answer is staged on a unique path and renamed into
    /// place, same as the listing. Overwrites any existing result.
    /// </summary>
    public static void WriteResult(string serviceRoot, PreservedLocalResult result)
        => TryWriteResult(serviceRoot, result);

    public static bool TryWriteResult(string serviceRoot, PreservedLocalResult result)
    {
        return TryWriteResult(serviceRoot, result, overwrite: true);
    }

    /// <summary>
    /// Writes a result only when none exists yet; a result already in place also counts as
    /// success.
    /// </summary>
    public static bool TryWriteResultIfAbsent(string serviceRoot, PreservedLocalResult result)
        => TryWriteResult(serviceRoot, result, overwrite: false);

    private static bool TryWriteResult(string serviceRoot, PreservedLocalResult result, bool overwrite)
    {
        try
        {
            if (!IsSafeId(result.RequestId)) return false;
            var dir = ResolveDirectory(serviceRoot);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, result.RequestId + ".result");
            var staging = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                // CreateNew fails rather than reuse an existing staging file. The flush to disk
                // runs before the rename, so the renamed file already holds the full JSON.
                using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, result);
                    stream.Flush(flushToDisk: true);
                }
                try
                {
                    VellaTor.Core.Transfers.ManualTransferBatchStorage.Move(staging, path, overwrite);
                }
                catch (IOException) when (!overwrite && File.Exists(path))
                {
                    return true;
                }
                if (!OperatingSystem.IsWindows()) VellaTor.Core.Transfers.ManualTransferBatchStorage.FlushDirectory(dir);
                return true;
            }
            finally
            {
                // After a successful move the staging file no longer exists. On any early return
                // or failure, this removes it.
                if (File.Exists(staging)) File.Delete(staging);
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// The relative paths with a request file still pending for the given action. The UI matches
    /// them against candidates to decide, when the result file vanishes, whether the service
    /// consumed the request or it is stranded because the service is not running.
    /// </summary>
    public static IReadOnlySet<string> PendingRequestPaths(string serviceRoot, string action)
    {
        var paths = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            var dir = ResolveDirectory(serviceRoot);
            if (!Directory.Exists(dir)) return paths;
            foreach (var path in Directory.EnumerateFiles(dir, "*.request"))
            {
                try
                {
                    var request = JsonSerializer.Deserialize<PreservedLocalRequest>(File.ReadAllText(path));
                    // The action is matched ordinally on the raw string, so "keep" and
                    // "keep-and-republish" are treated as different here even though both parse to
                    // the same action.
                    if (request is not null && string.Equals(request.Action, action, StringComparison.Ordinal))
                        paths.Add(request.RelativePath);
                }
                catch { }
            }
        }
        catch { }
        return paths;
    }

    /// <summary>The UI calls this to look for a completed request.</summary>
    public static PreservedLocalResult? TryTakeResult(string serviceRoot, string requestId)
    {
        try
        {
            if (!IsSafeId(requestId)) return null;
            var path = Path.Combine(ResolveDirectory(serviceRoot), requestId + ".result");
            if (!File.Exists(path)) return null;
            var result = JsonSerializer.Deserialize<PreservedLocalResult>(File.ReadAllText(path));
            // The result is removed once read, so each answer is handed out at most once unless
            // the delete fails. A file that fails to parse stays until the sweep removes it.
            try { File.Delete(path); } catch { }
            return result;
        }
        catch { return null; }
    }

    /// <summary>
    /// A request id becomes part of a filename (<c>{id}.request</c>, <c>{id}.result</c>), so it
    /// must never carry a path separator, control character, or any character outside a small
    /// identifier alphabet: the queue directory can be written by anything running as the same
    /// account.
    /// </summary>
    private static bool IsSafeId(string? id)
    {
        // Only ASCII letters, digits and '-' are allowed, with at most 64 characters. No dot,
        // separator or control character can reach a file name.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 64) return false;
        foreach (var character in id)
        {
            if (!char.IsAsciiLetterOrDigit(character) && character != '-') return false;
        }
        return true;
    }

    private static void SweepStale(string dir)
    {
        // Age is judged by last write time. Example: a result last written 25 hours ago is
        // deleted, and one written 23 hours ago is kept.
        var threshold = DateTime.UtcNow - ResultRetention;
        // "*.tmp-*" matches request and result staging files left behind by writers that stopped
        // before renaming.
        foreach (var pattern in new[] { "*.result", "*.tmp-*" })
        {
            foreach (var path in Directory.EnumerateFiles(dir, pattern))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(path) < threshold) File.Delete(path);
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Stages JSON on a unique path and renames it into place, so a request file that exists is
    /// always complete.
    /// </summary>
    private static void WriteAtomic(string path, string contents)
    {
        var staging = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(staging, contents);
            File.Move(staging, path, overwrite: true);
        }
        catch
        {
            // The staging file is removed before rethrowing, so the caller's catch reports failure
            // without leaving a partial file behind.
            try { File.Delete(staging); } catch { }
            throw;
        }
    }
}

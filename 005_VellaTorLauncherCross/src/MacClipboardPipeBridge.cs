/*
 * Reads clipboard bytes on macOS by running a JavaScript for Automation script through osascript,
 * with optional input sent on stdin and the reply read from stdout. ReadWithStatusAsync checks the
 * platform and runs ReadWithStatusCoreAsync on the thread pool. That method starts the child and
 * drains stdout, stderr and stdin together under one deadline, then parses the reply as "none", an
 * exact "refused:" word, or "data:" followed by base64. Each failure maps to a FailureCode and is
 * reported through Telemetry only when that operation's DiagNoticeEpisode allows it; episodes live
 * in a shared static dictionary. Intermediate buffers are zeroed, and any started child is killed
 * if still running and then disposed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross;

internal static class MacClipboardPipeBridge
{
    /// <summary>
    /// Keyed by operation and by operation plus "-terminate"; shared by concurrent calls, which is
    /// why a ConcurrentDictionary is used, and entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DiagNoticeEpisode> Episodes = new();

    /// <summary>
    /// Succeeded with null Bytes means the script answered "none"; ExitCode stays null when the
    /// child never got as far as exiting normally.
    /// </summary>
    internal readonly record struct ReadResult(
        bool Succeeded,
        byte[]? Bytes,
        FailureCode Failure = FailureCode.None,
        int? ExitCode = null,
        long ElapsedMilliseconds = 0
    );

    /// <summary>
    /// BoardUnavailable through CaptureDecode come from the script's own refusal replies via
    /// ParseRefusal; the earlier codes name the bridge stage that threw.
    /// </summary>
    internal enum FailureCode
    {
        None,
        UnsupportedPlatform,
        ProcessStart,
        Pipe,
        ChildExit,
        Timeout,
        Bounds,
        Frame,
        Base64,
        BoardUnavailable,
        ItemCount,
        RevisionChanged,
        CaptureSize,
        CaptureDecode,
    }

    /// <summary>
    /// Caps both maxBytes and the stdin input: 64 * 1024 * 1024 = 67,108,864 bytes.
    /// </summary>
    internal const int MaxRawImageBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Discards the status, so a null result means either a failure or an empty clipboard answer.
    /// </summary>
    internal static async Task<byte[]?> ReadAsync(
        string script,
        byte[]? input,
        int maxBytes,
        string operation
    ) => (await ReadWithStatusAsync(script, input, maxBytes, operation).ConfigureAwait(false)).Bytes;

    internal static Task<ReadResult> ReadWithStatusAsync(
        string script,
        byte[]? input,
        int maxBytes,
        string operation
    )
    {
        // Returns at once without starting a process or reporting telemetry.
        if (!OperatingSystem.IsMacOS())
        {
            return Task.FromResult(new ReadResult(false, null, FailureCode.UnsupportedPlatform));
        }

        // Uses a fixed ten-second deadline and runs the core off the caller's thread.
        return Task.Run(() =>
            ReadWithStatusCoreAsync(
                script,
                input,
                maxBytes,
                operation,
                Process.Start,
                TimeSpan.FromSeconds(10)
            )
        );
    }

    /// <summary>
    /// The launcher and deadline are parameters; the public entry passes Process.Start and ten
    /// seconds.
    /// </summary>
    internal static async Task<ReadResult> ReadWithStatusCoreAsync(
        string script,
        byte[]? input,
        int maxBytes,
        string operation,
        Func<ProcessStartInfo, Process?> startProcess,
        TimeSpan deadline
    )
    {
        var episode = Episodes.GetOrAdd(operation, _ => new DiagNoticeEpisode());
        var terminationEpisode = Episodes.GetOrAdd(operation + "-terminate", _ => new DiagNoticeEpisode());
        Process? process = null;
        Task<byte[]>? stdoutRead = null;
        Task<byte[]>? stderrRead = null;
        Task? stdinPump = null;
        Task? processExit = null;
        var elapsed = Stopwatch.StartNew();
        // failure is reassigned before each step so the catch block can tell which stage threw.
        var failure = FailureCode.ProcessStart;
        int? exitCode = null;
        // The deadline starts counting here, so the bounds check and process start share the same
        // budget as the pumps.
        using var timeout = new CancellationTokenSource(deadline);
        try
        {
            failure = FailureCode.Bounds;
            if (maxBytes < 1 || maxBytes > MaxRawImageBytes || input is { Length: > MaxRawImageBytes })
            {
                throw new InvalidDataException("Clipboard bridge input limit exceeded.");
            }

            failure = FailureCode.ProcessStart;
            var started = startProcess(
                new ProcessStartInfo
                {
                    FileName = "/usr/bin/osascript",
                    ArgumentList = { "-l", "JavaScript", "-e", script },
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }
            );
            if (started is null)
            {
                throw new IOException("Clipboard bridge did not start.");
            }

            process = started;
            failure = FailureCode.Pipe;
            // Base64 length of maxBytes plus 32 bytes of slack for the "data:" prefix and
            // whitespace; for maxBytes 1000, (1002 / 3) = 334, 4 * 334 + 32 = 1368. At the 64 MiB
            // cap this is 89,478,520, which still fits in an int.
            var outputLimit = checked(4 * ((maxBytes + 2) / 3) + 32);
            stdoutRead = ReadBoundedAsync(process.StandardOutput.BaseStream, outputLimit, timeout.Token);
            // Stderr is drained so the child cannot stall on a full pipe; its content is capped at
            // 16 KiB and never used.
            stderrRead = ReadBoundedAsync(process.StandardError.BaseStream, 16 * 1024, timeout.Token);
            stdinPump = WriteInputAsync(process.StandardInput.BaseStream, input, timeout.Token);
            processExit = process.WaitForExitAsync(timeout.Token);
            // The first task to fault ends the wait; stdout going over its limit throws
            // InvalidDataException while failure is still Pipe, and the catch turns that into
            // Bounds.
            await WaitForPumpsAsync([stdoutRead, stderrRead, stdinPump, processExit], timeout.Token).ConfigureAwait(false);
            exitCode = process.ExitCode;
            failure = FailureCode.ChildExit;
            if (exitCode != 0)
            {
                throw new IOException("Clipboard bridge failed.");
            }

            // Trim drops the trailing newline so the exact comparisons below can match.
            var text = Encoding.ASCII.GetString(await stdoutRead.ConfigureAwait(false)).Trim();
            timeout.Token.ThrowIfCancellationRequested();
            if (text == "none")
            {
                episode.Clear();
                return new ReadResult(true, null, FailureCode.None, exitCode, elapsed.ElapsedMilliseconds);
            }

            // Any text that is not an exact refusal word gives None and falls through to the
            // data-marker check.
            failure = ParseRefusal(text);
            if (failure != FailureCode.None)
            {
                throw new InvalidOperationException("Clipboard capture refused.");
            }

            failure = FailureCode.Frame;
            if (!text.StartsWith("data:", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Clipboard bridge returned no data marker.");
            }

            failure = FailureCode.Base64;
            // Skips the five characters of "data:"; a malformed payload throws FormatException,
            // which is reported as Base64.
            var decoded = Convert.FromBase64String(text[5..]);
            failure = FailureCode.Bounds;
            // The stdout bound leaves slack, so the decoded length is checked again against the
            // exact maxBytes.
            if (decoded.Length > maxBytes)
            {
                CryptographicOperations.ZeroMemory(decoded);
                throw new InvalidDataException("Clipboard bridge output limit exceeded.");
            }

            // The deadline may have passed during decoding; the bytes are wiped so that a late
            // result is never returned.
            if (timeout.IsCancellationRequested)
            {
                CryptographicOperations.ZeroMemory(decoded);
                timeout.Token.ThrowIfCancellationRequested();
            }
            episode.Clear();
            return new ReadResult(true, decoded, FailureCode.None, exitCode, elapsed.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            // Only a cancellation caused by this call's own deadline counts as Timeout; other
            // exceptions keep the stage code set before the step that threw.
            if (ex is OperationCanceledException && timeout.IsCancellationRequested)
            {
                failure = FailureCode.Timeout;
            }
            else if (ex is InvalidDataException && failure == FailureCode.Pipe)
            {
                failure = FailureCode.Bounds;
            }
            ReportFailure(operation, failure, exitCode, elapsed.ElapsedMilliseconds);
            return new ReadResult(false, null, failure, exitCode, elapsed.ElapsedMilliseconds);
        }
        finally
        {
            try
            {
                // Cancelling stops any pump still running; an exception from Cancel is ignored so
                // cleanup continues.
                timeout.Cancel();
            }
            catch
            {
            }
            if (stdoutRead is not null)
            {
                // Wipes the raw stdout buffer without awaiting it; the decoded array returned to
                // the caller is a separate array and is not affected.
                _ = ClearReadResultAsync(stdoutRead);
            }

            if (stderrRead is not null)
            {
                _ = ClearReadResultAsync(stderrRead);
            }

            if (stdinPump is not null)
            {
                _ = ObservePumpAsync(stdinPump);
            }

            if (processExit is not null)
            {
                _ = ObservePumpAsync(processExit);
            }

            if (process is not null)
            {
                // Runs after cancellation so the pumps have been told to stop before the child is
                // killed and its pipes are released.
                await TerminateAndDisposeAsync(process, operation, terminationEpisode).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Awaits tasks one at a time as each finishes, so a fault surfaces as soon as that task ends
    /// instead of after all of them. WaitAsync lets the token interrupt the wait. With an empty
    /// list only the token is checked.
    /// </summary>
    internal static async Task WaitForPumpsAsync(
        IEnumerable<Task> pumps,
        CancellationToken token
    )
    {
        var pending = pumps.ToList();
        while (pending.Count != 0)
        {
            var completed = await Task.WhenAny(pending).WaitAsync(token).ConfigureAwait(false);
            await completed.ConfigureAwait(false);
            pending.Remove(completed);
        }

        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Kills the whole process tree and waits at most one second; a TimeoutException from that
    /// wait, or an error from Kill or Dispose, marks the cleanup as failed. Dispose is attempted in
    /// every case.
    /// </summary>
    private static async Task TerminateAndDisposeAsync(
        Process process,
        string operation,
        DiagNoticeEpisode episode
    )
    {
        var cleanupFailed = false;
        Task? processOutcome = null;
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                processOutcome = process.WaitForExitAsync(CancellationToken.None);
                await processOutcome.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
        }
        catch
        {
            cleanupFailed = true;
        }
        finally
        {
            if (processOutcome is not null)
            {
                // If the one-second wait gave up, the exit task is still observed so any later
                // exception from it is not left unobserved.
                _ = ObservePumpAsync(processOutcome);
            }

            try
            {
                process.Dispose();
            }
            catch
            {
                cleanupFailed = true;
            }
        }

        // A clean termination clears the "-terminate" episode, so a later cleanup failure for this
        // operation is evaluated afresh.
        if (!cleanupFailed)
        {
            episode.Clear();
        }
        else if (episode.ShouldReport(operation + "-terminate"))
        {
            Telemetry.CaptureNotice(
                "macOS clipboard bridge could not be terminated or disposed.",
                "clipboard",
                operation + "-terminate"
            );
        }
    }

    /// <summary>
    /// Waits for the read, wipes whatever bytes it produced, and swallows its exception if it was
    /// cancelled or over its limit.
    /// </summary>
    internal static async Task ClearReadResultAsync(Task<byte[]> read)
    {
        try
        {
            CryptographicOperations.ZeroMemory(await read.ConfigureAwait(false));
        }
        catch
        {
            // The caller already has the initiating failure; this finalizer only
            // observes a cancelled output task and clears any completed capture.
        }
    }

    private static async Task ObservePumpAsync(Task pump)
    {
        try
        {
            await pump.ConfigureAwait(false);
        }
        catch
        {
            // The caller already has the initiating failure; this observes the
            // cancelled pump task so no observable task exception is left behind.
        }
    }

    /// <summary>
    /// Needs an exact match on the already-trimmed text; for example, "refused:item-count" gives
    /// ItemCount.
    /// </summary>
    internal static FailureCode ParseRefusal(string output) => output switch
    {
        "refused:board-unavailable" => FailureCode.BoardUnavailable,
        "refused:item-count" => FailureCode.ItemCount,
        "refused:revision-changed" => FailureCode.RevisionChanged,
        "refused:capture-size" => FailureCode.CaptureSize,
        "refused:capture-decode" => FailureCode.CaptureDecode,
        _ => FailureCode.None,
    };

    /// <summary>
    /// A null exit code prints "unknown"; elapsed is clamped to 0..60000, so 75000 ms prints as
    /// 60000.
    /// </summary>
    internal static string FailureDiagnostic(
        FailureCode code,
        int? exitCode,
        long elapsedMilliseconds
    ) => $"macOS clipboard capture failed stage={FailureStage(code)} code={code} childExit={exitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown"} "
        + $"elapsedMs={Math.Clamp(elapsedMilliseconds, 0L, 60_000L)}; no clipboard content recorded.";

    /// <summary>
    /// None and UnsupportedPlatform fall through to "unavailable".
    /// </summary>
    private static string FailureStage(FailureCode code) => code switch
    {
        FailureCode.ProcessStart => "process-start",
        FailureCode.Pipe => "pipe",
        FailureCode.ChildExit => "process-exit",
        FailureCode.Timeout => "deadline",
        FailureCode.Bounds => "bounds",
        FailureCode.Frame => "frame",
        FailureCode.Base64 => "base64-decode",
        FailureCode.CaptureDecode => "capture-decode",
        FailureCode.BoardUnavailable or FailureCode.ItemCount or FailureCode.RevisionChanged
            or FailureCode.CaptureSize => "producer",
        _ => "unavailable",
    };

    /// <summary>
    /// Clears an existing episode only and never creates one.
    /// </summary>
    internal static void ClearFailure(string operation)
    {
        if (Episodes.TryGetValue(operation, out var episode))
        {
            episode.Clear();
        }
    }

    internal static void ReportFailure(
        string operation,
        FailureCode code,
        int? exitCode,
        long elapsedMilliseconds
    )
    {
        var episode = Episodes.GetOrAdd(operation, _ => new DiagNoticeEpisode());
        // The key joins operation and code, for example "paste:Timeout", so each failure code is
        // passed to the episode under its own key.
        if (episode.ShouldReport(operation + ":" + code))
        {
            Telemetry.CaptureNotice(
                FailureDiagnostic(code, exitCode, elapsedMilliseconds),
                "clipboard",
                operation
            );
        }
    }

    internal static async Task WriteInputAsync(
        Stream input,
        byte[]? bytes,
        CancellationToken token
    )
    {
        // The copy is wiped in finally, leaving the caller's array intact. The stream is closed in
        // every case so the script sees end of input; null or empty input only flushes and closes.
        var owned = bytes?.ToArray();
        try
        {
            if (owned is { Length: > 0 })
            {
                await input.WriteAsync(owned, token).ConfigureAwait(false);
            }

            await input.FlushAsync(token).ConfigureAwait(false);
        }
        finally
        {
            if (owned is not null)
            {
                CryptographicOperations.ZeroMemory(owned);
            }

            input.Close();
        }
    }

    /// <summary>
    /// Reads 8 KiB chunks until end of stream and throws before storing a chunk that would exceed
    /// the limit. With a limit of 10000, chunks of 8192 and 2000 reach 10192 and throw. A limit of
    /// 0 accepts only an empty stream.
    /// </summary>
    internal static async Task<byte[]> ReadBoundedAsync(
        Stream input,
        int limit,
        CancellationToken token
    )
    {
        if (limit < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        using var output = new MemoryStream();
        var buffer = new byte[8192];
        try
        {
            while (true)
            {
                var count = await input.ReadAsync(buffer, token).ConfigureAwait(false);
                if (count == 0)
                {
                    // ToArray returns a copy, so wiping the stream's internal buffer in finally
                    // leaves the returned bytes intact.
                    return output.ToArray();
                }

                if (output.Length + count > limit)
                {
                    throw new InvalidDataException("Clipboard bridge stream limit exceeded.");
                }

                output.Write(buffer, 0, count);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
            if (output.TryGetBuffer(out var captured))
            {
                CryptographicOperations.ZeroMemory(captured.AsSpan());
            }
        }
    }
}

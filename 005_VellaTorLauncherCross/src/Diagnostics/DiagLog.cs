using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>
/// The launcher's own diagnostic trace: one line per event in launcher-diag.log beside the other
/// launcher logs, "[TAG] LEVEL message". The file is bounded by <see cref="BoundedLogWriter"/>;
/// writing never throws, so diagnostics can't break the flow that reports them.
/// </summary>
internal static class DiagLog
{
    private const string FileName = "launcher-diag.log";
    private static readonly object Gate = new();

    private static string LogPath => LauncherRuntimeOptions.GetVellaTorPath(FileName);

    /// <summary>A step of a flow that is under way.</summary>
    public static void Step(string tag, string message) => Line(tag, "STEP", message);

    /// <summary>A step that finished as intended.</summary>
    public static void Ok(string tag, string message) => Line(tag, "OK", message);

    public static void Warn(string tag, string message) => Line(tag, "WARN", message);

    /// <summary>A failed operation: what was attempted, why it failed and, when there is one, the
    /// exception's type and message (never its stack, which may carry paths).</summary>
    public static void Fail(string tag, string operation, string reason, Exception? error = null)
    {
        string detail = error is null
            ? $"{operation}: {reason}"
            : $"{operation}: {reason} ({error.GetType().Name}: {error.Message})";
        Line(tag, "FAIL", detail);
    }

    /// <summary>A condition worth grouping: written to the trace and sent as a telemetry notice (when
    /// the user allows reporting) whose fingerprint parts name the episode, so repeated notices of one
    /// cause group together.</summary>
    public static void Notice(string tag, string message, params string[] fingerprint)
    {
        var parts = (fingerprint ?? Array.Empty<string>()).Where(part => !string.IsNullOrEmpty(part)).ToArray();
        Line(tag, "NOTICE", parts.Length > 0 ? message + " [" + string.Join("/", parts) + "]" : message);
        Telemetry.CaptureNotice(message, "launcher-" + tag.ToLowerInvariant(), parts);
    }

    /// <summary>Writes a line as it is; <paramref name="error"/> marks it as an error line.</summary>
    public static void Write(string line) => Write(line, error: false);

    public static void Write(string line, bool error) => Append(error ? "ERROR " + line : line);

    private static void Line(string tag, string level, string message) =>
        Append($"[{tag}] {level} {message}");

    private static void Append(string text)
    {
        try
        {
            var path = LogPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Local time with milliseconds, one event a line.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {text}{Environment.NewLine}";
            lock (Gate)
                BoundedLogWriter.Append(path, line);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The trace is best effort: a full disk or a read-only profile must not stop the launcher.
        }
    }
}

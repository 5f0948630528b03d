/*
 * Keeps recent server exceptions in a process-wide bounded queue and forwards each one to
 * telemetry. A separate counter keeps the all-time total. Readers take a ToArray snapshot, so
 * their lists and stats cover only the retained entries.
 */
using System.Collections.Concurrent;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server.ErrorTracking;

internal static class ErrorTracker
{
    private const int MaxEntries = 1000;
    private const int MaxStackTraceLength = 2000;
    private static readonly ConcurrentQueue<ErrorEntry> _queue = new();
    /// <summary>
    /// Counts every tracked exception, including ones later trimmed from the queue, so it can
    /// exceed the queue length.
    /// </summary>
    private static long _totalErrors;

    public static void Track(Exception ex, string? requestPath, string? correlationId)
    {
        Interlocked.Increment(ref _totalErrors);

        var entry = new ErrorEntry(
            Timestamp: DateTimeOffset.UtcNow,
            ExceptionType: ex.GetType().FullName ?? ex.GetType().Name,
            Message: ex.Message,
            StackTrace: Truncate(ex.StackTrace, MaxStackTraceLength),
            RequestPath: requestPath,
            CorrelationId: correlationId);

        // Concurrent calls can briefly push the count past MaxEntries; the loop below drops the
        // oldest entries until the bound holds again.
        _queue.Enqueue(entry);

        // Trim to keep bounded memory
        while (_queue.Count > MaxEntries)
            _queue.TryDequeue(out _);

        Telemetry.CaptureServerError(ex, requestPath, correlationId);
    }

    public static IReadOnlyList<ErrorEntry> GetRecent(int count = 50)
    {
        var items = _queue.ToArray();
        // Keeps the last count entries, newest first: with 1000 items and count 50 it skips 950. A
        // count above the length skips nothing.
        return items
            .Skip(Math.Max(0, items.Length - count))
            .Reverse()
            .ToList();
    }

    public static ErrorStats GetStats()
    {
        var items = _queue.ToArray();
        var total = Interlocked.Read(ref _totalErrors);
        var oneHourAgo = DateTimeOffset.UtcNow.AddHours(-1);
        // The one-hour window covers only retained entries, so during a burst, errors from earlier
        // in the hour may already be trimmed.
        var lastHour = items.Count(e => e.Timestamp >= oneHourAgo);

        var topTypes = items
            .GroupBy(e => e.ExceptionType)
            .OrderByDescending(g => g.Count())
            .Take(5)
            .Select(g => new ExceptionTypeCount(g.Key, g.Count()))
            .ToList();

        return new ErrorStats(total, lastHour, topTypes);
    }

    public static long TotalErrors => Interlocked.Read(ref _totalErrors);

    private static string? Truncate(string? s, int maxLength)
    {
        if (s == null) return null;
        // For example, a 2500-character trace becomes its first 2000 characters plus the marker.
        return s.Length > maxLength ? s[..maxLength] + "...[truncated]" : s;
    }
}

internal sealed record ErrorEntry(
    DateTimeOffset Timestamp,
    string ExceptionType,
    string Message,
    string? StackTrace,
    string? RequestPath,
    string? CorrelationId);

internal sealed record ErrorStats(
    long TotalErrors,
    int ErrorsLastHour,
    IReadOnlyList<ExceptionTypeCount> TopExceptionTypes);

internal sealed record ExceptionTypeCount(string ExceptionType, int Count);

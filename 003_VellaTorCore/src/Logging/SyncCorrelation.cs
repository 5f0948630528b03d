namespace VellaTor.Core.Logging;

/// <summary>
/// Correlation ids that tie the log entries of one request or sync operation together
/// (<see cref="SyncLogScope.CorrelationId"/>).
/// </summary>
public static class SyncCorrelation
{
    /// <summary>A fresh id: 32 lower-case hex digits, safe in a header and a log line.</summary>
    public static string GenerateCorrelationId() => Guid.NewGuid().ToString("N");
}

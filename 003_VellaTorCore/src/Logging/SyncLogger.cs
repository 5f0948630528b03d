/*
 * Provides structured logging for sync work: a scope that stamps a correlation ID and optional
 * transfer, device and folder identifiers onto entries, plus event methods with fixed event IDs.
 * Callers open the scope with BeginSyncScope, log transfer and device events while it is open,
 * then dispose it so later entries stop carrying those identifiers.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace VellaTor.Core.Logging;

/// <summary>Correlation context applied to log messages.</summary>
public sealed record SyncLogScope(string CorrelationId, string? TransferId = null, string? DeviceId = null, string? FolderId = null, string? Operation = null);

/// <summary>Reusable logging scope and event definitions for all sync operations.</summary>
public static partial class SyncLoggerExtensions
{
    /// <summary>Begins a scope carrying the correlation ID and any identifiers that are set.</summary>
    public static IDisposable BeginSyncScope(this ILogger logger, SyncLogScope scope)
    {
        // CorrelationId and Operation keys are always added, so Operation appears in the scope
        // even when it is null.
        var state = new Dictionary<string, object?>
        {
            ["CorrelationId"] = scope.CorrelationId,
            ["Operation"] = scope.Operation
        };
        // The optional identifiers are added only when set, so unset ones leave no key rather than
        // a null entry.
        if (scope.TransferId != null)
        {
            state["TransferId"] = scope.TransferId;
        }
        if (scope.DeviceId != null)
        {
            state["DeviceId"] = scope.DeviceId;
        }
        if (scope.FolderId != null)
        {
            state["FolderId"] = scope.FolderId;
        }
        // The null-forgiving operator hides that BeginScope's signature allows null.
        return logger.BeginScope(state)!;
    }

    /// <summary>
    /// The LoggerMessage source generator writes these method bodies; template placeholders bind to
    /// parameters by name, and IDs 1000–1004 cover transfers while 1010–1011 cover devices.
    /// </summary>
    [LoggerMessage(EventId = 1000, Level = LogLevel.Information, Message = "Transfer started: {TransferId} file={FileName} size={SizeBytes} from={SourceDevice} to={TargetDevice}")]
    public static partial void LogTransferStarted(this ILogger logger, string transferId, string fileName, long sizeBytes, string sourceDevice, string targetDevice);

    /// <summary>
    /// Chunk index and total render together, for example chunkIndex 3 and totalChunks 10 give
    /// "chunk=3/10".
    /// </summary>
    [LoggerMessage(EventId = 1001, Level = LogLevel.Information, Message = "Transfer progress: {TransferId} chunk={ChunkIndex}/{TotalChunks} bytes={BytesTransferred}")]
    public static partial void LogTransferProgress(this ILogger logger, string transferId, int chunkIndex, int totalChunks, long bytesTransferred);

    [LoggerMessage(EventId = 1002, Level = LogLevel.Information, Message = "Transfer completed: {TransferId} duration={DurationMs}ms totalBytes={TotalBytes}")]
    public static partial void LogTransferCompleted(this ILogger logger, string transferId, long durationMs, long totalBytes);

    /// <summary>
    /// The optional exception is passed to the logger with the entry rather than being a template
    /// placeholder.
    /// </summary>
    [LoggerMessage(EventId = 1003, Level = LogLevel.Warning, Message = "Transfer failed: {TransferId} reason={ReasonCode} {Message}")]
    public static partial void LogTransferFailed(this ILogger logger, string transferId, string reasonCode, string message, Exception? ex = null);

    [LoggerMessage(EventId = 1004, Level = LogLevel.Warning, Message = "Retry attempt: {TransferId} attempt={Attempt}/{MaxAttempts} delay={DelayMs}ms reason={Reason}")]
    public static partial void LogRetryAttempt(this ILogger logger, string transferId, int attempt, int maxAttempts, long delayMs, string reason);

    [LoggerMessage(EventId = 1010, Level = LogLevel.Information, Message = "Device connected: {DeviceId} name={DeviceName}")]
    public static partial void LogDeviceConnected(this ILogger logger, string deviceId, string deviceName);

    [LoggerMessage(EventId = 1011, Level = LogLevel.Information, Message = "Device disconnected: {DeviceId} reason={Reason}")]
    public static partial void LogDeviceDisconnected(this ILogger logger, string deviceId, string reason);
}

namespace VellaTor.Server;

using VellaTor.Core.Data;

/// <summary>
/// Independent test/load participation barrier. It never synchronizes with storage and
/// exists only when this explicitly named environment variable is present.
/// </summary>
internal sealed class TestOnlyRequestBarrier
{
    private int _remaining;
    /// <summary>
    /// RunContinuationsAsynchronously keeps released waiters from running inline on the thread that
    /// calls TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _released = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private TestOnlyRequestBarrier(int participantCount) => _remaining = participantCount;

    /// <summary>
    /// A missing or unparsable value, or a count of 0 or 1, yields no barrier. For example, "4"
    /// makes the first four callers wait for each other.
    /// </summary>
    public static TestOnlyRequestBarrier? FromEnvironment(string variableName)
    {
        return int.TryParse(Environment.GetEnvironmentVariable(variableName), out int count)
            && count > 1
            ? new TestOnlyRequestBarrier(count)
            : null;
    }

    public async Task SignalAndWaitAsync(CancellationToken cancellationToken)
    {
        // The caller that brings the count to zero releases everyone. Later callers drive it
        // negative and pass straight through because the task has already completed.
        if (Interlocked.Decrement(ref _remaining) == 0) _released.TrySetResult();
        // If too few participants arrive within 30 seconds, WaitAsync throws TimeoutException
        // instead of hanging.
        await _released.Task.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
    }
}

/// <summary>
/// Shared scope lookup for the accepted-transfer status path.
/// </summary>
internal static class TransferStatusScopeLookup
{
    /// <summary>
    /// Looks up the folder for a staged record. Removed records may retain only a
    /// historical change event; the live record remains authoritative when present.
    /// </summary>
    public static async Task<string?> GetFolderIdAsync(
        System.Data.Common.DbConnection connection,
        string recordId,
        CancellationToken cancellationToken = default)
    {
        using var cmd = connection.CreateCommand();
        // Prefers the live file_records folder. With no live row, it falls back to the folder of
        // the newest change event for that id. Null means no staged_blobs row, or neither source
        // has a folder.
        cmd.CommandText =
            """
            SELECT COALESCE(fr.folder_id, (
                SELECT ce.folder_id
                FROM change_events ce
                WHERE ce.record_id = sb.id
                ORDER BY ce.event_id DESC
                LIMIT 1
            ))
            FROM staged_blobs sb
            LEFT JOIN file_records fr ON fr.id = sb.id
            WHERE sb.id = @id
            LIMIT 1;
            """;
        cmd.AddParam("@id", recordId);
        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        return value is null or DBNull ? null : Convert.ToString(value);
    }
}

using VellaTor.Core.Data;

namespace VellaTor.Server;

internal sealed partial class ShareLinkFinalizationCoordinator
{
    /// <summary>
    /// Rolls back a started link creation that will not be committed: its finalization row (this
    /// attempt only, never a committed one) is marked failed with <paramref name="reason"/>, or
    /// cleanup_pending when the upload blob was already written so the sweep removes it. A
    /// retry of the same operation then sees a retryable failure instead of an in-progress one.
    /// </summary>
    internal async Task AbortAsync(
        ShareLinkFinalizationScope scope,
        string reason,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        if (scope.Committed || scope.Aborted)
        {
            return;
        }

        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE share_link_finalizations
            SET status = @status, last_error = @reason
            WHERE user_id = @user AND route = @route AND idempotency_key = @operation
              AND attempt_id = @attempt AND status <> 'committed';
            """;
        command.AddParam("@status", scope.BlobWritten ? "cleanup_pending" : "failed");
        command.AddParam("@reason", reason);
        command.AddParam("@user", scope.Input.UserId);
        command.AddParam("@route", scope.Input.Route);
        command.AddParam("@operation", scope.Input.IdempotencyKey ?? "");
        command.AddParam("@attempt", scope.AttemptId);
        await command.ExecuteNonQueryAsync(cancellationToken);
        scope.Aborted = true;
    }
}

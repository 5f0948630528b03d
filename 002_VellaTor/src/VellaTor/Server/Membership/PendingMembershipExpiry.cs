using System.Data.Common;
using System.Globalization;
using VellaTor.Core.Data;

namespace VellaTor.Server.Membership;

/// <summary>
/// BCX1-F25: a pending invitation carries a 14-day <c>invitation_expires_at_utc</c> deadline,
/// but nothing ever moved it past 'pending'. That left the status column saying 'pending' for
/// a row that behaved as expired, and any code that runs on transitions to 'active' could treat
/// an expired invite as accepted. Expiry is now applied at the point a pending read needs it: the
/// status becomes 'expired' in the same transaction, the read is then honest, and the event is
/// an event instead of a recomputation that never persisted.
/// </summary>
internal static class PendingMembershipExpiry
{
    /// <summary>
    /// Rows the caller should notify are dead. Returning them lets the same call site that
    /// expires them also say so, without a second query and without a gap in which the
    /// notification and the state could disagree.
    /// </summary>
    public static async Task<IReadOnlyList<ExpiredPendingMembership>> MarkAsync(
        DbConnection connection,
        DbTransaction transaction,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Rows are read into memory first and the reader is closed before any update runs, since a
        // command generally cannot run on the connection while a reader is still open on it.
        var read = connection.CreateCommand();
        read.Transaction = transaction;
        read.CommandText =
            """
            SELECT id, user_id, invited_by_user_id, invitation_expires_at_utc
            FROM folder_members
            WHERE removed_at_utc IS NULL AND status = 'pending';
            """;

        // The deadline is compared in .NET, not in SQL. This keeps the decision in one place
        // and keeps it immune to timestamp-format drift between platforms.
        var candidates = new List<(string Id, string UserId, string? InvitedBy, string? ExpiryIso)>();
        await using (var reader = await read.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                // Id and user_id are read with GetString, so a null in either column throws and
                // aborts the whole pass.
                candidates.Add((
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3)));
            }
        }

        var expired = new List<ExpiredPendingMembership>();
        foreach (var candidate in candidates)
        {
            // TryParse rather than Parse: a pending row with no or an unreadable deadline
            // must not be treated as live, so it is expired as well.
            if (DateTimeOffset.TryParse(
                    candidate.ExpiryIso,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var expiresAt)
                && expiresAt > nowUtc)
            {
                // The deadline is exclusive: a row whose expiry equals nowUtc is expired, only a
                // strictly later deadline stays pending.
                continue;
            }

            // status='pending' in the WHERE clause is what makes this safe against a concurrent
            // accept or decline: whichever commits first wins, and the loser updates zero rows.
            // Without it, an expiry could overwrite a consent that was committed a moment earlier.
            var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText =
                """
                UPDATE folder_members
                SET status = 'expired'
                WHERE id = @id AND removed_at_utc IS NULL AND status = 'pending';
                """;
            update.AddParam("@id", candidate.Id);
            var changed = await update.ExecuteNonQueryAsync(cancellationToken);
            if (changed > 0)
                // Only rows THIS call expired are returned. 0 means the row moved underneath it
                // (an accept or decline committed for the same id) and there is nothing to tell.
                expired.Add(new ExpiredPendingMembership(candidate.UserId, candidate.InvitedBy));
        }

        // Empty when no pending row is due. The caller owns the transaction; if it rolls back,
        // these rows were never expired and should not be notified.
        return expired;
    }
}

/// <summary>A pending invitation that <see cref="PendingMembershipExpiry.MarkAsync"/> just expired, because its deadline passed before anyone consented.</summary>
internal sealed record ExpiredPendingMembership(string UserId, string? InvitedByUserId);

using System.Data.Common;
using VellaTor.Core.Data;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Server;

/// <summary>
/// Refuses linking a <b>still-active</b> (non-revoked) device unless the request is bearer-bound.
/// Shared by the link-approval and contact-clipboard device-grant flows, each with its own
/// idempotency fingerprint.
/// </summary>
internal static class ExistingDeviceJoinGuard
{
    internal const string ReasonCode = "device_still_active";
    /// <summary>
    /// The fingerprints differ, so the two flows store idempotency results under separate keys.
    /// </summary>
    internal const string ApproveFingerprint = "device-join-approve-" + ReasonCode;
    internal const string GrantFingerprint = "contact-clipboard-grant-" + ReasonCode;

    internal const string Detail =
        "This device is still active on your account. Remove it from your devices first, then approve the link again.";

    /// <returns><c>true</c> when the caller must answer the terminal <see cref="ReasonCode"/> refusal.</returns>
    internal static async Task<bool> RefusesAsync(
        DbConnection db, DbTransaction transaction, string joiningDeviceId, bool bearerBound,
        CancellationToken cancellationToken)
    {
        // A bearer-bound request skips the query and is never refused.
        if (bearerBound)
        {
            return false;
        }

        await using var command = db.CreateCommand();
        // Runs inside the caller's transaction, so the check sees that transaction's view of the
        // devices table.
        command.Transaction = transaction;
        command.CommandText = "SELECT 1 FROM devices WHERE id = @id AND revoked_at_utc IS NULL LIMIT 1;";
        command.AddParam("@id", joiningDeviceId);
        object? row = await command.ExecuteScalarAsync(cancellationToken);
        return row is not null;
    }
}

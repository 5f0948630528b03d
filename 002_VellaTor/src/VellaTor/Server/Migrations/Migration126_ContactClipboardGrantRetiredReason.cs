using System.Data.Common;

namespace VellaTor.Server.Migrations;

/// <summary>
/// A device sign-out must not count as rekey authority. Revoke retires the device's grant rows through the
/// same column the rekey restore puts back, so without a reason one past revoke silently restored every
/// grant a later sign-out had just ended. The reason is an additive column.
/// A Down migration would re-allow exactly the signed-out access this fixes, so it is refused.
/// </summary>
public sealed class Migration126_ContactClipboardGrantRetiredReason : IMigration
{
    public int Version => 126;
    public string Description => "contact_clipboard_device_grants.retired_reason so a sign-out retirement grants no rekey authority";

    /// <summary>
    /// Existing retired grants keep a NULL reason, since this step does not backfill any reason.
    /// </summary>
    public Task UpAsync(DbConnection db) => MigrationRunner.AddColumnIfMissingAsync(db, "contact_clipboard_device_grants", "retired_reason", "TEXT NULL");

    public Task DownAsync(DbConnection db) => throw new NotSupportedException(
        "retired_reason must be kept: dropping it would restore rekey authority to signed-out devices.");
}

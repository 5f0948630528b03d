/*
 * Creates a third enrollment table keyed by the OTP row's auth_id and device. It is filled from
 * the first enrollment table, not from the second. Down changes nothing.
 */
namespace VellaTor.Server.Migrations;

public sealed class Migration092_EmailOtpDeviceEnrollmentsV3 : IMigration
{
    public int Version => 92;
    public string Description => "unique email OTP credential device accounting";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        await using var create = db.CreateCommand();
        create.CommandText = VellaTor.Server.Data.DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS email_otp_device_enrollments_v3 (
    credential_id TEXT NOT NULL,
    device_id TEXT NOT NULL,
    PRIMARY KEY (credential_id, device_id)
);");
        await create.ExecuteNonQueryAsync();

        var rowId = VellaTor.Core.Data.ServerDb.Backend == VellaTor.Core.Data.DbBackend.Postgres
            ? "id" : "rowid";
        await using var copy = db.CreateCommand();
        // Enrollments whose OTP row has a NULL auth_id, or has no matching row, are not copied. DO
        // NOTHING keeps one row per auth_id and device, so a rerun adds nothing.
        copy.CommandText = @$"INSERT INTO email_otp_device_enrollments_v3(credential_id, device_id)
SELECT o.auth_id, e.device_id
FROM email_otp_device_enrollments e
JOIN email_otps o ON o.{rowId} = e.otp_row_id
WHERE o.auth_id IS NOT NULL
ON CONFLICT(credential_id, device_id) DO NOTHING;";
        await copy.ExecuteNonQueryAsync();
    }

    public Task DownAsync(System.Data.Common.DbConnection db) => Task.CompletedTask;
}

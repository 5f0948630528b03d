/*
 * Creates a second enrollment table keyed by credential hash and device. It then copies each
 * enrollment from the first table, looking up the code_hash of its OTP row. Down changes nothing.
 */
namespace VellaTor.Server.Migrations;

public sealed class Migration091_EmailOtpDeviceEnrollmentsV2 : IMigration
{
    public int Version => 91;
    public string Description => "stable email OTP device enrollment accounting";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        await using var create = db.CreateCommand();
        create.CommandText = VellaTor.Server.Data.DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS email_otp_device_enrollments_v2 (
    credential_hash TEXT NOT NULL,
    device_id TEXT NOT NULL,
    PRIMARY KEY (credential_hash, device_id)
);");
        await create.ExecuteNonQueryAsync();

        // The join compares otp_row_id against id on Postgres and against SQLite's implicit rowid
        // otherwise.
        var rowId = VellaTor.Core.Data.ServerDb.Backend == VellaTor.Core.Data.DbBackend.Postgres
            ? "id" : "rowid";
        await using var copy = db.CreateCommand();
        // DO NOTHING merges enrollments whose OTP rows share a code_hash for the same device, and
        // a rerun adds nothing. The inner join drops enrollments whose OTP row no longer exists.
        copy.CommandText = @$"INSERT INTO email_otp_device_enrollments_v2(credential_hash, device_id)
SELECT o.code_hash, e.device_id
FROM email_otp_device_enrollments e
JOIN email_otps o ON o.{rowId} = e.otp_row_id
ON CONFLICT(credential_hash, device_id) DO NOTHING;";
        await copy.ExecuteNonQueryAsync();
    }

    public Task DownAsync(System.Data.Common.DbConnection db) => Task.CompletedTask;
}

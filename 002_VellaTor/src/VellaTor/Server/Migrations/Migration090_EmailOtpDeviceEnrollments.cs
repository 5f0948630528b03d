/*
 * Creates a table pairing an OTP row id with a device id. The composite primary key records each
 * pair once, so repeating the same enrollment cannot add a second row. Down changes nothing.
 */
namespace VellaTor.Server.Migrations;

public sealed class Migration090_EmailOtpDeviceEnrollments : IMigration
{
    public int Version => 90;
    public string Description => "idempotent email OTP device enrollment accounting";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        await using var command = db.CreateCommand();
        command.CommandText = VellaTor.Server.Data.DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS email_otp_device_enrollments (
    otp_row_id BIGINT NOT NULL,
    device_id TEXT NOT NULL,
    PRIMARY KEY (otp_row_id, device_id)
);");
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(System.Data.Common.DbConnection db) => Task.CompletedTask;
}

using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds the <c>device_join_requests.joining_e2e_public_key</c> column
/// carrying the joiner's long-term E2E public key through the
/// pairing request lifecycle (plan-device-pairing §1.1 / §5.3).
///
/// Both endpoints derive the SAME short verification code from this
/// key locally (<c>VerificationCode.FromKeys(approver, joiner)</c>),
/// then eyeball-compare it. Without the key column, the approver
/// would have nothing to compare against and the SAS would always
/// be "???".
///
/// Additive + nullable — legacy rows stay NULL and the listing
/// surface returns <c>joiningKeyAvailable=false</c> so the approver
/// refuses to approve rather than skipping the code check.
/// </summary>
public sealed class Migration032_JoinRequestE2eKey : IMigration
{
    public int Version => 32;

    public string Description => "device_join_requests.joining_e2e_public_key (pairing verification code)";

    /// <summary>
    /// The type is plain TEXT with no NOT NULL, so legacy join requests read NULL, which marks the
    /// key as unavailable.
    /// </summary>
    public Task UpAsync(DbConnection db) => MigrationRunner.AddColumnIfMissingAsync(
        db, "device_join_requests", "joining_e2e_public_key", "TEXT");

    /// <summary>
    /// No-op — additive columns roll forward only.
    /// </summary>
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}

/*
 * Writes a checkout correlation keyed by correlation_id with one insert-or-update statement, then
 * reads it back through GetCheckoutCorrelationDetailed and returns that read. When the id already
 * exists, every column is overwritten, created_at included, so a repeated call replaces the
 * earlier values and restarts the creation time. The write and the read are separate steps; the
 * method does not group them into one transaction.
 */
namespace VellaTor.Server;

internal sealed partial class PaddleBillingStore
{
    /// <summary>
    /// Records a checkout correlation, or refreshes an existing one with the same identity, and
    /// returns the stored row.
    /// </summary>
    public async Task<PaddleCheckoutCorrelationResult> UpsertCheckoutCorrelation(
        string correlationId,
        string priceId,
        string planId,
        string billingPeriod,
        string environment,
        DateTimeOffset expiresAt,
        string purpose = "subscription",
        int intentRevision = 1,
        string? intentDigest = null,
        string? aggregateId = null,
        string source = "app",
        string? upgradeMoment = null
    )
    {
        await using var connection = await OpenConnection();
        await using var command = connection.CreateCommand();
        // ON CONFLICT (correlation_id) needs a unique constraint or index on that column. Both
        // branches set created_at from the database clock, not the application clock.
        command.CommandText =
            """
              INSERT INTO checkout_correlations (
                  correlation_id,
                  price_id,
                  plan_id,
                  environment,
                  expires_at,
                  created_at,
                  purpose,
                  intent_revision,
                  billing_period,
                  intent_digest,
                  aggregate_id,
                  source,
                  upgrade_moment
              )
              VALUES (
                  $correlation_id,
                  $price_id,
                  $plan_id,
                  $environment,
                  $expires_at,
                  now(),
                  $purpose,
                  $intent_revision,
                  $billing_period,
                  $intent_digest,
                  $aggregate_id,
                  $source,
                  $upgrade_moment
              )
              ON CONFLICT (correlation_id) DO UPDATE SET
                  price_id = EXCLUDED.price_id,
                  plan_id = EXCLUDED.plan_id,
                  environment = EXCLUDED.environment,
                  expires_at = EXCLUDED.expires_at,
                  created_at = now(),
                  purpose = EXCLUDED.purpose,
                  intent_revision = EXCLUDED.intent_revision,
                  billing_period = EXCLUDED.billing_period,
                  intent_digest = EXCLUDED.intent_digest,
                  aggregate_id = EXCLUDED.aggregate_id,
                  source = EXCLUDED.source,
                  upgrade_moment = EXCLUDED.upgrade_moment;
            """;
        command.Parameters.AddWithValue("$correlation_id", correlationId);
        command.Parameters.AddWithValue("$price_id", priceId);
        command.Parameters.AddWithValue("$plan_id", planId);
        command.Parameters.AddWithValue("$environment", environment);
        // Expiry is stored as whole Unix seconds, so the sub-second part is dropped; 12:00:00.900
        // UTC is stored the same as 12:00:00.
        command.Parameters.AddWithValue("$expires_at", expiresAt.ToUnixTimeSeconds());
        command.Parameters.AddWithValue("$purpose", purpose);
        command.Parameters.AddWithValue("$intent_revision", intentRevision);
        // A null optional value is sent as DBNull.Value so the column receives SQL NULL.
        command.Parameters.AddWithValue("$billing_period", (object?)billingPeriod ?? DBNull.Value);
        command.Parameters.AddWithValue("$intent_digest", (object?)intentDigest ?? DBNull.Value);
        command.Parameters.AddWithValue("$aggregate_id", (object?)aggregateId ?? DBNull.Value);
        // Only the exact, case-sensitive strings "email" and "app" are kept. Any other value,
        // including "Email" or null, is stored as "app".
        command.Parameters.AddWithValue("$source", (source is "email" or "app") ? source : "app");
        command.Parameters.AddWithValue("$upgrade_moment", (object?)upgradeMoment ?? DBNull.Value);
        await command.ExecuteNonQueryAsync();

        // The row is read back so the caller gets the values in their stored form, such as the
        // truncated expiry and the normalised source.
        var read = await GetCheckoutCorrelationDetailed(correlationId);
        // A missing row right after the write is treated as a failed write, and no result is
        // returned.
        if (read is null)
        {
            throw new InvalidOperationException("Checkout correlation could not be recorded.");
        }

        return read;
    }
}

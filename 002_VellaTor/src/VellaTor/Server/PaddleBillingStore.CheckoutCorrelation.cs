/*
 * Creates or reuses the checkout correlation row that ties a user's chosen Paddle price to later
 * billing events. The request is validated and a catalog price chosen, then a keyed retry is
 * answered from the stored row before any transaction opens. A new row is written in one
 * transaction, together with an inventory reservation and a per-user claim for the
 * founder_lifetime plan, so they commit or roll back as a unit.
 */
using System.Security.Cryptography;
using VellaTor.Core.Data;

namespace VellaTor.Server;

internal sealed partial class PaddleBillingStore
{
    /// <summary>
    /// Returns a fresh correlation or an existing one that EnsureSameCheckoutIntent has compared
    /// with this request's price, purpose, revision, digest, aggregate id and attribution.
    /// </summary>
    public async Task<PaddleCheckoutCorrelationResult> CreateCheckoutCorrelationAsync(
        string userId,
        string planId,
        string billingPeriod,
        string? source,
        string? upgradeMoment,
        DateTimeOffset now,
        string? idempotencyKey,
        TimeSpan? lifetime = null,
        string purpose = "subscription",
        bool allowLegacyTeamSubscription = false,
        int intentRevision = 1,
        string? intentDigest = null,
        string? aggregateId = null,
        string? legacyIntentId = null,
        CancellationToken cancellationToken = default)
    {
        purpose = NormalizePurpose(purpose);
        // Team plans under the subscription purpose pass only with allowLegacyTeamSubscription
        // set; the team purpose itself is refused whatever the flag says.
        if (!allowLegacyTeamSubscription && purpose == "subscription"
            && planId.StartsWith("team_", StringComparison.Ordinal))
            throw new InvalidOperationException("Team checkout requires the dedicated managed-Team checkout flow.");
        if (purpose == "team")
            throw new InvalidOperationException("Team checkout requires the dedicated managed-Team checkout flow.");
        if (intentRevision < 1)
            throw new InvalidOperationException("Checkout intent revision must be positive.");
        // The gift price is used only for gift_pro with one_time; other combinations fall back to
        // the ordinary lookup, so purpose gift with plan pro resolves pro's regular price, which
        // the filter below discards unless its Purpose is gift.
        var price = purpose == "gift"
            ? planId == "gift_pro" && billingPeriod == "one_time" ? _catalog.ResolveGift() : null
            : _catalog.Resolve(planId, billingPeriod);
        if (price is null)
            price = _catalog.Resolve(planId, billingPeriod);
        if (purpose == "gift") price = price?.Purpose == "gift" ? price : null;
        if (purpose == "subscription") price = price?.Purpose == "subscription" ? price : null;
        if (price is null)
        {
            throw new InvalidOperationException("The requested Paddle plan and billing period are not configured.");
        }
        var normalizedIdempotency = NormalizeIdempotencyKey(idempotencyKey);
        var normalizedSource = NormalizeAttribution(source, "app");
        var normalizedUpgrade = NormalizeAttribution(upgradeMoment);
        // With no lifetime the row lives 20 minutes: now at 12:00 UTC gives an expiry of 12:20
        // UTC.
        var expiresAt = now.Add(lifetime ?? TimeSpan.FromMinutes(20));
        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync();
        // WAL mode and a 5000 ms busy timeout let concurrent SQLite checkouts wait for the write
        // lock instead of failing at once.
        if (ServerDb.Backend == DbBackend.Sqlite) {
            var pragma = connection.CreateCommand();
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
            await pragma.ExecuteNonQueryAsync();
        }
        // This read takes no lock, so two simultaneous first calls can both miss it; the ON
        // CONFLICT insert and re-read below settle that case.
        if (normalizedIdempotency is not null) {
            var read = connection.CreateCommand();
            read.CommandText = """
            SELECT correlation_id, price_id, plan_id, billing_period, environment,
                   expires_at, purpose, intent_revision, intent_digest, aggregate_id,
                   source, upgrade_moment
            FROM paddle_purchase_correlations
            WHERE user_id = @user_id AND idempotency_key = @idempotency_key
            LIMIT 1;
            """;
            read.AddParam("@user_id", userId);
            read.AddParam("@idempotency_key", normalizedIdempotency);
            await using var result = await read.ExecuteReaderAsync();
            PaddleCheckoutCorrelationResult? existing = null;
            if (await result.ReadAsync()) {
                existing = ReadCheckoutCorrelationResult(result);
                EnsureSameCheckoutIntent(existing, price, purpose, intentRevision,
                    NormalizeIntentDigest(intentDigest), NormalizeAggregateId(aggregateId),
                    normalizedSource, normalizedUpgrade);
                await result.DisposeAsync();
                return existing;
            }
        }
        await using var transaction = await connection.BeginTransactionAsync();
        // The founder lock is taken at the start of the transaction, before the insert and the
        // reservation steps further down.
        if (price.PlanId == "founder_lifetime")
            await LockFounderInventoryAsync(connection, transaction);
        int rows;
        // Without an idempotency key, retries are matched by intent id; locking the user row first
        // stops two such calls for one user from both missing the lookup and both inserting.
        if (normalizedIdempotency is null && !string.IsNullOrWhiteSpace(legacyIntentId)) {
            var lockUser = connection.CreateCommand();
            lockUser.Transaction = transaction;
            // SQLite has no row locks, so a no-op UPDATE takes the database write lock; on either
            // backend a missing user gives no row and the call fails.
            lockUser.CommandText = ServerDb.Backend == DbBackend.Postgres
                ? "SELECT id FROM users WHERE id = @user_id FOR UPDATE;"
                : "UPDATE users SET id = id WHERE id = @user_id;";
            lockUser.AddParam("@user_id", userId);
            bool locked = ServerDb.Backend == DbBackend.Postgres
                ? await lockUser.ExecuteScalarAsync() is not null
                : await lockUser.ExecuteNonQueryAsync() == 1;
            if (!locked)
                throw new InvalidOperationException("Checkout account could not be locked.");
            var read = connection.CreateCommand();
            read.Transaction = transaction;
            read.CommandText = """
            SELECT correlation_id, price_id, plan_id, billing_period, environment,
                   expires_at, purpose, intent_revision, intent_digest, aggregate_id,
                   source, upgrade_moment
            FROM paddle_purchase_correlations
            WHERE user_id = @user_id
              AND intent_id = @intent_id
              AND expires_at >= @now
            ORDER BY created_at DESC
            LIMIT 1;
            """;
            read.AddParam("@user_id", userId);
            read.AddParam("@intent_id", legacyIntentId);
            // Expiry is compared as text, which sorts correctly because every timestamp is written
            // in UTC with the fixed-layout O format.
            read.AddParam("@now", now.UtcDateTime.ToString("O"));
            await using var result = await read.ExecuteReaderAsync(cancellationToken);
            if (await result.ReadAsync(cancellationToken)) {
                var existing = ReadCheckoutCorrelationResult(result);
                EnsureSameCheckoutIntent(existing, price, purpose, intentRevision,
                    NormalizeIntentDigest(intentDigest), NormalizeAggregateId(aggregateId),
                    normalizedSource, normalizedUpgrade);
                // The reader is closed before committing so no result set is open on the
                // connection.
                await result.DisposeAsync();
                await transaction.CommitAsync(cancellationToken);
                return existing;
            } else {
                // With no live match a random key is made, so the insert still carries a key and a
                // conflict can be resolved by re-reading it.
                normalizedIdempotency = Guid.NewGuid().ToString("N");
            }
        }
        var correlationId = Guid.NewGuid().ToString("N");
        var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        // ON CONFLICT DO NOTHING turns a duplicate on any unique constraint into zero affected
        // rows rather than an error.
        insert.CommandText = """
        INSERT INTO paddle_purchase_correlations(
            correlation_id, user_id, environment, plan_id, billing_period, price_id,
            source, upgrade_moment, created_at, expires_at, purpose, intent_id,
            intent_revision, intent_digest, aggregate_id, idempotency_key, updated_at)
        VALUES (@id, @user_id, @environment, @plan_id, @billing_period, @price_id,
                @source, @upgrade_moment, @created_at, @expires_at, @purpose, @intent_id,
                @intent_revision, @intent_digest, @aggregate_id, @idempotency_key, @updated_at)
        ON CONFLICT DO NOTHING;
        """;
        insert.AddParam("@id", correlationId);
        insert.AddParam("@user_id", userId);
        insert.AddParam("@environment", _catalog.Environment);
        insert.AddParam("@plan_id", price.PlanId);
        insert.AddParam("@billing_period", price.BillingPeriod);
        insert.AddParam("@price_id", price.PriceId);
        insert.AddParam("@source", normalizedSource);
        insert.AddParam("@upgrade_moment", normalizedUpgrade);
        insert.AddParam("@created_at", now.UtcDateTime.ToString("O"));
        insert.AddParam("@expires_at", expiresAt.UtcDateTime.ToString("O"));
        insert.AddParam("@purpose", purpose);
        // Intent id prefers the legacy id, then the raw aggregate id, then the new correlation id,
        // so with neither given each row is its own intent.
        insert.AddParam("@intent_id", legacyIntentId ?? aggregateId ?? correlationId);
        insert.AddParam("@intent_revision", intentRevision);
        insert.AddParam("@intent_digest", NormalizeIntentDigest(intentDigest));
        insert.AddParam("@aggregate_id", NormalizeAggregateId(aggregateId));
        insert.AddParam("@idempotency_key", normalizedIdempotency);
        insert.AddParam("@updated_at", now.UtcDateTime.ToString("O"));
        rows = await insert.ExecuteNonQueryAsync();
        // Zero rows means a row for this user and key already exists, so it is re-read inside the
        // transaction, checked and returned; no founder reservation is made on this path.
        if (rows == 0)
        {
            if (normalizedIdempotency is null) throw new InvalidOperationException("Checkout correlation could not be created.");
            var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = """
            SELECT correlation_id, price_id, plan_id, billing_period, environment,
                   expires_at, purpose, intent_revision, intent_digest, aggregate_id,
                   source, upgrade_moment
            FROM paddle_purchase_correlations
            WHERE user_id = @user_id AND idempotency_key = @idempotency_key
            LIMIT 1;
            """;
            cmd.AddParam("@user_id", userId);
            cmd.AddParam("@idempotency_key", normalizedIdempotency);
            await using var result = await cmd.ExecuteReaderAsync();
            if (!await result.ReadAsync()) throw new InvalidOperationException("Checkout correlation conflict could not be resolved.");
            var existing = ReadCheckoutCorrelationResult(result);
            EnsureSameCheckoutIntent(existing, price, purpose, intentRevision,
                NormalizeIntentDigest(intentDigest), NormalizeAggregateId(aggregateId), normalizedSource, normalizedUpgrade);
            await result.DisposeAsync();
            await transaction.CommitAsync();
            return existing;
        }
        // Any throw from here leaves the transaction uncommitted, and disposing it rolls back the
        // correlation insert too.
        if (price.PlanId == "founder_lifetime")
        {
            // Stale reservations are expired first so the claim check and capacity update below
            // run against that state.
            await ExpireFounderReservationsAsync(connection, transaction, now);
            var existing = connection.CreateCommand();
            existing.Transaction = transaction;
            existing.CommandText = """
            SELECT status FROM founder_lifetime_claims
            WHERE user_id = @user_id
            LIMIT 1;
            """;
            existing.AddParam("@user_id", userId);
            var status = await existing.ExecuteScalarAsync();
            // A claim row in any status means the user already used the offer.
            if (status is not null) throw new InvalidOperationException("This account already used the Founder Lifetime offer.");
            // Only one affected row counts as a reservation: with a cap of 100 and 60 reserved
            // plus 40 granted, the guard matches nothing and sold out is thrown.
            var inventoryStatement = """
            UPDATE founder_lifetime_inventory
            SET reserved_count = reserved_count + 1,
                updated_at = @updated_at
            WHERE id = 1
              AND reserved_count + granted_count < @cap;
            """;
            var updated = await ExecuteAsync(connection, transaction,
                inventoryStatement, command => {
                    command("@updated_at", now.UtcDateTime.ToString("O"));
                });
            if (updated != 1) throw new FounderLifetimeSoldOutException();
            // The claim reuses the checkout's correlation id and expiry.
            await ExecuteAsync(connection, transaction,
                """
                INSERT INTO founder_lifetime_claims(
                    correlation_id, user_id, price_id, status, reserved_at, expires_at, updated_at)
                VALUES (@id, @user_id, @price_id, 'reserved', @reserved_at, @expires_at, @updated_at);
                """, command => {
                    command("@id", correlationId);
                    command("@user_id", userId);
                    command("@price_id", price.PriceId);
                    command("@reserved_at", now.UtcDateTime.ToString("O"));
                    command("@expires_at", expiresAt.UtcDateTime.ToString("O"));
                    command("@updated_at", now.UtcDateTime.ToString("O"));
                });
        }
        if (_beforeCheckoutCommitHook is not null)
            await _beforeCheckoutCommitHook();
        // Cancellation is checked just before commit, so a cancelled call stores nothing.
        cancellationToken.ThrowIfCancellationRequested();
        await transaction.CommitAsync(cancellationToken);
        // Built from the same normalized values that were inserted, matching what a later keyed
        // retry reads back.
        return new PaddleCheckoutCorrelationResult(
            correlationId,
            price.PriceId,
            price.PlanId,
            price.BillingPeriod,
            _catalog.Environment,
            expiresAt,
            purpose,
            intentRevision,
            NormalizeIntentDigest(intentDigest),
            NormalizeAggregateId(aggregateId),
            normalizedSource,
            normalizedUpgrade);
    }
}

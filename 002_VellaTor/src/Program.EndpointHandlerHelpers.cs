using System.Data.Common;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;
using VellaTor.Server;
using VellaTor.Server.ContactClipboard;
using VellaTor.Server.Services;

/// <summary>
/// Members that Program.EndpointHandlers's EndpointHandlers (checkout, device join, remote desktop) read and
/// that nothing declared.
/// </summary>
internal partial class Program
{
    /// <summary>The managed remote desktop relay; the start sets it beside <see cref="tunnelBroker"/>.</summary>
    internal static RemoteDesktopSessionBroker? remoteDesktopBroker;

    /// <summary>
    /// Whether sales are open to this account: the account takes part in monetization and this
    /// relay's payments mode lets it change anything at the billing provider. With payments off
    /// (the default) nobody can check out.
    /// </summary>
    internal static bool IsPremiumUser(UserRecord user)
        => user.MonetizationEligible && PaymentsModeConfiguration.AllowsExternalMutations(options.PaymentsMode);

    /// <summary>
    /// The idempotency key of a checkout request: the Idempotency-Key header, else the key the
    /// caller passes explicitly, else the body's key. A header and a body key that disagree are
    /// refused, as is a key that is too long or holds control characters. When
    /// <paramref name="requireKey"/> is true the caller has already established that the request
    /// carries no key of its own (the signed-in checkout then deduplicates by its legacy intent
    /// id), so no key is resolved.
    /// </summary>
    internal static (string? Key, IResult? Failure) ResolveCheckoutMutationKey(
        HttpRequest request,
        string? bodyKey,
        string? explicitKey,
        bool requireKey)
    {
        if (requireKey)
        {
            return (null, null);
        }

        var header = request.Headers["Idempotency-Key"].FirstOrDefault()?.Trim();
        var body = bodyKey?.Trim();
        if (!string.IsNullOrEmpty(header) && !string.IsNullOrEmpty(body) && !string.Equals(header, body, StringComparison.Ordinal))
        {
            return (null, ProblemResult(400, "idempotency_key_mismatch", "The Idempotency-Key header and the body key differ."));
        }

        var key = !string.IsNullOrEmpty(header) ? header
            : !string.IsNullOrWhiteSpace(explicitKey) ? explicitKey.Trim()
            : string.IsNullOrEmpty(body) ? null : body;
        if (key is not null && (key.Length > 200 || key.Any(char.IsControl)))
        {
            return (null, ProblemResult(400, "invalid_idempotency_key", "The idempotency key must be at most 200 printable characters."));
        }

        return (key, null);
    }

    /// <summary>
    /// The newest unconsumed e-mail codes for an address and purpose, newest first, at most
    /// <paramref name="limit"/> of them.
    /// </summary>
    internal static async Task<IReadOnlyList<EmailOtpRow>> GetMostRecentUnconsumedEmailOtpsAsync(string dbPath, string email, string purpose, int limit)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        cmd.CommandText = $"""
SELECT {OtpSelectColumns()}
FROM email_otps
WHERE LOWER(email) = @email AND purpose = @purpose AND consumed_at_utc IS NULL
ORDER BY created_at_utc DESC, {OtpRowIdColumn()} DESC
LIMIT @limit;
""";
        cmd.AddParam("@email", email.Trim().ToLowerInvariant());
        cmd.AddParam("@purpose", purpose);
        cmd.AddParam("@limit", Math.Max(1, limit));
        var rows = new List<EmailOtpRow>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            rows.Add(ReadOtpRow(reader));
        }
        return rows;
    }

    /// <summary>
    /// Creates an account that does not exist yet (a buyer proving an e-mail address at checkout).
    /// The account starts on the given plan with this relay's quota; the reality mode becomes its
    /// traffic type and the auth provider its identity kind. No premium period can be granted here:
    /// premium comes only from a completed purchase, so a non-zero <paramref name="premiumUntilEpochSeconds"/> is refused.
    /// </summary>
    internal static async Task<UserRecord> InsertNewUserAsync(
        string dbPath,
        string userId,
        string email,
        string displayName,
        string plan,
        long premiumUntilEpochSeconds,
        DateTimeOffset nowUtc,
        string accountRealityMode,
        string authProvider,
        LifecycleLedgerService? lifecycleLedger,
        string changeSource,
        string envelopeSource)
    {
        if (premiumUntilEpochSeconds != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(premiumUntilEpochSeconds), "A new account cannot start with a premium period.");
        }

        if (await GetUserAsync(dbPath, userId) is not null)
        {
            throw new InvalidOperationException("The account " + userId + " already exists.");
        }

        var user = await UpsertUserAsync(
            dbPath,
            userId,
            email,
            displayName,
            plan,
            options.RelayQuotaBytes,
            nowUtc,
            trafficType: accountRealityMode,
            identityKind: authProvider,
            lifecycleLedger: lifecycleLedger,
            platform: envelopeSource);
        Serilog.Log.Information("Lifecycle: {Event} {UserId} {Source}", "account_inserted", userId, changeSource);
        return user;
    }

    /// <summary>
    /// The account's devices that can hold its clipboard keyset (live, clipboard-E2E capable, with
    /// a published key, registered by <paramref name="nowUtc"/>), leaving out the joining device.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> GetTrustedClipboardKeysetDeviceIdsExcludingAsync(
        string dbPath,
        string ownerUserId,
        string excludedDeviceId,
        DateTimeOffset nowUtc)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText =
            "SELECT id\n" +
            "FROM devices\n" +
            "WHERE user_id = @user_id AND id <> @excluded_device_id AND revoked_at_utc IS NULL\n" +
            "  AND clipboard_e2e_supported = 1 AND e2e_public_key IS NOT NULL AND created_at_utc <= @now\n" +
            "ORDER BY id;";
        command.AddParam("@user_id", ownerUserId);
        command.AddParam("@excluded_device_id", excludedDeviceId ?? string.Empty);
        command.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        var deviceIds = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            deviceIds.Add(reader.GetString(0));
        return deviceIds;
    }

    /// <summary>
    /// The stored tuple of a checkout correlation, consumed or not and whatever its expiry, so a
    /// finished checkout can still be asked about its conversion. Null when it does not exist.
    /// </summary>
    internal static async Task<(string? Environment, string PlanId, string BillingPeriod, string PriceId, string Purpose)?> GetPaddleCheckoutCorrelationAsync(
        string dbPath,
        string correlationId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText =
            "SELECT environment, plan_id, billing_period, price_id, purpose\n" +
            "FROM paddle_purchase_correlations\n" +
            "WHERE correlation_id = @id\n" +
            "LIMIT 1;";
        command.AddParam("@id", correlationId);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            return null;
        return (
            reader.IsDBNull(0) ? null : reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.IsDBNull(4) ? "subscription" : reader.GetString(4));
    }

    /// <summary>
    /// The traffic type of a device registration: the same rule as <see cref="ResolveTrafficType"/>
    /// (the marker token in the header the clients send it in).
    /// </summary>
    internal static string NormalizeTrafficMarkerAuthorization(HttpRequest request, string? trafficMarkerToken) =>
        ResolveTrafficType(request, trafficMarkerToken);

    /// <summary>
    /// The client version a local-API write names (<see cref="ResolveClientVersion"/>), cut to at
    /// most 64 characters.
    /// </summary>
    internal static string NormalizedLocalApiWriteCapability(HttpRequest request)
    {
        var value = ResolveClientVersion(request);
        return value.Length > 64 ? value[..64] : value;
    }

    /// <summary>
    /// Registers (signs in) a device for an account inside the caller's transaction. With
    /// <paramref name="signinRequirePreviouslyExpired"/> a device id that is still live under another
    /// account is refused, so a join can never take over a signed-in device. A revoked device is
    /// brought back only when <paramref name="setSignedIn"/> is set. The trusted-key replacement is
    /// applied only with <paramref name="replaceExpectedClipboardHead"/>. This relay's schema keeps
    /// no activation or keyset generations, so a caller that asks to check one is refused.
    /// </summary>
    internal static async Task<DeviceRegistrationRecord> UpsertDeviceRegistrationAsync(
        DbConnection connection,
        DbTransaction transaction,
        string deviceId,
        string userId,
        string deviceName,
        string platform,
        string publicKey,
        DateTimeOffset nowUtc,
        bool setSignedIn,
        bool signinRequirePreviouslyExpired,
        string? e2ePublicKey,
        bool replaceExpectedClipboardHead,
        long? expectedActivationGeneration,
        long? expectedClipboardKeysetGeneration,
        string trafficType,
        LifecycleLedgerService? lifecycleLedger,
        string clientVersion,
        CancellationToken cancellationToken,
        UserRecord? user = null,
        ContactClipboardKeysetStore.TrustedDeviceKeyReplacement? trustedKeyReplacement = null)
    {
        if (signinRequirePreviouslyExpired)
        {
            await using var existing = connection.CreateCommand();
            existing.Transaction = transaction;
            existing.CommandText = "SELECT user_id FROM devices WHERE id = @id AND revoked_at_utc IS NULL LIMIT 1;";
            existing.AddParam("@id", deviceId);
            if (await existing.ExecuteScalarAsync(cancellationToken) is string liveOwner
                && !string.Equals(liveOwner, userId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The device " + deviceId + " is still signed in to another account.");
            }
        }

        if (expectedActivationGeneration is not null || expectedClipboardKeysetGeneration is not null)
        {
            throw new InvalidOperationException("Generation-checked device registration is not supported by this relay's schema.");
        }

        var monetizationEligible = user?.MonetizationEligible;
        return await UpsertDeviceRegistrationInTransactionAsync(
            connection,
            transaction,
            deviceId,
            userId,
            deviceName,
            platform,
            publicKey,
            nowUtc,
            allowUnrevoke: setSignedIn,
            e2eSupported: null,
            e2ePublicKey: e2ePublicKey,
            clipboardE2eSupported: null,
            isServerAgent: null,
            fullFolderSyncSupported: null,
            trafficType: trafficType,
            lifecycleLedger: lifecycleLedger,
            clientVersion: clientVersion,
            cancellationToken: cancellationToken,
            emailBindingProof: null,
            trustedReplacement: replaceExpectedClipboardHead ? trustedKeyReplacement : null,
            isMonetizationEnabledForAccount: monetizationEligible is null ? null : eligible => eligible && monetizationEligible.Value);
    }

    /// <summary>
    /// A device row as the remote desktop relay sees it: owner, revoked or not, and its published
    /// E2E public key (empty when none). Null when the device does not exist.
    /// </summary>
    internal static async Task<RemoteDesktopDeviceRecord?> GetRemoteDesktopDeviceAsync(string dbPath, string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return null;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT id, user_id, revoked_at_utc, e2e_public_key FROM devices WHERE id = @id LIMIT 1;";
        command.AddParam("@id", deviceId);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            return null;
        return new RemoteDesktopDeviceRecord(
            reader.GetString(0),
            reader.GetString(1),
            !reader.IsDBNull(2),
            reader.IsDBNull(3) ? string.Empty : reader.GetString(3));
    }

    /// <summary>
    /// Requests that bring file payload bytes into relay storage: direct uploads, batch uploads
    /// and upload-session writes. They wait for the payload-receipt admission to be reconciled.
    /// </summary>
    internal static bool IsPayloadReceiptRequest(HttpRequest request)
    {
        if (!HttpMethods.IsPost(request.Method) && !HttpMethods.IsPut(request.Method))
            return false;
        var path = request.Path.Value ?? string.Empty;
        return string.Equals(path, "/upload", StringComparison.OrdinalIgnoreCase)
            || string.Equals(path, "/upload-batch", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/upload-sessions/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Records one request's duration in the request-duration histogram that /metrics prints.</summary>
    internal static void ObserveHttpRequestDuration(double seconds)
    {
        var index = TbMetrics.ReqDurBuckets.Length;
        for (var i = 0; i < TbMetrics.ReqDurBuckets.Length; i++)
        {
            if (seconds <= TbMetrics.ReqDurBuckets[i])
            {
                index = i;
                break;
            }
        }
        Interlocked.Increment(ref TbMetrics.ReqDurBucketCounts[index]);
        Interlocked.Add(ref TbMetrics.ReqDurSumMicros, (long)(seconds * 1_000_000));
        Interlocked.Increment(ref TbMetrics.ReqDurCount);
    }
}

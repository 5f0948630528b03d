using VellaTor.Core.Quota;
using VellaTor.Server;

internal partial class Program
{
    /// <summary>The device's owning account, or null (see <see cref="GetDeviceOwnerAccountIdAsync"/>).</summary>
    internal static Task<string?> FindDeviceOwnerAsync(string dbPath, string deviceId)
        => GetDeviceOwnerAccountIdAsync(dbPath, deviceId);

    /// <summary>
    /// The traffic type the caller may mark: "real" unless it proves the traffic marker token (see
    /// <see cref="NormalizeTrafficMarkerAuthorization"/>).
    /// </summary>
    internal static string IsTrafficMarkerAuthorized(HttpRequest request, string? trafficMarkerToken)
        => NormalizeTrafficMarkerAuthorization(request, trafficMarkerToken);

    /// <summary>
    /// The caller's event id for an upsert (its <c>Idempotency-Key</c> header), trimmed; null when
    /// absent, blank or longer than the lifecycle ledger keeps (256 characters).
    /// </summary>
    internal static string? ResolveStoreEventId(HttpRequest request)
    {
        var value = request.Headers["Idempotency-Key"].FirstOrDefault()?.Trim();
        return string.IsNullOrEmpty(value) || value.Length > 256 ? null : value;
    }

    /// <summary>
    /// The plan that sets the account's personal limits: the personal plan of the resolved billing
    /// entitlement, else the stored plan. A team plan in the entitlement never counts here; the team
    /// scope carries it separately.
    /// </summary>
    internal static string ResolveEffectivePlan(UserRecord user, PaddleEntitlementSnapshot entitlement)
        => PlanEntitlements.Normalize(string.IsNullOrWhiteSpace(entitlement.PersonalPlan)
            ? user.Plan
            : entitlement.PersonalPlan);

    /// <summary>
    /// Whether paid checkout is open to this account: sales are open to it (see
    /// <see cref="IsPremiumUser"/>) and the catalog holds the pro prices.
    /// </summary>
    internal static bool IsSalesLiveForUser(UserRecord user, PaddleCatalog paddleCatalog)
        => IsPremiumUser(user) && paddleCatalog.IsConfigured;

    /// <summary>
    /// Upserts an account asserted by a build (e.g. the agent's <c>POST /users/upsert</c>): the row
    /// is written as <see cref="UpsertUserAsync(string,string,string,string,string,long,DateTimeOffset,string,string,LifecycleLedgerService?,string,string)"/>
    /// does, and a newly created account's account_created event names the asserting platform,
    /// the store source and the caller's event id as its idempotency key.
    /// </summary>
    internal static async Task<UserRecord> UpsertUserAsync(
        string dbPath,
        string userId,
        string email,
        string displayName,
        string plan,
        long relayQuotaBytes,
        DateTimeOffset nowUtc,
        string trafficType,
        LifecycleLedgerService? lifecycleLedger,
        string asserterPlatform,
        string storeSource,
        string? storeEventId)
    {
        var created = await GetUserAsync(dbPath, userId) is null;
        var user = await UpsertUserAsync(
            dbPath,
            userId,
            email,
            displayName,
            plan,
            relayQuotaBytes,
            nowUtc,
            trafficType: trafficType,
            lifecycleLedger: null,
            platform: asserterPlatform);
        if (created && lifecycleLedger is not null)
        {
            await lifecycleLedger.AppendAsync(
                dbPath,
                new LifecycleEventInput(
                    "account_created",
                    userId,
                    null!,
                    nowUtc,
                    storeSource,
                    asserterPlatform,
                    "unknown",
                    LifecycleTrafficTypes.ForEmail(trafficType, email),
                    IdempotencyKey: storeEventId));
        }

        return user;
    }
}

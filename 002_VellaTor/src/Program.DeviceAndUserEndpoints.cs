/*
 * Serves HTTP handlers for a user's devices, account records, relay quotas and team workspace, all
 * reading or writing the metadata database at metadataDbPath. Each handler authorizes first,
 * through a device-bound bearer session that is checked for revocation, through the shared server
 * token that IsAuthorized checks, or, in some handlers, through either. After that it calls store
 * helpers and returns an anonymous JSON object, turning each failure into a status code, often
 * with a reasonCode extension. The clipboard toggle runs a gated update inside a transaction and
 * pulses the owner's clipboard change feed only after commit. The quota handlers combine the
 * stored user row, the resolved billing entitlement and the staged and share-link byte totals into
 * per-scope figures.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Sentry;
using VellaTor.Core.Auth;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Quota;
using VellaTor.Core.Sync;
using VellaTor.Server;
using VellaTor.Server.Contacts;
using VellaTor.Server.Transfers;

internal partial class Program
{
    /// <summary>
    /// Lists folder profiles for the calling session's own user and device. The device id comes
    /// only from the session, so no request value can point the listing at another device.
    /// </summary>
    private static async Task<IResult> ListDeviceFolderProfiles(
        HttpRequest request,
        string metadataDbPath,
        CancellationToken cancellationToken)
    {
        // The helper returns either a usable session or a ready-made failure result, and the
        // session is read only when failure is null.
        var (session, failure) = await AuthorizeBearerSessionAsync(request, metadataDbPath);
        if (failure is not null)
        {
            return failure;
        }

        var profiles = await DeviceFolderProfileStore.ListAsync(
            metadataDbPath,
            session.UserId,
            session.DeviceId,
            cancellationToken);

        return Results.Json(new
        {
            deviceId = session.DeviceId,
            profiles
        });
    }

    /// <summary>
    /// Copies the folder profile of another device of the same user onto the session's device. The
    /// target is always session.DeviceId and only the source comes from the request body.
    /// </summary>
    private static async Task<IResult> ApplyDeviceFolderProfile(
        HttpRequest request,
        DeviceFolderProfileApplyRequest payload,
        string metadataDbPath,
        CancellationToken cancellationToken)
    {
        var (session, failure) = await AuthorizeBearerSessionAsync(request, metadataDbPath);
        if (failure is not null)
        {
            return failure;
        }

        // A null payload, a missing id and a whitespace-only id all trim to empty or null and get
        // the same 400.
        var sourceDeviceId = payload?.SourceDeviceId?.Trim();
        if (string.IsNullOrWhiteSpace(sourceDeviceId))
        {
            return Results.BadRequest(new { error = "source_device_required" });
        }

        // The timestamp comes from the server clock, not the request.
        var apply = await DeviceFolderProfileStore.ApplyAsync(
            metadataDbPath,
            session.UserId,
            sourceDeviceId,
            session.DeviceId,
            DateTimeOffset.UtcNow,
            cancellationToken);

        // Each known outcome maps to its own status: same device gives 400, a bad source gives 404
        // and an ineligible target gives 409 with a reasonCode. Any outcome not listed falls
        // through to 500.
        return apply.Outcome switch
        {
            DeviceFolderProfileApplyOutcome.Applied => Results.Ok(apply.Result),
            DeviceFolderProfileApplyOutcome.SameDevice => Results.BadRequest(new { error = "source_device_is_target" }),
            DeviceFolderProfileApplyOutcome.InvalidSource => Results.NotFound(new { error = "source_device_not_found" }),
            DeviceFolderProfileApplyOutcome.InvalidTarget => Results.Problem(
                detail: "The current device is not eligible for full folder sync.",
                statusCode: StatusCodes.Status409Conflict,
                title: "Folder profile cannot be applied",
                extensions: new Dictionary<string, object?>
                {
                    ["reasonCode"] = "target_device_ineligible"
                }),
            _ => Results.StatusCode(StatusCodes.Status500InternalServerError)
        };
    }

    /// <summary>
    /// Sets a device's clipboard flag, with two ways to authorize. A bearer session may change only
    /// a device owned by its own user. The shared server token may change any device, and in that
    /// case the owner is looked up only so the change feed can be pulsed.
    /// </summary>
    private static async Task<IResult> UpdateDeviceClipboardState(
        HttpRequest request,
        string deviceId,
        DeviceClipboardRequest payload,
        ServerOptions options,
        string metadataDbPath)
    {
        // A null deviceId becomes empty, so the 400 also covers a missing route value.
        var trimmedDeviceId = (deviceId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedDeviceId))
        {
            return Results.BadRequest("deviceId is required");
        }

        // Whether a bearer token is present decides the path. An invalid bearer token returns 401
        // and never falls back to the shared token.
        var bearerToken = ExtractBearerToken(request);
        string? targetOwner;
        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            var session = await ValidateAuthSessionAsync(metadataDbPath, bearerToken, DateTimeOffset.UtcNow);
            if (session is null)
            {
                return Results.Unauthorized();
            }

            if (session.DeviceRevoked)
            {
                return RevokedDeviceResult(session.DeviceId);
            }

            // An unknown device gives a null owner, so a missing device and a device owned by
            // another user both get the same 403 on this path.
            targetOwner = await FindDeviceOwnerAsync(metadataDbPath, trimmedDeviceId);
            if (targetOwner is null || !string.Equals(targetOwner, session.UserId, StringComparison.Ordinal))
            {
                return Results.Problem(
                    detail: "Bearer token does not grant access to the requested device.",
                    statusCode: StatusCodes.Status403Forbidden,
                    title: "Device access denied",
                    extensions: new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "device_access_denied",
                        ["deviceId"] = trimmedDeviceId
                    });
            }
        }
        else
        {
            if (!IsAuthorized(request, options.Token))
            {
                return Results.Unauthorized();
            }

            // On the shared-token path the owner may be null. The update below then matches no
            // row, and the existence check turns that into a 404.
            targetOwner = await FindDeviceOwnerAsync(metadataDbPath, trimmedDeviceId);
        }

        await using var connection = ServerDb.Create(metadataDbPath);
        await connection.OpenAsync();
        // The update and the follow-up existence check share one transaction, so the 409-or-404
        // decision reads the same state the update saw.
        await using var transaction = await connection.BeginTransactionAsync(request.HttpContext.RequestAborted);

        // Candidate change time in Unix milliseconds. The SQL may raise it to keep the stored time
        // strictly increasing.
        var updatedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await using var updateCommand = connection.CreateCommand();
        updateCommand.Transaction = transaction;
        // Disabling (@enabled = 0) is always allowed for an existing device. Enabling also needs
        // the user's clipboard E2E to be off, or the device to be fully ready. Ready means a
        // current key version above 0, a device that supports E2E and has published a non-blank
        // key with revision above 0, and an envelope for that key version whose recipient revision
        // equals the device's. Its fingerprints must be non-blank and it must be acknowledged. The
        // timestamp never goes backwards: stored 1000 with @updated 990 becomes 1001. RETURNING
        // yields a row only when the update applied.
        updateCommand.CommandText = """
UPDATE devices
SET clipboard_enabled = @enabled,
    clipboard_enabled_updated_ms = CASE
      WHEN clipboard_enabled_updated_ms >= @updated THEN clipboard_enabled_updated_ms + 1
      ELSE @updated
    END
WHERE id = @id
  AND (
    @enabled = 0
    OR EXISTS (
      SELECT 1
      FROM users u
      LEFT JOIN account_key_envelopes ake
        ON ake.user_id = u.id
       AND ake.target_device_id = devices.id
       AND ake.key_version = u.clipboard_key_version
      WHERE u.id = devices.user_id
        AND (
          u.clipboard_e2e_enabled = 0
          OR (
            u.clipboard_key_version > 0
            AND devices.clipboard_e2e_supported = 1
            AND devices.e2e_public_key IS NOT NULL
            AND TRIM(devices.e2e_public_key) <> ''
            AND devices.e2e_public_key_revision > 0
            AND ake.recipient_public_key_fingerprint IS NOT NULL
            AND TRIM(ake.recipient_public_key_fingerprint) <> ''
            AND ake.recipient_public_key_revision = devices.e2e_public_key_revision
            AND ake.envelope_fingerprint IS NOT NULL
            AND TRIM(ake.envelope_fingerprint) <> ''
            AND ake.acknowledged_at_utc IS NOT NULL
            AND TRIM(ake.acknowledged_at_utc) <> ''
          )
        )
    )
  )
RETURNING clipboard_enabled_updated_ms;
""";
        updateCommand.AddParam("@id", trimmedDeviceId);
        // The bool is sent as 1 or 0 because the SQL tests @enabled = 0.
        updateCommand.AddParam("@enabled", payload.Enabled ? 1 : 0);
        updateCommand.AddParam("@updated", updatedMs);

        var committed = await updateCommand.ExecuteScalarAsync(request.HttpContext.RequestAborted);
        // No returned row means either the device does not exist or the enable gate failed. A
        // separate lookup tells the two apart.
        if (committed is null || committed is DBNull)
        {
            await using var existsCommand = connection.CreateCommand();
            existsCommand.Transaction = transaction;
            existsCommand.CommandText = "SELECT 1 FROM devices WHERE id = @id LIMIT 1;";
            existsCommand.AddParam("@id", trimmedDeviceId);
            // ExecuteScalarAsync gives null when no row exists, which is the not-found case.
            var deviceExists = await existsCommand.ExecuteScalarAsync(request.HttpContext.RequestAborted) is not null;
            // Nothing was changed, but the transaction is rolled back before either error response
            // goes out.
            await transaction.RollbackAsync(request.HttpContext.RequestAborted);

            return deviceExists
                ? Results.Problem(
                    detail: "Open or update the device and wait until it publishes its clipboard-E2E key, imports the current encrypted account key, and acknowledges that exact envelope.",
                    statusCode: StatusCodes.Status409Conflict,
                    title: "Clipboard encryption is not ready on this device",
                    extensions: new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "clipboard_e2e_device_not_ready",
                        ["deviceId"] = trimmedDeviceId
                    })
                : Results.NotFound(new { error = "device_not_found", deviceId = trimmedDeviceId });
        }

        // The stored time may be @updated + 1 rather than updatedMs, so the response reports what
        // was actually written.
        var committedUpdatedMs = Convert.ToInt64(committed);
        await transaction.CommitAsync(request.HttpContext.RequestAborted);

        // On the shared-token path the owner may not have been resolved before the update, so it
        // is looked up again now that the row is known to exist. Pulsing after the commit means a
        // woken reader can already see the new value.
        var resolvedOwner = targetOwner ??
                            await FindDeviceOwnerAsync(metadataDbPath, trimmedDeviceId);
        if (resolvedOwner is not null)
        {
            FolderChangeFeed.Pulse(FolderChangeFeed.ClipboardUserKey(resolvedOwner));
        }

        return Results.Json(new
        {
            ok = true,
            deviceId = trimmedDeviceId,
            enabled = payload.Enabled,
            updatedMs = committedUpdatedMs
        });
    }

    /// <summary>
    /// Lists a user's devices for callers holding the shared server token, newest first by creation
    /// time.
    /// </summary>
    private static async Task<IResult> ListDevices(
        HttpRequest request,
        string userId,
        bool? includeRevoked,
        ServerOptions options,
        string metadataDbPath)
    {
        if (!IsAuthorized(request, options.Token))
        {
            return Results.Unauthorized();
        }

        var normalizedUserId = (userId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedUserId))
        {
            return Results.BadRequest("userId is required");
        }

        await using var connection = ServerDb.Create(metadataDbPath);
        await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        // Only an explicit true includes revoked devices. Null and false both filter to rows whose
        // revoked_at_utc is NULL.
        if (includeRevoked == true)
        {
            command.CommandText = """
SELECT id, name, platform, last_seen_utc, revoked_at_utc, created_at_utc
FROM devices
WHERE user_id = @user_id
ORDER BY created_at_utc DESC;
""";
        }
        else
        {
            command.CommandText = """
SELECT id, name, platform, last_seen_utc, revoked_at_utc, created_at_utc
FROM devices
WHERE user_id = @user_id AND revoked_at_utc IS NULL
ORDER BY created_at_utc DESC;
""";
        }

        command.AddParam("@user_id", normalizedUserId);

        var devices = new List<object>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // The timestamps are stored as text and parsed with DateTimeOffset.Parse. A device
            // counts as revoked only when revoked_at_utc is non-null and non-blank.
            devices.Add(new
            {
                id = reader.GetString(0),
                name = reader.GetString(1),
                platform = reader.GetString(2),
                lastSeenUtc = DateTimeOffset.Parse(reader.GetString(3)),
                revoked = !reader.IsDBNull(4) && !string.IsNullOrWhiteSpace(reader.GetString(4)),
                createdAtUtc = DateTimeOffset.Parse(reader.GetString(5))
            });
        }

        return Results.Json(devices);
    }

    /// <summary>
    /// Creates or updates a user record, for callers holding the shared server token. The relay
    /// quota override is resolved in this order: an explicit payload value wins, a plan change
    /// clears it to 0, and otherwise the existing override is kept, or 0 for a new user. The error
    /// message below defines 0 as using the plan's entitlement.
    /// </summary>
    private static async Task<IResult> UpsertUser(
    HttpRequest request,
    UpsertUserRequest payload,
    ServerOptions options,
    string metadataDbPath,
    LifecycleLedgerService lifecycleLedger)
{
    if (!IsAuthorized(request, options.Token))
    {
        return Results.Unauthorized();
    }

    var userId = (payload.UserId ?? string.Empty).Trim();
    var email = (payload.Email ?? string.Empty).Trim();
    var displayName = (payload.DisplayName ?? string.Empty).Trim();
    // Normalizing here, and on the stored plan below, makes the plan-change test compare
    // normalized forms, so two spellings of the same plan do not count as a change.
    var plan = PlanEntitlements.Normalize(payload.Plan);

    if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(displayName))
    {
        return Results.BadRequest("userId, email and displayName are required");
    }

    if (payload.RelayQuotaBytes is < 0)
    {
        return Results.BadRequest("relayQuotaBytes must not be negative (0 = use the plan's entitlement)");
    }

    var existingOwner = await GetUserAsync(metadataDbPath, userId);
    // planChanged is always false for a new user, so a new user's quota is the payload value or 0.
    var planChanged = existingOwner is not null && !string.Equals(
        PlanEntitlements.Normalize(existingOwner.Plan),
        plan,
        StringComparison.Ordinal);
    // Example: an existing user on one plan with a 5,000,000,000-byte override moves to another
    // plan with no RelayQuotaBytes in the payload. planChanged is true, so the quota becomes 0 and
    // the notice below fires.
    var relayQuotaBytes = payload.RelayQuotaBytes ?? (planChanged ? 0 : existingOwner?.RelayQuotaBytes ?? 0);
    // The notice fires only when a positive override is actually discarded, not when the override
    // was already 0 or the caller supplied a value.
    if (planChanged && payload.RelayQuotaBytes is null && existingOwner is not null
        && existingOwner.RelayQuotaBytes > 0)
    {
        // The discard of the override is reported so the caller can reassert the grant.
        Telemetry.CaptureNotice(
            $"Plan change {PlanEntitlements.Normalize(existingOwner.Plan)} -> {plan} cleared a relay quota override of " +
            $"{existingOwner.RelayQuotaBytes} bytes; the plan's own quota now applies. " +
            "Re-issue the grant explicitly if it was meant to survive.",
            category: "billing",
            fingerprint: ["relay-quota-override-cleared-on-plan-change"]);
    }

    // Server time: the asserting build's wall clock can be hours off the
    // server's, so the effective time must not come from the caller.
    var user = await UpsertUserAsync(
        metadataDbPath,
        userId,
        email,
        displayName,
        plan,
        relayQuotaBytes,
        DateTimeOffset.UtcNow,
        IsTrafficMarkerAuthorized(
            request,
            options.TrafficMarkerToken),
        asserterPlatform: "email",
        lifecycleLedger: lifecycleLedger,
        storeSource: "server",
        storeEventId: ResolveStoreEventId(request));

    // The team workspace store is called for any team_ plan and for every plan change. This
    // includes a change away from a team_ plan, in which case it gets the new plan id.
    if (planChanged || plan.StartsWith("team_", StringComparison.Ordinal))
    {
        await TeamWorkspaceStore.EnsureForOwnerAsync(
            metadataDbPath,
            userId,
            plan,
            DateTimeOffset.UtcNow,
            CancellationToken.None);
    }

    return Results.Ok(user);
}

/// <summary>
/// Returns quota figures for one user. The shared server token may read any user. A bearer session
/// may read only the user whose id, after trimming, equals its own.
/// </summary>
private static async Task<IResult> GetUserQuota(
        HttpRequest request,
        string userId,
        ServerOptions options,
        string metadataDbPath,
        PaddleCatalog paddleCatalog)
    {
        if (!IsAuthorized(request, options.Token))
        {
            // This path is reached only when the shared token check fails, so the bearer session
            // becomes the second way to authorize.
            var bearerToken = ExtractBearerToken(request);
            if (string.IsNullOrWhiteSpace(bearerToken))
            {
                return Results.Unauthorized();
            }

            var session = await ValidateAuthSessionAsync(metadataDbPath, bearerToken, DateTimeOffset.UtcNow);
            if (session is null)
            {
                return Results.Unauthorized();
            }

            if (session.DeviceRevoked)
            {
                return RevokedDeviceResult(session.DeviceId);
            }

            if (!string.Equals(session.UserId, userId.Trim(), StringComparison.Ordinal))
            {
                return Results.Problem(
                    detail: "A bearer session may only read its own quota.",
                    statusCode: StatusCodes.Status403Forbidden,
                    title: "Quota access denied",
                    extensions: new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "quota_access_denied"
                    });
            }
        }

        var user = await GetUserAsync(metadataDbPath, userId.Trim());
        if (user is null)
        {
            return Results.NotFound(new { error = "user_not_found", userId = userId.Trim() });
        }

        // The entitlement resolves against the server's current time and the configured founder
        // lifetime cap. ResolveEffectivePlan then merges it with the stored user row to give the
        // plan that sets the limits.
        var entitlement = await new PaddleBillingStore(
                metadataDbPath,
                paddleCatalog,
                options.FounderLifetimeCap,
                null)
            .ResolveEntitlementAsync(user.UserId, DateTimeOffset.UtcNow);
        var personalPlan = ResolveEffectivePlan(user, entitlement);
        // The effective quota takes the user's override and the effective plan into account. Used
        // bytes are staged blobs plus share-link bytes, and available bytes never go below zero: a
        // quota of 100 with 130 used reports 0.
        var personalQuotaBytes = PlanEntitlements.EffectiveQuotaBytes(user.RelayQuotaBytes, personalPlan);
        var personalRetentionHours = GetEffectiveUserTtlHours(personalPlan, options.RelayBlobTtlHours);
        var userStagedBytes = GetUserStagedBytes(metadataDbPath, user.UserId);
        var userShareLinkBytes = GetUserShareLinkBytes(metadataDbPath, user.UserId);
        var userUsedBytes = userStagedBytes + userShareLinkBytes;

        return Results.Ok(new
        {
            userId = user.UserId,
            plan = personalPlan,
            relayBytes = user.RelayQuotaBytes,
            defaultRelayBytes = options.RelayQuotaBytes,
            quotaBytes = personalQuotaBytes,
            retentionHours = personalRetentionHours,
            stagedBytes = userStagedBytes,
            shareLinkBytes = userShareLinkBytes,
            usedBytes = userUsedBytes,
            availableBytes = Math.Max(0, personalQuotaBytes - userUsedBytes)
        });
    }

    /// <summary>
    /// Richer quota view for the bearer session's own user: personal and team scopes, billing
    /// state, daily transfers, limits and usage counts. It accepts no shared-token access.
    /// </summary>
    private static async Task<IResult> GetCurrentUserQuota(
        HttpRequest request,
        ServerOptions options,
        string metadataDbPath,
        PaddleCatalog paddleCatalog)
    {
        var bearerToken = ExtractBearerToken(request);
        if (string.IsNullOrWhiteSpace(bearerToken))
        {
            return Results.Unauthorized();
        }

        var session = await ValidateAuthSessionAsync(metadataDbPath, bearerToken, DateTimeOffset.UtcNow);
        if (session is null)
        {
            return Results.Unauthorized();
        }

        if (session.DeviceRevoked)
        {
            return RevokedDeviceResult(session.DeviceId);
        }

        var user = await GetUserAsync(metadataDbPath, session.UserId);
        if (user is null)
        {
            return Results.NotFound(new { error = "user_not_found", userId = session.UserId });
        }

        // Kept in a local because the same billing store also answers the founder and subscription
        // queries below.
        var billingStore = new PaddleBillingStore(
            metadataDbPath,
            paddleCatalog,
            options.FounderLifetimeCap,
            null);
        var entitlement = await billingStore.ResolveEntitlementAsync(user.UserId, DateTimeOffset.UtcNow);
        // effectivePlan comes from the entitlement alone and only feeds entitlementSource.
        // personalPlan drives every limit and quota.
        var effectivePlan = PlanEntitlements.Normalize(entitlement.EffectivePlan);
        var personalPlan = ResolveEffectivePlan(user, entitlement);
        var personalQuotaBytes = PlanEntitlements.EffectiveQuotaBytes(user.RelayQuotaBytes, personalPlan);
        var personalRetentionHours = GetEffectiveUserTtlHours(personalPlan, options.RelayBlobTtlHours);
        var userStagedBytes = GetUserStagedBytes(metadataDbPath, user.UserId);
        var userShareLinkBytes = GetUserShareLinkBytes(metadataDbPath, user.UserId);
        var userUsedBytes = userStagedBytes + userShareLinkBytes;
        var limits = PlanEntitlements.Limits(personalPlan);
        var deviceCount = await GetActiveDeviceCountAsync(metadataDbPath, user.UserId);
        var activeShareLinkCount = GetActiveShareLinkCount(metadataDbPath, user.UserId);
        var activeCollaboratorCount = await CollaboratorCapacity.CountAsync(
            metadataDbPath,
            user.UserId,
            CancellationToken.None);
        // The summary is also used to decide the team scope. The true flag asks the helper to
        // record an availability notice.
        var teamWorkspace = await ResolveTeamWorkspaceSummaryAsync(
            metadataDbPath,
            user.UserId,
            entitlement,
            CancellationToken.None,
            recordAvailabilityNotice: true);
        // With no workspace, no usage query runs and usage is 0.
        var teamWorkspaceUsedBytes = teamWorkspace is null
            ? 0
            : await GetWorkspaceStagedBytesAsync(metadataDbPath, teamWorkspace.WorkspaceId);
        // Team capacity counts only while the workspace status is "active" or "past_due_grace".
        // Any other status leaves limits null, so relay bytes, retention and availability all
        // report 0 while the workspace is still listed.
        var teamWorkspaceBillingActive = teamWorkspace?.Status
            is "active"
            or "past_due_grace";
        var teamWorkspaceLimits = teamWorkspaceBillingActive
            ? PlanEntitlements.Limits(teamWorkspace!.PlanId)
            : null;
        var teamWorkspaceBytes = teamWorkspaceLimits?.RelayBytes ?? 0;
        var teamWorkspaceRetentionHours = teamWorkspaceLimits?.RetentionHours ?? 0;
        var personalRemainingBytes = Math.Max(0, personalQuotaBytes - userUsedBytes);

        // Scopes answer disjoint questions. The personal account scope never
        // occupies Team's independent relay capacity, and the Team scope must
        // not borrow personal bytes or inherit a personal retention window.
        var personalScope = new
        {
            kind = "personal",
            planId = personalPlan,
            relayBytes = personalQuotaBytes,
            usedBytes = userUsedBytes,
            availableBytes = personalRemainingBytes,
            retentionHours = personalRetentionHours
        };
        // Holds at most one entry, the team scope. It is an empty array when the user has no
        // workspace.
        object[] workspaceScopes = teamWorkspace is null
            ? []
            :
            [
                new
                {
                    kind = "team",
                    workspaceId = teamWorkspace.WorkspaceId,
                    planId = teamWorkspace.PlanId,
                    status = teamWorkspace.Status,
                    relayBytes = teamWorkspaceBytes,
                    usedBytes = teamWorkspaceUsedBytes,
                    availableBytes = Math.Max(0, teamWorkspaceBytes - teamWorkspaceUsedBytes),
                    retentionHours = teamWorkspaceRetentionHours,
                    capacity = teamWorkspace.Capacity,
                    usage = teamWorkspace.Usage,
                    reserved = teamWorkspace.Reserved
                }
            ];

        // Founder lifetime slots left, taken at the server's current time.
        var founderLifetimeRemaining = await billingStore.GetFounderLifetimeRemainingAsync(DateTimeOffset.UtcNow);
        // When sales are not live for this user, -1 goes in as the daily transfer limit. Otherwise
        // the limit comes from the stored user.Plan rather than from personalPlan.
        var salesLiveForUser = IsSalesLiveForUser(user, paddleCatalog);
        var transferAllowance = await DailyTransferAllowance.ReadAsync(
            metadataDbPath,
            user.UserId,
            session.DeviceId,
            request.Query["clientTransferId"].FirstOrDefault(),
            salesLiveForUser ? PlanEntitlements.Limits(user.Plan).TransfersPerDay : -1,
            DateTimeOffset.UtcNow,
            request.HttpContext.RequestAborted);
        var personalManagedSubscription = await billingStore.ResolvePersonalManagedSubscriptionForUserAsync(user.UserId);

        // The personal figures appear both inside accountScope and as top-level fields with the
        // same values. Team availability is capacity minus usage minus reserved, floored at 0:
        // capacity 10, usage 6 and reserved 3 give 1. An inactive billing status gives 0.
        return Results.Ok(new
        {
            userId = user.UserId,
            userEmail = string.IsNullOrWhiteSpace(user.Email) ? null : user.Email,
            userEmailIsPlaceholder = true,
            participantId = user.ParticipantId,
            plan = personalPlan,
            paymentsMode = options.PaymentsMode,
            paidCheckoutEnabled = salesLiveForUser,
            dailyTransfers = new
            {
                limit = transferAllowance.Limit,
                remaining = transferAllowance.Remaining,
                existingTransfer = transferAllowance.ExistingTransfer
            },
            giftPurchaseEnabled = paddleCatalog.IsGiftConfigured,
            giftPurchaseAvailable = salesLiveForUser && paddleCatalog.GiftSalesLive,
            teamPurchaseEnabled = paddleCatalog.IsTeamConfigured,
            teamPurchaseAvailable = salesLiveForUser && paddleCatalog.TeamSalesLive,
            availableCheckoutPlans = paddleCatalog.AvailableCheckoutPlanIds,
            planEntitlementSetId = 1,
            accountScope = personalScope,
            workspaceScopes,
            entitlementSource = effectivePlan.StartsWith("team_", StringComparison.Ordinal)
                ? "team"
                : "personal",
            teamWorkspace = teamWorkspace is null
                ? null
                : new
                {
                    id = teamWorkspace.WorkspaceId,
                    name = teamWorkspace.Name,
                    planId = teamWorkspace.PlanId,
                    status = teamWorkspace.Status,
                    capacity = teamWorkspace.Capacity,
                    usage = teamWorkspace.Usage,
                    reserved = teamWorkspace.Reserved,
                    availability = teamWorkspaceBillingActive
                        ? Math.Max(0, teamWorkspace.Capacity - teamWorkspace.Usage - teamWorkspace.Reserved)
                        : 0,
                    canManageBilling = teamWorkspace.CanManageBilling
                },
            founderLifetimeRemaining,
            personalManagedSubscription = personalManagedSubscription is null
                ? null
                : new
                {
                    status = personalManagedSubscription.Status,
                    scheduledAction = personalManagedSubscription.ScheduledAction,
                    periodEndsAt = DateTimeOffset.TryParse(
                        personalManagedSubscription.PeriodEndsAt,
                        out var parsedPeriodEndsAt)
                        ? parsedPeriodEndsAt
                        : (DateTimeOffset?)null
                },
            entitlements = entitlement.Sources.Select(source => new
            {
                kind = source.Kind,
                planId = source.PlanId,
                referenceId = source.ReferenceId,
                status = source.Status,
                startsAt = source.StartsAt,
                endsAt = source.EndsAt,
                queuePosition = source.QueuePosition
            }),
            queuedGifts = entitlement.QueuedGifts.Select(source => new
            {
                referenceId = source.ReferenceId,
                startsAt = source.StartsAt,
                endsAt = source.EndsAt,
                queuePosition = source.QueuePosition
            }),
            relayBytes = user.RelayQuotaBytes,
            defaultRelayBytes = options.RelayQuotaBytes,
            quotaBytes = personalQuotaBytes,
            retentionHours = personalRetentionHours,
            stagedBytes = userStagedBytes,
            shareLinkBytes = userShareLinkBytes,
            usedBytes = userUsedBytes,
            availableBytes = Math.Max(0, personalQuotaBytes - userUsedBytes),
            limits = new
            {
                devices = limits.Devices,
                relayBytes = limits.RelayBytes,
                retentionHours = limits.RetentionHours,
                activeShareLinks = limits.ActiveShareLinks,
                transfersPerDay = limits.TransfersPerDay,
                savedClips = limits.SavedClips,
                remoteBrowse = limits.RemoteBrowse,
                activeCollaborators = limits.ActiveCollaborators
            },
            usage = new
            {
                devices = deviceCount,
                activeShareLinks = activeShareLinkCount,
                activeCollaborators = activeCollaboratorCount
            }
        });
    }

    /// <summary>
    /// Returns the team workspace summary for the bearer session's own user, with the
    /// availability-notice flag set, or 404 when that user has no workspace.
    /// </summary>
    private static async Task<IResult> GetTeamWorkspace(
        HttpRequest request,
        ServerOptions options,
        string metadataDbPath,
        PaddleCatalog paddleCatalog,
        CancellationToken cancellationToken)
    {
        var (session, failure) = await AuthorizeBearerSessionAsync(request, metadataDbPath);
        if (failure is not null)
        {
            return failure;
        }

        var workspace = await LoadTeamWorkspaceSummaryAsync(
            metadataDbPath,
            session.UserId,
            paddleCatalog,
            options.FounderLifetimeCap,
            cancellationToken,
            true);

        return workspace is null
            ? Results.NotFound(new { error = "team_workspace_not_found" })
            : Results.Ok(workspace);
    }

}

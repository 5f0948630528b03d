/*
 * Registers or clears a device's push notification token through one authenticated POST endpoint.
 * The handler first validates a bearer device session against the metadata database, then requires
 * the query-string deviceId to match that session's device. An empty token deletes the device's
 * row. Any other token has its platform and, for APNs, its environment checked before the row is
 * upserted keyed by device_id. Both successful paths return 204 No Content.
 */
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;

var app = VellaTorServices.Create(args);
var runtimePaths = VellaTorServices.ResolveRuntimePaths(args);

app.MapPost("/v1/push/token", async (HttpRequest request, string deviceId, VellaTor.Core.Auth.PushTokenRequest payload) =>
{
    // Authentication runs before any input checks, and its error result is returned unchanged.
    var (authResult, authError) = await ValidateBearerDeviceSessionAsync(request, runtimePaths.MetadataDbPath);
    if (authError is not null)
    {
        return authError;
    }

    var normalizedDeviceId = (deviceId ?? string.Empty).Trim();
    if (string.IsNullOrWhiteSpace(normalizedDeviceId))
    {
        return Microsoft.AspNetCore.Http.Results.BadRequest("deviceId is required");
    }

    // The comparison is ordinal, so case must match exactly; a session can only change its own
    // device's token.
    if (!normalizedDeviceId.Equals(authResult.DeviceId, StringComparison.Ordinal))
    {
        return Microsoft.AspNetCore.Http.Results.Problem(
            title: "Device session mismatch",
            detail: "deviceId in the URL must match the authenticated bearer session.",
            statusCode: StatusCodes.Status403Forbidden,
            extensions: new Dictionary<string, object?>
            {
                ["reasonCode"] = "device_session_mismatch",
                ["deviceId"] = normalizedDeviceId,
            });
    }

    var platform = (payload.Platform ?? string.Empty).Trim().ToLowerInvariant();
    var token = (payload.Token ?? string.Empty).Trim();

    // An empty or whitespace token means unregister. This is checked before the platform check, so
    // unregistering needs no valid platform. Deleting a row that doesn't exist still returns 204.
    if (string.IsNullOrEmpty(token))
    {
        await using var deleteDb = ServerDb.Create(runtimePaths.MetadataDbPath);
        await deleteDb.OpenAsync();
        await using var deleteCmd = deleteDb.CreateCommand();
        deleteCmd.CommandText = "DELETE FROM device_push_tokens WHERE device_id = @device_id;";
        deleteCmd.AddParam("@device_id", normalizedDeviceId);
        await deleteCmd.ExecuteNonQueryAsync();

        app.Logger.LogInformation("PushToken: device={DeviceId} unregistered", normalizedDeviceId);
        return Microsoft.AspNetCore.Http.Results.NoContent();
    }

    if (platform != "fcm" && platform != "apns")
    {
        return Microsoft.AspNetCore.Http.Results.BadRequest("platform must be 'fcm' or 'apns'");
    }

    string? environment = null;
    if (platform == "apns")
    {
        environment = (payload.Environment ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(environment))
        {
            // Only a trimmed value of "true" (any case) selects sandbox; if the variable is unset
            // or holds anything else, the environment is production.
            environment = Environment.GetEnvironmentVariable("VELLATOR_APNS_SANDBOX")?.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) ?? false
                ? "sandbox" : "production";
        }
        // An explicit value other than these two, such as "dev", is rejected rather than
        // defaulted.
        if (environment is not ("production" or "sandbox"))
        {
            return Microsoft.AspNetCore.Http.Results.BadRequest("environment must be 'production' or 'sandbox' for APNs tokens");
        }
    }

    // The timestamp is stored as ISO 8601 round-trip text in UTC.
    var updatedAtUtc = DateTimeOffset.UtcNow.UtcDateTime.ToString("O");

    await using var db = ServerDb.Create(runtimePaths.MetadataDbPath);
    await db.OpenAsync();
    await using var cmd = db.CreateCommand();
    // The upsert overwrites every column, including environment, which is null for FCM. A device
    // that switches from APNs to FCM therefore loses its old environment value.
    cmd.CommandText = """
        INSERT INTO device_push_tokens (device_id, platform, token, environment, updated_at_utc)
        VALUES (@device_id, @platform, @token, @environment, @updated_at_utc)
        ON CONFLICT(device_id) DO UPDATE SET
            platform       = excluded.platform,
            token          = excluded.token,
            environment    = excluded.environment,
            updated_at_utc = excluded.updated_at_utc;
        """;
    cmd.AddParam("@device_id", normalizedDeviceId);
    cmd.AddParam("@platform", platform);
    cmd.AddParam("@token", token);
    cmd.AddParam("@environment", environment);
    cmd.AddParam("@updated_at_utc", updatedAtUtc);
    await cmd.ExecuteNonQueryAsync();

    app.Logger.LogInformation("PushToken: device={DeviceId} platform={Platform} registered/updated", normalizedDeviceId, platform);
    return Microsoft.AspNetCore.Http.Results.NoContent();
});

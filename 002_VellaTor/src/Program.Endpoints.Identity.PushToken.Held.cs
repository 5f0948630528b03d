using System.Text.Json;
using VellaTor.Core.Data;

// The sealed push token handler of the closure class ClientCallHandlers, moved unchanged out of
// Program.Endpoints.Identity.Held.cs: it waits for a store of opaque tokens (device_push_tokens
// holds a platform and a plain token).
internal partial class Program
{
    private sealed partial class ClientCallHandlers
    {
        internal async Task<Microsoft.AspNetCore.Http.IResult> HandleSealedPushTokenAsync(
            Microsoft.AspNetCore.Http.HttpRequest request,
            string deviceId,
            VellaTor.Core.Auth.PushTokenRequest payload)
        {
            var accessToken = BearerTokenFromRequest(request);
            if (String.IsNullOrWhiteSpace(accessToken))
            {
                return Results.Unauthorized();
            }
            var session = await GetAccessTokenSessionAsync(metadataDbPath, accessToken, DateTimeOffset.UtcNow);
            if (session is null)
            {
                return Results.Unauthorized();
            }
            if (session.DeviceRevoked)
            {
                return RevokedDeviceResult(session.DeviceId);
            }
            // TokenLimit bounds the declared length before storage; the message states it as 192
            // KiB.
            if (payload.CiphertextLength > TokenLimit)
            {
                return Results.BadRequest(new { error = "ciphertext token cannot exceed 192 KiB" });
            }
            // A non-null outcome from the store is an error result and is returned as is.
            var (outcome, error) = await SetDevicePushTokenAsync(metadataDbPath, deviceId, session.UserId, payload.CiphertextToken, payload.CiphertextLength);
            if (outcome is not null)
            {
                return outcome;
            }
            // "absent" means the token was cleared by sending null; otherwise the stored token is
            // opaque to the server.
            return Results.Ok(new { deviceId, registered = true, lifecycle = payload.CiphertextToken is null ? "absent" : "opaque", updatedAtUtc = DateTimeOffset.UtcNow });
        }
    }
}

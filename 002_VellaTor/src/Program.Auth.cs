using Microsoft.AspNetCore.Http;
using VellaTor.Core.Auth;

/// <summary>
/// Request credential helpers every handler shares: the device bearer token and the operator's
/// shared API token.
/// </summary>
internal partial class Program
{
    /// <summary>The name of the header that carries the operator's shared API token.</summary>
    internal const string ApiTokenHeaderName = "X-Api-Token";

    /// <summary>
    /// The access token of an <c>Authorization: Bearer</c> header (scheme in any letter case),
    /// trimmed; empty when there is none. The query string is never read, so tokens stay out of
    /// access logs.
    /// </summary>
    internal static string ExtractBearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.FirstOrDefault();
        return header?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true
            ? header[7..].Trim()
            : string.Empty;
    }

    /// <summary>
    /// True when the request carries the operator's shared token in <c>X-Api-Token</c>, compared
    /// in constant time. A blank configured token authorizes nothing.
    /// </summary>
    internal static bool IsAuthorized(HttpRequest request, string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;
        var presented = request.Headers[ApiTokenHeaderName].FirstOrDefault();
        return presented is not null && new FixedTokenApiTokenValidator(token).IsValid(presented.Trim());
    }

    /// <summary>
    /// The answer for a credential whose device was revoked: 403 with the <c>device_revoked</c>
    /// code that clients treat as a dead end for this device (sign in again, or stop syncing).
    /// </summary>
    internal static IResult BuildDeviceRevokedResult(string deviceId) => Results.Json(
        new { error = "device_revoked", reasonCode = "device_revoked", deviceId },
        statusCode: StatusCodes.Status403Forbidden);

    /// <summary>The same answer as <see cref="BuildDeviceRevokedResult"/>, under the name older handlers use.</summary>
    internal static IResult DeviceRevokedResult(string deviceId) => BuildDeviceRevokedResult(deviceId);

    /// <summary>The same answer as <see cref="BuildDeviceRevokedResult"/>, under the name older handlers use.</summary>
    internal static IResult RevokedDeviceResult(string deviceId) => BuildDeviceRevokedResult(deviceId);

    // Older handlers read the bearer token under these names.
    internal static string ReadBearerToken(HttpRequest request) => ExtractBearerToken(request);

    internal static string BearerTokenFromRequest(HttpRequest request) => ExtractBearerToken(request);

    internal static string ExtractAccessToken(HttpRequest request) => ExtractBearerToken(request);

    internal static string GetBearerToken(HttpRequest request) => ExtractBearerToken(request);

    internal static string TryGetBearerToken(HttpRequest request) => ExtractBearerToken(request);
}

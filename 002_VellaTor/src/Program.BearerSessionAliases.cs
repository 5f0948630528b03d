using Microsoft.AspNetCore.Http;
using VellaTor.Server;

/// <summary>
/// The bearer-session checks under the names the handlers of this part use; each one is
/// <see cref="AuthorizeBearerSessionAsync"/> (401 for a missing, unknown or expired token, 403
/// <c>device_revoked</c> for a revoked device) or <see cref="ValidateDeviceAccessTokenAsync"/>.
/// </summary>
internal partial class Program
{
    /// <summary>The same check as <see cref="ValidateDeviceAccessTokenAsync"/>, under the name older handlers use.</summary>
    internal static Task<AuthAccessValidation?> RequireDeviceAccessSession(string dbPath, string? accessToken, DateTimeOffset nowUtc) =>
        ValidateDeviceAccessTokenAsync(dbPath, accessToken, nowUtc);

    /// <summary>The same check as <see cref="AuthorizeBearerSessionAsync"/>, under the name older handlers use.</summary>
    internal static Task<(AuthAccessValidation? Session, IResult? Failure)> ValidateDeviceAccessAsync(HttpRequest request, string dbPath) =>
        AuthorizeBearerSessionAsync(request, dbPath);

    /// <summary>The same check as <see cref="AuthorizeBearerSessionAsync"/>, under the name older handlers use.</summary>
    internal static Task<(AuthAccessValidation? Session, IResult? Failure)> ValidateMetadataAccessTokenAsync(HttpRequest request, string dbPath) =>
        AuthorizeBearerSessionAsync(request, dbPath);

    /// <summary>The same check as <see cref="AuthorizeBearerSessionAsync"/>, under the name older handlers use.</summary>
    internal static Task<(AuthAccessValidation? Session, IResult? Failure)> RequireOwnerSession(HttpRequest request, string dbPath) =>
        AuthorizeBearerSessionAsync(request, dbPath);

    /// <summary>The same check as <see cref="AuthorizeBearerSessionAsync"/>, under the name older handlers use.</summary>
    internal static Task<(AuthAccessValidation? Session, IResult? Failure)> AuthenticateBearerAsync(HttpRequest request, string dbPath) =>
        AuthorizeBearerSessionAsync(request, dbPath);

    /// <summary>The same check as <see cref="AuthorizeBearerSessionAsync"/>, under the name older handlers use.</summary>
    internal static Task<(AuthAccessValidation? Session, IResult? Failure)> AuthenticateClipboardRequestAsync(HttpRequest request, string dbPath) =>
        AuthorizeBearerSessionAsync(request, dbPath);

    /// <summary>The same check as <see cref="AuthorizeBearerSessionAsync"/>, under the name older handlers use.</summary>
    internal static Task<(AuthAccessValidation? Session, IResult? Failure)> AuthorizeAccessTokenRequestAsync(HttpRequest request, string dbPath) =>
        AuthorizeBearerSessionAsync(request, dbPath);

    /// <summary>The same check as <see cref="AuthorizeBearerSessionAsync"/>, under the name the billing routes use.</summary>
    internal static Task<(AuthAccessValidation? Session, IResult? Failure)> RequireBillingSession(HttpRequest request, string dbPath) =>
        AuthorizeBearerSessionAsync(request, dbPath);

    /// <summary>
    /// The usable bearer session of a request, or null when the token is missing, invalid or
    /// belongs to a revoked device.
    /// </summary>
    internal static async Task<AuthAccessValidation?> ValidateSessionAsync(HttpRequest request, string dbPath)
    {
        var (session, failure) = await AuthorizeBearerSessionAsync(request, dbPath);
        return failure is null ? session : null;
    }
}

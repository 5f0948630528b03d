using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;

/// <summary>
/// Bearer-session checks the handlers share: a device's access token resolved against
/// auth_access_tokens/auth_sessions, and the (session, failure) pair handlers return early on.
/// </summary>
internal partial class Program
{
    /// <summary>
    /// Resolves a device access token. Null for a blank, unknown, expired or revoked-session token;
    /// a result flagged <see cref="AuthAccessValidation.DeviceRevoked"/> when the device was revoked.
    /// </summary>
    internal static async Task<AuthAccessValidation?> ValidateAccessTokenAsync(
        string dbPath,
        string? accessToken,
        DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            AuthRejectDiagnostics.Record(AuthRejectDiagnostics.NoBearer);
            return null;
        }
        if (!MetadataDbExists(dbPath))
        {
            AuthRejectDiagnostics.Record(AuthRejectDiagnostics.TokenUnknown);
            return null;
        }

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        return await ValidateAccessTokenAsync(connection, null!, accessToken.Trim(), nowUtc);
    }

    /// <summary>The same check as <see cref="ValidateAccessTokenAsync(string, string?, DateTimeOffset)"/>, under the name device handlers use.</summary>
    internal static Task<AuthAccessValidation?> ValidateDeviceAccessTokenAsync(string dbPath, string? accessToken, DateTimeOffset nowUtc) =>
        ValidateAccessTokenAsync(dbPath, accessToken, nowUtc);

    /// <summary>The same check as <see cref="ValidateAccessTokenAsync(string, string?, DateTimeOffset)"/>, under the name session handlers use.</summary>
    internal static Task<AuthAccessValidation?> ValidateAuthSessionAsync(string dbPath, string? accessToken, DateTimeOffset nowUtc) =>
        ValidateAccessTokenAsync(dbPath, accessToken, nowUtc);

    /// <summary>
    /// The request's bearer session, or the answer to send instead: 401 with no, an unknown or an
    /// expired token, 403 device_revoked when the device was revoked. Exactly one of the pair is set.
    /// </summary>
    internal static async Task<(AuthAccessValidation? Session, IResult? Failure)> AuthorizeBearerSessionAsync(
        HttpRequest request,
        string dbPath)
    {
        var session = await ValidateAccessTokenAsync(dbPath, ExtractBearerToken(request), DateTimeOffset.UtcNow);
        if (session is null)
            return (null, Results.Unauthorized());
        if (session.DeviceRevoked)
            return (null, BuildDeviceRevokedResult(session.DeviceId));
        return (session, null);
    }

    // Handlers written at different times ask for the same (session, failure) pair under these names.
    internal static Task<(AuthAccessValidation? Session, IResult? Failure)> ValidateAccessToken(HttpRequest request, string dbPath) =>
        AuthorizeBearerSessionAsync(request, dbPath);

    internal static Task<(AuthAccessValidation? Session, IResult? Failure)> RequireSignedInSessionAsync(HttpRequest request, string dbPath) =>
        AuthorizeBearerSessionAsync(request, dbPath);

    internal static Task<(AuthAccessValidation? Session, IResult? Failure)> RequireAccountAsync(HttpRequest request, string dbPath) =>
        AuthorizeBearerSessionAsync(request, dbPath);

    internal static Task<(AuthAccessValidation? Session, IResult? Failure)> ValidateAuthAccessAsync(HttpRequest request, string dbPath) =>
        AuthorizeBearerSessionAsync(request, dbPath);

    /// <summary>The operator's shared-token check (<see cref="IsAuthorized"/>), under the name older handlers use.</summary>
    internal static bool HasValidToken(HttpRequest request, string? token) => IsAuthorized(request, token);
}

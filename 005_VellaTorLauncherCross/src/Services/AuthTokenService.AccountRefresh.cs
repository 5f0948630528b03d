using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Keeping the account session fresh: the relay's /auth/refresh rotation, the folder sessions the
/// agent keeps as a fallback, and the bearer client built from a token.
/// </summary>
public sealed partial class AuthTokenService
{
    /// <summary>A session is refreshed once its access token has less than this left.</summary>
    private static readonly TimeSpan AccessTokenRefreshMargin = TimeSpan.FromMinutes(1);

    private static readonly SemaphoreSlim RefreshGate = new(1, 1);

    /// <summary>
    /// The account this profile belongs to even when the stored session names no owner: the user
    /// id the settings record. Null when none is recorded.
    /// </summary>
    public string? ReadAccountOwnerAnchor()
    {
        var configured = _settings.Current.UserId?.Trim();
        return string.IsNullOrWhiteSpace(configured) ? null : configured;
    }

    /// <summary>An HTTP client that presents the bearer token and gives up after the timeout.</summary>
    public HttpClient BuildBearerClient(string accessToken, TimeSpan timeout)
    {
        var client = new HttpClient { Timeout = timeout };
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", NormalizeApiToken(accessToken));
        return client;
    }

    /// <summary>
    /// Rotates the stored account session at the relay's /auth/refresh and stores the new tokens
    /// with the same device, owner and relay. The write happens through <paramref name="commit"/>
    /// when one is given, so a caller whose account moved meanwhile keeps the old file. Null when
    /// there is no refreshable session for this relay, the relay refused it, or the write was
    /// refused.
    /// </summary>
    public async Task<AgentAuthSessionFile?> TryRefreshAccountSessionAsync(
        string serverUrl,
        CancellationToken cancellationToken = default,
        Func<Func<bool>, bool>? commit = null)
    {
        await RefreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = ReadAccountSession();
            if (session is null
                || string.IsNullOrWhiteSpace(session.RefreshToken)
                || session.RefreshTokenExpiresAtUtc <= DateTimeOffset.UtcNow
                || IsPlaceholderDeviceId(session.DeviceId)
                || (!string.IsNullOrWhiteSpace(session.ServerUrl) && !SessionAllowsRelay(session, serverUrl)))
            {
                return null;
            }

            var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl).TrimEnd('/');
            RefreshResponse? payload;
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                using var response = await http.PostAsJsonAsync(
                    apiBase + "/auth/refresh",
                    new { deviceId = session.DeviceId!.Trim(), refreshToken = session.RefreshToken },
                    cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    await NoteAccountRefreshRefusalAsync(session, response, cancellationToken).ConfigureAwait(false);
                    return null;
                }
                payload = await response.Content.ReadFromJsonAsync<RefreshResponse>(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException
                || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                return null;
            }
            if (payload is null
                || string.IsNullOrWhiteSpace(payload.AccessToken)
                || !DateTimeOffset.TryParse(payload.AccessTokenExpiresAtUtc, out var accessExpires)
                || !DateTimeOffset.TryParse(payload.RefreshTokenExpiresAtUtc, out var refreshExpires))
            {
                return null;
            }

            var refreshed = session with
            {
                AccessToken = payload.AccessToken,
                AccessTokenExpiresAtUtc = accessExpires,
                RefreshToken = payload.RefreshToken ?? session.RefreshToken,
                RefreshTokenExpiresAtUtc = refreshExpires,
                ServerUrl = string.IsNullOrWhiteSpace(session.ServerUrl) ? serverUrl.Trim().TrimEnd('/') : session.ServerUrl,
            };
            var written = commit is null
                ? WriteAccountSession(refreshed)
                : commit(() => WriteAccountSession(refreshed));
            return written ? refreshed : null;
        }
        finally
        {
            RefreshGate.Release();
        }
    }

    /// <summary>
    /// A live account access token for the relay: the stored one while it has at least a minute
    /// left, else a refreshed one, else the freshest unexpired session an agent keeps for one of
    /// the given folders on the same relay, which then becomes the account session. Empty when
    /// none is usable.
    /// </summary>
    public async Task<string> ResolveFreshAccountAccessTokenAsync(
        string serverUrl,
        IEnumerable<string?>? folderPaths,
        CancellationToken cancellationToken = default,
        Func<Func<bool>, bool>? commit = null)
        => (await ResolveFreshAccountSessionAsync(serverUrl, folderPaths, cancellationToken, commit).ConfigureAwait(false))
            ?.AccessToken is { Length: > 0 } token
            ? NormalizeApiToken(token)
            : string.Empty;

    /// <summary>The session behind <see cref="ResolveFreshAccountAccessTokenAsync"/>, or null.</summary>
    public async Task<AgentAuthSessionFile?> ResolveFreshAccountSessionAsync(
        string serverUrl,
        IEnumerable<string?>? folderPaths,
        CancellationToken cancellationToken = default,
        Func<Func<bool>, bool>? commit = null)
    {
        var session = ReadAccountSession();
        if (session is not null
            && SessionAllowsRelay(session, serverUrl)
            && session.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.Add(AccessTokenRefreshMargin))
        {
            return session;
        }

        var refreshed = await TryRefreshAccountSessionAsync(serverUrl, cancellationToken, commit).ConfigureAwait(false);
        if (refreshed is not null)
        {
            return refreshed;
        }

        var folderSession = ReadFreshestFolderSession(serverUrl, folderPaths, session?.OwnerUserId);
        if (folderSession is null)
        {
            return null;
        }
        var promoted = folderSession with
        {
            ServerUrl = string.IsNullOrWhiteSpace(folderSession.ServerUrl) ? serverUrl.Trim().TrimEnd('/') : folderSession.ServerUrl,
            OwnerUserId = folderSession.OwnerUserId ?? session?.OwnerUserId,
        };
        var written = commit is null ? WriteAccountSession(promoted) : commit(() => WriteAccountSession(promoted));
        return written ? promoted : null;
    }

    /// <summary>
    /// The account session a manual transfer may use: it must be this relay's, this owner's and
    /// this device's. It is refreshed when asked to or when its access token is about to expire;
    /// null when no matching session can be had.
    /// </summary>
    public async Task<AgentAuthSessionFile?> PrepareManualTransferAccountSessionAsync(
        string serverUrl,
        IEnumerable<string?>? folderPaths,
        string ownerUserId,
        string deviceId,
        bool forceRefresh,
        CancellationToken cancellationToken,
        Func<Func<bool>, bool>? commit = null)
    {
        bool Matches(AgentAuthSessionFile? candidate) =>
            candidate is not null
            && SessionAllowsRelay(candidate, serverUrl)
            && string.Equals(candidate.OwnerUserId?.Trim(), ownerUserId, StringComparison.Ordinal)
            && string.Equals(candidate.DeviceId?.Trim(), deviceId, StringComparison.Ordinal);

        var session = ReadAccountSession();
        if (!forceRefresh
            && Matches(session)
            && session!.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.Add(AccessTokenRefreshMargin))
        {
            return session;
        }
        if (session is not null && !Matches(session) && !string.IsNullOrWhiteSpace(session.OwnerUserId))
        {
            return null;
        }
        var refreshed = await TryRefreshAccountSessionAsync(serverUrl, cancellationToken, commit).ConfigureAwait(false);
        if (Matches(refreshed))
        {
            return refreshed;
        }
        var resolved = await ResolveFreshAccountSessionAsync(serverUrl, folderPaths, cancellationToken, commit).ConfigureAwait(false);
        return Matches(resolved) ? resolved : null;
    }

    /// <summary>
    /// Among the agent sessions kept under the folders (.vellator/state/auth-session.json), the one
    /// on this relay whose access token lives longest, from the expected owner when one is known.
    /// </summary>
    private AgentAuthSessionFile? ReadFreshestFolderSession(
        string serverUrl,
        IEnumerable<string?>? folderPaths,
        string? expectedOwnerUserId)
    {
        AgentAuthSessionFile? best = null;
        foreach (var folder in (folderPaths ?? Array.Empty<string?>()).Distinct(StringComparer.Ordinal))
        {
            if (!IsSafeFolderSessionPath(folder)
                || !FolderSessionPathSafety.TryReadTextFile(
                    Path.Combine(folder!, ".vellator", "state", "auth-session.json"), out var content))
            {
                continue;
            }
            AgentAuthSessionFile? candidate;
            try
            {
                candidate = JsonSerializer.Deserialize<AgentAuthSessionFile>(content, SessionJson);
            }
            catch (JsonException)
            {
                continue;
            }
            if (candidate is null
                || string.IsNullOrWhiteSpace(candidate.AccessToken)
                || candidate.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.Add(AccessTokenRefreshMargin)
                || (!string.IsNullOrWhiteSpace(candidate.ServerUrl) && !SessionAllowsRelay(candidate, serverUrl))
                || (expectedOwnerUserId is not null && candidate.OwnerUserId is not null
                    && !string.Equals(candidate.OwnerUserId, expectedOwnerUserId, StringComparison.Ordinal)))
            {
                continue;
            }
            if (best is null || candidate.AccessTokenExpiresAtUtc > best.AccessTokenExpiresAtUtc)
            {
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>Writes the account session through a temporary file; false when it could not be written.</summary>
    internal bool WriteAccountSession(AgentAuthSessionFile session)
    {
        try
        {
            lock (SessionFileLock)
            {
                var path = AccountSessionPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var temporary = path + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(session, SessionJson));
                File.Move(temporary, path, overwrite: true);
                return true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The relay's /auth/refresh answer.</summary>
    private sealed record RefreshResponse(
        [property: JsonPropertyName("accessToken")] string? AccessToken,
        [property: JsonPropertyName("accessTokenExpiresAtUtc")] string? AccessTokenExpiresAtUtc,
        [property: JsonPropertyName("refreshToken")] string? RefreshToken,
        [property: JsonPropertyName("refreshTokenExpiresAtUtc")] string? RefreshTokenExpiresAtUtc);
}

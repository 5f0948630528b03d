/*
 * Keeps the agent's device auth session usable against the configured relay. It loads the session
 * from a JSON file, refreshes or re-registers it over HTTP, and writes it back under a
 * cross-process file lock. RefreshIfNeededAsync is the main path: it prefers a newer session
 * already on disk and reuses a token with more than five minutes left. Otherwise it refreshes
 * through RefreshAndPersistAuthSessionAsync, then adopts another process's rotation from disk, and
 * re-registers with the bootstrap token only as a last step. Each locked write re-reads the file
 * inside the lock, so a session changed meanwhile is either adopted or rejected with a Conflict
 * error, never overwritten. The shared HttpClient's default Authorization header is state these
 * methods set or clear, so later requests use whatever session was applied last.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Http;
using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.NetworkFallback;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

internal partial class Program
{
    /// <summary>
    /// Joins id, version and normalized path with the U+001F unit separator, so id "a", version 3
    /// and path "x/y" give "a", U+001F, "3", U+001F, "x/y" as one key.
    /// </summary>
    internal static string QuarantineCandidateId(ServerFileRecord item)
        => $"{item.Id}\u001F{item.Version}\u001F{NormalizedItemPath(item)}";

    /// <summary>
    /// Only a path with at least one non-whitespace character qualifies; null, "" and "   " all
    /// return false.
    /// </summary>
    internal static bool ShouldFinalizeLocalChange(string? path)
        => !string.IsNullOrWhiteSpace(path);

    /// <summary>
    /// An exception counts as terminal exactly when the shared classifier reports the server as
    /// unreachable; RefreshAuthSessionAsync uses this to tell outages apart from other errors.
    /// </summary>
    internal static bool IsTerminalAgentFailure(Exception ex)
        => VellaTor.Agent.SyncStatusFailureClassifier.IsServerUnreachable(ex);

    /// <summary>
    /// Polls the session file until a sign-in writes a loadable session; there is no other return,
    /// so the loop ends only by cancellation, thrown either by ThrowIfCancellationRequested or by
    /// Task.Delay.
    /// </summary>
    internal static async Task<AgentAuthSession> WaitForAuthSessionAsync(
        string authSessionPath,
        CancellationToken cancellationToken)
    {
        var attempt = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var adopted = TryLoadAuthSession(authSessionPath);
            if (adopted is not null)
            {
                Console.WriteLine("[sync][AUTH] Adopted the auth session written by a launcher sign-in; resuming sync for this folder.");
                return adopted;
            }

            attempt++;
            // Logs on the first miss and on every 30th after it; since the delay is capped at 30 s
            // from attempt 30 on, a long wait logs about once every 15 minutes (30 attempts × 30
            // s).
            if (attempt == 1 || attempt % 30 == 0)
            {
                Console.WriteLine(
                    "[sync][AUTH] Still waiting for sign-in: no auth session at " +
                    $"{LogValue.Escape(authSessionPath)}. " +
                    "Sign in via the launcher (email login) to resume this folder.");
            }

            // Linear backoff: 1 s after the first miss, 2 s after the second, and so on, capped at
            // 30 s.
            var delay = TimeSpan.FromSeconds(Math.Min(30, attempt));
            await Task.Delay(delay, cancellationToken);
        }
    }

    /// <summary>
    /// Returns a session whose access token has already been set as the HttpClient bearer header,
    /// or throws; force skips the five-minute reuse shortcut for a token the relay rejected.
    /// </summary>
    internal static async Task<AgentAuthSession> RefreshIfNeededAsync(
        HttpClient httpClient,
        string serverUrl,
        string bootstrapToken,
        string deviceId,
        string userId,
        string folderId,
        string authSessionPath,
        AgentAuthSession current,
        bool allowReRegister,
        CancellationToken cancellationToken,
        bool force = false)
    {
        // The disk copy wins only if its access token differs and it expires later. If memory
        // expires at 10:00 and disk at 11:00, disk is used; an identical or older disk copy is
        // ignored.
        var persisted = TryLoadAuthSession(authSessionPath);
        if (persisted is not null &&
            !string.Equals(persisted.AccessToken, current.AccessToken, StringComparison.Ordinal) &&
            persisted.AccessTokenExpiresAtUtc > current.AccessTokenExpiresAtUtc)
        {
            // A rotated session is not the token the relay refused (force).
            current = persisted;
            force = false;
        }

        // Throws Forbidden before any network call when the session lacks identifiers or was
        // issued for another server URL.
        EnsureSessionCanUseRelay(current, serverUrl);
        // Runs before the freshness check, so pending writes are retried even on calls that end up
        // reusing the current token.
        await RetryPendingSessionWritesAsync(authSessionPath, current, cancellationToken);

        // Tokens with more than five minutes left are reused as is, unless the relay already refused
        // this one (force); anything inside that window is refreshed now so requests do not start
        // with a token about to lapse.
        if (!force && current.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(5))
        {
            ApplyBearerToken(httpClient, current.AccessToken);
            return current;
        }

        // Uses the session's recorded device id unless it is blank or the placeholder
        // "demo-device-id", in which case the configured id is used.
        var sessionDeviceId = ResolveSessionDeviceId(current.DeviceId, deviceId);
        var refreshed = (await RefreshAndPersistAuthSessionAsync(
            httpClient,
            serverUrl,
            sessionDeviceId,
            current.RefreshToken,
            cancellationToken,
            authSessionPath,
            current,
            true)).Session;
        // A null session here covers every failure: unverified source, HTTP rejection, unreachable
        // server, empty payload or a session-change Conflict resolved to nothing; the status and
        // body are not used here.
        if (refreshed is not null)
        {
            ApplyBearerToken(httpClient, refreshed.AccessToken);
            Console.WriteLine("[sync][AUTH] Refreshed or adopted the current device session.");
            return refreshed;
        }

        // Re-reads the file after a failed refresh; only a session whose access token differs from
        // the one just tried is worth adopting.
        var onDisk = TryLoadAuthSession(authSessionPath);
        if (onDisk is not null &&
            !string.Equals(onDisk.AccessToken, current.AccessToken, StringComparison.Ordinal))
        {
            // Another process (e.g. the launcher UI) may already hold a freshly
            // rotated session.
            EnsureSessionCanUseRelay(onDisk, serverUrl);
            Console.WriteLine("[sync][AUTH] Adopted refreshed session from disk (rotated by another process).");
            // A disk session within five minutes of expiry gets one refresh attempt with its own
            // refresh token; if that fails, the disk token is still applied and returned
            // unchanged.
            if (onDisk.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddMinutes(5))
            {
                var refreshedFromDisk = (await RefreshAndPersistAuthSessionAsync(
                    httpClient,
                    serverUrl,
                    ResolveSessionDeviceId(onDisk.DeviceId, deviceId),
                    onDisk.RefreshToken,
                    cancellationToken,
                    authSessionPath,
                    onDisk,
                    true)).Session;
                if (refreshedFromDisk is not null)
                {
                    ApplyBearerToken(httpClient, refreshedFromDisk.AccessToken);
                    Console.WriteLine("[sync][AUTH] Refreshed or adopted the current device session.");
                    return refreshedFromDisk;
                }
            }

            ApplyBearerToken(httpClient, onDisk.AccessToken);
            return onDisk;
        }

        // With re-registration disallowed, the caller gets a Forbidden HttpRequestException
        // instead of a new device registration.
        if (!allowReRegister)
        {
            throw new HttpRequestException(
                "Device session parked (device_revoked); awaiting re-sign-in.",
                null,
                System.Net.HttpStatusCode.Forbidden);
        }

        // Re-registration authenticates with the bootstrap token and uses the configured device
        // id, not the one recorded in the session.
        var registered = await RegisterDeviceSessionAsync(
            httpClient,
            serverUrl,
            bootstrapToken,
            deviceId,
            userId,
            folderId,
            cancellationToken);
        // The bearer header is taken from the session the commit step returns rather than from
        // registered directly.
        var persistedSession = await CommitAuthSessionAsync(authSessionPath, registered, current, cancellationToken, null);
        ApplyBearerToken(httpClient, persistedSession.AccessToken);
        Console.WriteLine("[sync][AUTH] Re-registered device session.");
        return persistedSession;
    }

    /// <summary>
    /// Returns an exclusively opened lock file; the caller holds it by disposing it only after the
    /// session write. Lock path precedence: explicit override, then VELLATOR_AUTH_REFRESH_LOCK,
    /// then the shared app-data folder.
    /// </summary>
    internal static async Task<IDisposable> AcquireAuthRefreshCommitLockAsync(
        CancellationToken cancellationToken,
        string? lockPathOverride = null)
    {
        string lockPath;
        try
        {
            // Trimming first lets a whitespace-only override or environment value fall through to
            // the next source.
            lockPath = lockPathOverride?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(lockPath))
            {
                lockPath = Environment.GetEnvironmentVariable("VELLATOR_AUTH_REFRESH_LOCK")?.Trim() ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(lockPath))
            {
                var appDataRoot = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR")?.Trim();
                if (string.IsNullOrWhiteSpace(appDataRoot))
                {
                    // On macOS the path is built from the home folder, so home /Users/x gives
                    // /Users/x/Library/Application Support/VellaTor/auth-refresh.lock; elsewhere
                    // the ApplicationData special folder is the root.
                    if (OperatingSystem.IsMacOS())
                    {
                        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                        if (string.IsNullOrWhiteSpace(home))
                        {
                            throw new DirectoryNotFoundException("The shared VellaTor app-data directory is unavailable.");
                        }

                        appDataRoot = Path.Combine(home, "Library", "Application Support");
                    }
                    else
                    {
                        appDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    }
                }

                if (string.IsNullOrWhiteSpace(appDataRoot))
                {
                    throw new DirectoryNotFoundException("The shared VellaTor app-data directory is unavailable.");
                }

                lockPath = Path.Combine(appDataRoot, "VellaTor", "auth-refresh.lock");
            }

            // Any failure while resolving the path or creating its directory is rethrown as
            // ServiceUnavailable, so no caller goes on to write credentials without the lock.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lockPath))!);
        }
        catch (Exception ex)
        {
            throw new HttpRequestException(
                "Could not prepare the shared auth-session commit lock; refusing to write credentials.",
                ex,
                System.Net.HttpStatusCode.ServiceUnavailable);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Waits at most 20 seconds. Each IOException, as when another process holds the file,
        // costs 250 ms, which allows roughly 80 open attempts before the timeout error.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes the open itself the lock: while this stream is undisposed,
                // any other open of the path fails with IOException. The file's contents are never
                // read or written.
                var lockStream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // If cancellation arrives just after the open succeeds, the stream is closed
                // before throwing so the lock is not left held.
                if (cancellationToken.IsCancellationRequested)
                {
                    lockStream.Dispose();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                return lockStream;
            }
            catch (IOException)
            {
                await Task.Delay(250, cancellationToken);
            }
            catch (Exception ex)
            {
                // Non-IO failures such as access being denied end the wait at once instead of
                // retrying until the deadline.
                throw new HttpRequestException(
                    "Could not acquire the shared auth-session commit lock; refusing to write credentials.",
                    ex,
                    System.Net.HttpStatusCode.ServiceUnavailable);
            }
        }

        throw new HttpRequestException(
            "Timed out waiting for the shared auth-session commit lock; refusing to write credentials.",
            null,
            System.Net.HttpStatusCode.ServiceUnavailable);
    }

    /// <summary>
    /// Registers the device with the bootstrap token and builds a fresh session, recording
    /// serverUrl as its issuer; the caller is responsible for persisting it.
    /// </summary>
    internal static async Task<AgentAuthSession> RegisterDeviceSessionAsync(
        HttpClient httpClient,
        string serverUrl,
        string bootstrapToken,
        string deviceId,
        string userId,
        string folderId,
        CancellationToken cancellationToken)
    {
        // Clears any bearer header on the shared client so this request carries only the
        // X-Api-Token header; the header stays cleared until a caller applies a new token.
        httpClient.DefaultRequestHeaders.Authorization = null;
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{serverUrl}/devices/register");
        request.Headers.TryAddWithoutValidation("X-Api-Token", bootstrapToken);
        request.Content = JsonContent.Create(
            new
            {
                deviceId,
                userId,
                deviceName = Environment.MachineName,
                platform = VellaTor.Core.Devices.DevicePlatform.Current(),
                publicKey = ComputeDeviceFingerprint(deviceId),
                isStandalone = true
            });

        using var response = await httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // A non-success status throws with the numeric status and raw body, and keeps the
            // status code on the exception.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException($"Device registration failed: HTTP {(int)response.StatusCode}: {body}", null, response.StatusCode);
        }

        var payload = await response.Content.ReadFromJsonAsync<AgentDeviceRegistrationResponse>(cancellationToken);
        // Both tokens must be non-blank. The expiry strings are then parsed with
        // DateTimeOffset.Parse, which throws on malformed values.
        if (payload is null || string.IsNullOrWhiteSpace(payload.AccessToken) || string.IsNullOrWhiteSpace(payload.RefreshToken))
        {
            throw new InvalidOperationException("Device registration did not return session tokens.");
        }

        return new AgentAuthSession(
            payload.AccessToken,
            DateTimeOffset.Parse(payload.AccessTokenExpiresAtUtc),
            payload.RefreshToken,
            DateTimeOffset.Parse(payload.RefreshTokenExpiresAtUtc),
            string.IsNullOrWhiteSpace(payload.DeviceId) ? deviceId : payload.DeviceId,
            payload.UserId,
            serverUrl);
    }

    /// <summary>
    /// Creates the user, then the folder, both with the bootstrap token; the folder request is sent
    /// only after the user upsert succeeds, and either failure throws with its body.
    /// </summary>
    internal static async Task BootstrapDemoUserAndFolderAsync(
        HttpClient httpClient,
        string serverUrl,
        string bootstrapToken,
        string userId,
        string folderId,
        string sourceDeviceId,
        CancellationToken cancellationToken)
    {
        using var userRequest = new HttpRequestMessage(HttpMethod.Post, $"{serverUrl}/users/upsert");
        userRequest.Headers.TryAddWithoutValidation("X-Api-Token", bootstrapToken);
        userRequest.Content = JsonContent.Create(new
        {
            userId,
            email = $"{userId}@local.vellator",
            displayName = userId,
            serviceTier = "starter"
        });

        using var userResponse = await httpClient.SendAsync(userRequest, cancellationToken);
        if (!userResponse.IsSuccessStatusCode)
        {
            var body = await userResponse.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException($"User bootstrap failed: HTTP {(int)userResponse.StatusCode}: {body}", null, userResponse.StatusCode);
        }

        using var folderRequest = new HttpRequestMessage(HttpMethod.Post, $"{serverUrl}/folders/create");
        folderRequest.Headers.TryAddWithoutValidation("X-Api-Token", bootstrapToken);
        folderRequest.Content = JsonContent.Create(new
        {
            folderId,
            userId,
            displayName = folderId,
            sourceDeviceId
        });

        using var folderResponse = await httpClient.SendAsync(folderRequest, cancellationToken);
        if (!folderResponse.IsSuccessStatusCode)
        {
            var body = await folderResponse.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException($"Folder bootstrap failed: HTTP {(int)folderResponse.StatusCode}: {body}", null, folderResponse.StatusCode);
        }
    }

    /// <summary>
    /// " dev-42 " resolves to "dev-42", while null, "", or "DEMO-DEVICE-ID" in any casing resolves
    /// to the configured id.
    /// </summary>
    internal static string ResolveSessionDeviceId(string? sessionDeviceId, string configuredDeviceId)
    {
        var normalized = (sessionDeviceId ?? string.Empty).Trim();
        return normalized.Length > 0 && !string.Equals(normalized, "demo-device-id", StringComparison.OrdinalIgnoreCase)
            ? normalized
            : configuredDeviceId;
    }

    /// <summary>
    /// Whether two server base URLs point at the same issuer (scheme/host/port/path), ignoring a trailing slash.
    /// </summary>
    /// <remarks>
    /// Security boundary (FR-009 / FR-070): a loaded auth session must only ever be used against the relay
    /// it was issued by. An all-empty, default, or attacker-shaped session whose recorded server does not
    /// match the configured server URL must not drive sync traffic to a different endpoint.
    /// </remarks>
    internal static bool ServerUrlMatches(string first, string second)
    {
        // Both sides must parse as absolute URIs after trimming; relative or malformed input never
        // matches, not even itself.
        if (!Uri.TryCreate(first.Trim(), UriKind.Absolute, out var firstUri) ||
            !Uri.TryCreate(second.Trim(), UriKind.Absolute, out var secondUri))
        {
            return false;
        }

        // A URL carrying user info (user:pass@host) never matches, even against an identical
        // string.
        if (!string.IsNullOrEmpty(firstUri.UserInfo) || !string.IsNullOrEmpty(secondUri.UserInfo))
        {
            return false;
        }

        return string.Equals(firstUri.Scheme, secondUri.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(firstUri.IdnHost, secondUri.IdnHost, StringComparison.OrdinalIgnoreCase)
            && firstUri.Port == secondUri.Port
            && string.Equals(firstUri.AbsolutePath.TrimEnd('/'), secondUri.AbsolutePath.TrimEnd('/'), StringComparison.Ordinal);
    }

    /// <summary>
    /// Usable only if the session names its server, owner, device and both tokens, and that server
    /// matches the configured URL; expiry times are not checked here.
    /// </summary>
    internal static bool SessionMatchesRelay(AgentAuthSession session, string serverUrl)
    {
        if (string.IsNullOrWhiteSpace(session.ServerUrl))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(session.OwnerUserId) ||
            string.IsNullOrWhiteSpace(session.DeviceId) ||
            string.IsNullOrWhiteSpace(session.AccessToken) ||
            string.IsNullOrWhiteSpace(session.RefreshToken))
        {
            return false;
        }

        return ServerUrlMatches(session.ServerUrl, serverUrl);
    }

    internal static void EnsureSessionCanUseRelay(AgentAuthSession session, string serverUrl)
    {
        if (SessionMatchesRelay(session, serverUrl))
        {
            return;
        }

        // Fail closed on the identifiers and server instead of silently failing over to another relay or account.
        throw new HttpRequestException(
            "Saved device session cannot be used with the configured relay endpoint.",
            null,
            System.Net.HttpStatusCode.Forbidden);
    }

    /// <summary>
    /// Returns the issuer to stamp on a refreshed session, or null when the source is missing or
    /// incomplete, names a different device id or refresh token, or came from another server. A
    /// null result makes RefreshAuthSessionAsync skip the HTTP call entirely.
    /// </summary>
    internal static string? VerifyRefreshResponseFollowsConfiguredEndpoint(
        AgentAuthSession? sourceSession,
        string actualServerUrl,
        string deviceId,
        string refreshToken)
    {
        if (sourceSession is null ||
            string.IsNullOrWhiteSpace(sourceSession.ServerUrl) ||
            string.IsNullOrWhiteSpace(sourceSession.OwnerUserId) ||
            string.IsNullOrWhiteSpace(sourceSession.DeviceId) ||
            string.IsNullOrWhiteSpace(sourceSession.AccessToken) ||
            string.IsNullOrWhiteSpace(sourceSession.RefreshToken) ||
            !string.Equals(sourceSession.DeviceId, deviceId, StringComparison.Ordinal) ||
            !string.Equals(sourceSession.RefreshToken, refreshToken, StringComparison.Ordinal) ||
            !ServerUrlMatches(sourceSession.ServerUrl, actualServerUrl))
        {
            return null;
        }

        return sourceSession.ServerUrl;
    }

    /// <summary>
    /// The result has three shapes: a session on success; a null session with status and body on an
    /// HTTP rejection; and all nulls for an unverified source, an empty payload or any exception.
    /// </summary>
    internal static async Task<(AgentAuthSession? Session, HttpStatusCode? Status, string? FailureBody)> RefreshAuthSessionAsync(
        HttpClient httpClient,
        string serverUrl,
        string deviceId,
        string refreshToken,
        CancellationToken cancellationToken,
        AgentAuthSession? sourceSession = null)
    {
        var verifiedServerUrl = VerifyRefreshResponseFollowsConfiguredEndpoint(
            sourceSession,
            serverUrl,
            deviceId,
            refreshToken);
        if (verifiedServerUrl is null)
        {
            return (null, null, null);
        }

        try
        {
            // The request goes out with whatever bearer header the client currently holds; the
            // body carries only the device id and the refresh token.
            using var response = await httpClient.PostAsJsonAsync(
                $"{serverUrl}/auth/refresh",
                new
                {
                    deviceId,
                    refreshToken
                },
                cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // Surface the actual status + body: the caller re-registers on a rejected refresh and a server-side
                // registry reset can strand the real cause behind a blind "device is not registered" otherwise.
                string? failureBody = null;
                // A failure reading the body is ignored so the status code can still be returned.
                try { failureBody = await response.Content.ReadAsStringAsync(cancellationToken); } catch { }

                return (null, response.StatusCode, failureBody);
            }

            var payload = await response.Content.ReadFromJsonAsync<AgentAuthSessionResponse>(cancellationToken);
            if (payload is null)
            {
                return (null, null, null);
            }

            // The owner id comes from the source session and the device id is the one sent, so
            // neither is taken from the refresh payload; only the tokens and expiries are.
            return (new AgentAuthSession(
                payload.AccessToken,
                DateTimeOffset.Parse(payload.AccessTokenExpiresAtUtc),
                payload.RefreshToken,
                DateTimeOffset.Parse(payload.RefreshTokenExpiresAtUtc),
                deviceId,
                sourceSession is null || verifiedServerUrl is null
                    ? null
                    : sourceSession.OwnerUserId,
                verifiedServerUrl), null, null);
        }
        catch (Exception ex) when (IsTerminalAgentFailure(ex))
        {
            // Short-lived outage only; the persisted session stays intact for retry once the
            // relay is back.
            return (null, null, null);
        }
        catch (Exception ex)
        {
            // Genuinely unexpected non-network failure (a programming error, unreadable file,
            // etc.). Still fall through to re-registration so a wedged refresh cannot strand a
            // device forever — but surface it instead of swallowing it silently (FR-070).
            Telemetry.CaptureError(
                "Agent session refresh failed with a non-network error; the device cannot renew its " +
                "token and will fall back to re-registration (permanent-401 / auth-orphan risk).",
                ex);
            return (null, null, null);
        }
    }

    /// <summary>
    /// Refreshes over the network first and takes the commit lock only after success, then writes
    /// only if the file still holds exactly the source session.
    /// </summary>
    internal static async Task<(AgentAuthSession? Session, HttpStatusCode? Status, string? FailureBody)> RefreshAndPersistAuthSessionAsync(
        HttpClient httpClient,
        string serverUrl,
        string deviceId,
        string refreshToken,
        CancellationToken cancellationToken,
        string authSessionPath,
        AgentAuthSession sourceSession,
        bool fanOutToActiveRoots,
        string? lockPathOverride = null)
    {
        var refreshResult = await RefreshAuthSessionAsync(
            httpClient,
            serverUrl,
            deviceId,
            refreshToken,
            cancellationToken,
            sourceSession);
        var refreshed = refreshResult.Session;
        if (refreshed is null)
        {
            return refreshResult;
        }

        // The lock is held until the method returns; the file is re-read inside it, so a rotation
        // by another process between the caller's load and this refresh is detected.
        using var commitLock = await AcquireAuthRefreshCommitLockAsync(cancellationToken, lockPathOverride);
        cancellationToken.ThrowIfCancellationRequested();
        var onDisk = TryLoadAuthSession(authSessionPath);
        // When the file is unchanged, fanOutToActiveRoots picks either PersistAuthSessionAndFanOut
        // or the shared persistence with TryWriteCleanupSafeAuthSession as its writer.
        if (SessionMatchesLoadedSource(onDisk, sourceSession))
        {
            if (fanOutToActiveRoots)
            {
                PersistAuthSessionAndFanOut(authSessionPath, refreshed, sourceSession);
            }
            else
            {
                AgentSessionPersistence.Shared.Persist(authSessionPath, refreshed, TryWriteCleanupSafeAuthSession);
            }

            return refreshResult;
        }

        // If another process already stored a valid successor for the same owner and device, that
        // session is returned and this refresh's tokens are dropped unsaved.
        if (DiskContainsAlreadyAdoptedSuccessor(onDisk, sourceSession, serverUrl))
        {
            return (onDisk, null, null);
        }

        // Any other state (missing, unreadable or a different identity) leaves the file untouched
        // and raises Conflict.
        throw new HttpRequestException(
            "Saved device session changed during refresh; refusing to overwrite it.",
            null,
            System.Net.HttpStatusCode.Conflict);
    }

    /// <summary>
    /// Requires equal server (by URL rules), owner, device and both tokens; expiry times are not
    /// compared, so a copy with other expiries still counts as the source.
    /// </summary>
    internal static bool SessionMatchesLoadedSource(AgentAuthSession? onDisk, AgentAuthSession sourceSession)
    {
        return onDisk is not null &&
               !string.IsNullOrWhiteSpace(onDisk.ServerUrl) &&
               !string.IsNullOrWhiteSpace(sourceSession.ServerUrl) &&
               ServerUrlMatches(onDisk.ServerUrl, sourceSession.ServerUrl) &&
               string.Equals(onDisk.OwnerUserId, sourceSession.OwnerUserId, StringComparison.Ordinal) &&
               string.Equals(onDisk.DeviceId, sourceSession.DeviceId, StringComparison.Ordinal) &&
               string.Equals(onDisk.AccessToken, sourceSession.AccessToken, StringComparison.Ordinal) &&
               string.Equals(onDisk.RefreshToken, sourceSession.RefreshToken, StringComparison.Ordinal);
    }

    /// <summary>
    /// Recognises a later rotation of the same identity. A candidate with the same owner and device
    /// and a new access token expiring in an hour qualifies. An exact copy of the source does not,
    /// and neither does one whose refresh token has already expired.
    /// </summary>
    internal static bool DiskContainsAlreadyAdoptedSuccessor(
        AgentAuthSession? candidate,
        AgentAuthSession sourceSession,
        string serverUrl)
    {
        var now = DateTimeOffset.UtcNow;
        return candidate is not null &&
               SessionMatchesRelay(candidate, serverUrl) &&
               !string.IsNullOrWhiteSpace(sourceSession.ServerUrl) &&
               ServerUrlMatches(candidate.ServerUrl, sourceSession.ServerUrl) &&
               string.Equals(candidate.OwnerUserId, sourceSession.OwnerUserId, StringComparison.Ordinal) &&
               string.Equals(candidate.DeviceId, sourceSession.DeviceId, StringComparison.Ordinal) &&
               (!string.Equals(candidate.AccessToken, sourceSession.AccessToken, StringComparison.Ordinal) ||
                !string.Equals(candidate.RefreshToken, sourceSession.RefreshToken, StringComparison.Ordinal)) &&
               candidate.AccessTokenExpiresAtUtc > now &&
               candidate.RefreshTokenExpiresAtUtc > now;
    }

    /// <summary>
    /// Returns null both when the file is absent or unreadable and when parsing fails; the catch
    /// records a notice but does not say which case occurred.
    /// </summary>
    internal static AgentAuthSession? TryLoadAuthSession(string authSessionPath)
    {
        try
        {
            // An unreadable session (torn atomic-rename, permission, transient AV lock)
            // must not be treated as "signed out": the fallback re-registers the device
            // and can orphan its existing session/folder membership.
            if (!FolderSessionPathSafety.TryReadTextFile(authSessionPath, out var sessionJson))
            {
                return null;
            }

            // Property names are matched case-insensitively, so differently cased JSON keys still
            // bind.
            var session = JsonSerializer.Deserialize<AgentAuthSession>(
                sessionJson,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            // A session whose ServerUrl LegacySessionIssuer flags is returned with AdoptedIssuer
            // in its place; the rewrite is in memory only and reaches disk on the next write.
            return session is not null && LegacySessionIssuer.NeedsAdoption(session.ServerUrl)
                ? session with { ServerUrl = LegacySessionIssuer.AdoptedIssuer }
                : session;
        }
        catch (Exception ex)
        {
            Telemetry.CaptureNotice(
                "Agent auth-session file exists but could not be read/parsed (" +
                ex.GetType().Name + "); treating the device as signed-out will re-register " +
                "it and can orphan its session/folder membership.",
                "agent-auth",
                new[] { "agent-auth-session-unreadable" });
            return null;
        }
    }

    internal static void WriteAuthSession(string authSessionPath, AgentAuthSession session)
    {
        // A refused write throws IOException, so a caller holding the commit lock sees the failure
        // instead of assuming the session was saved.
        if (!FolderSessionPathSafety.TryWriteAtomicFile(authSessionPath, JsonSerializer.Serialize(session)))
        {
            throw new IOException("Refusing unsafe auth-session path: " + authSessionPath);
        }
    }

    /// <summary>
    /// Saves a session under the commit lock with an optimistic check: expectedSource is the
    /// session the caller believes is on disk, and null means no file is expected.
    /// </summary>
    internal static async Task<AgentAuthSession> SaveAuthSessionReconciledAsync(
        string authSessionPath,
        AgentAuthSession session,
        AgentAuthSession? expectedSource,
        CancellationToken cancellationToken,
        string? lockPathOverride = null)
    {
        using var commitLock = await AcquireAuthRefreshCommitLockAsync(cancellationToken, lockPathOverride);
        cancellationToken.ThrowIfCancellationRequested();
        var onDisk = TryLoadAuthSession(authSessionPath);
        if (expectedSource is null)
        {
            if (onDisk is not null)
            {
                // == compares the records by value, so an identical session already on disk, or a
                // valid successor of the new one, is returned without writing.
                if (onDisk == session ||
                    DiskContainsAlreadyAdoptedSuccessor(onDisk, session, session.ServerUrl ?? string.Empty))
                {
                    return onDisk;
                }

                throw new HttpRequestException(
                    "Saved device session changed during profile creation; refusing to overwrite it.",
                    null,
                    System.Net.HttpStatusCode.Conflict);
            }

            // A file that exists but failed to load is never overwritten, because it may hold a
            // session another process still relies on.
            if (File.Exists(authSessionPath))
            {
                throw new HttpRequestException(
                    "Saved device session could not be validated after profile creation; refusing to overwrite it.",
                    null,
                    System.Net.HttpStatusCode.Conflict);
            }
        }
        else if (onDisk != expectedSource)
        {
            // Disk differs from the expected session: the result is accepted if it equals the new
            // session or is a valid successor of the expected one, and otherwise raises Conflict.
            if (onDisk == session ||
                DiskContainsAlreadyAdoptedSuccessor(onDisk, expectedSource, session.ServerUrl ?? string.Empty))
            {
                return onDisk!;
            }

            throw new HttpRequestException(
                "Saved device session changed during profile enrollment; refusing to overwrite it.",
                null,
                System.Net.HttpStatusCode.Conflict);
        }

        // Reached only when disk matches expectations, or when nothing exists and nothing was
        // expected.
        WriteAuthSession(authSessionPath, session);
        if (expectedSource is not null)
        {
            // Managed bindings are updated only when a known session is being replaced, never on
            // first creation.
            ReplaceManagedBindingSessions(session, expectedSource);
        }
        return session;
    }

    /// <summary>
    /// When FolderSessionPathSafety.TryRequestMaterialization returns true, the write is skipped
    /// and false is returned. Otherwise the session is written with
    /// TryWriteAtomicFileExistingParent, and its result is passed through.
    /// </summary>
    internal static bool TryWriteCleanupSafeAuthSession(
        string authSessionPath,
        AgentAuthSession session)
    {
        if (FolderSessionPathSafety.TryRequestMaterialization(authSessionPath))
        {
            return false;
        }

        return FolderSessionPathSafety.TryWriteAtomicFileExistingParent(
            authSessionPath,
            JsonSerializer.Serialize(session));
    }
}

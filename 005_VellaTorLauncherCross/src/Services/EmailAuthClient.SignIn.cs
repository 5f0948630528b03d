/*
 * Runs the launcher's sign-in exchange with the relay: starting an email sign-in, previewing and
 * redeeming a sign-in link, verifying a code, and anonymous device sign-in. StartAsync posts the
 * email with a fresh client intent, retries only a busy server, and binds that intent to the
 * returned auth id. The three verify entry points all funnel into VerifyCoreAsync, which builds an
 * optional device key proof, attaches a prior-owner bearer only on the verify path, and checks the
 * token response before returning it. Failures become EmailAuthOutcome values through MapError.
 * Logging keeps only allowlisted error codes and correlation ids.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.Json.Nodes;
using VellaTor.Core;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

public sealed class EmailAuthClient
{
    /// <summary>
    /// Resolved API base; endpoint paths are appended to it, and each of them starts with a slash.
    /// </summary>
    private readonly string _serverUrl;
    /// <summary>
    /// Supplies the client intent sent with each start request, and later ties that intent to the
    /// auth id the server returns.
    /// </summary>
    private readonly SolicitedAuthLinkTracker _solicitedAuthLinks;
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON fields bind to the PascalCase record
    /// parameters declared at the end of the class.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };
    /// <summary>
    /// The first busy retry waits this long (500 ms), and the second waits twice as long (1000 ms).
    /// </summary>
    private static readonly TimeSpan StartRetryDelay = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Only these exact codes may appear verbatim in diagnostics; matching is ordinal and
    /// case-sensitive, so "Invalid_Code" or any unlisted code is logged as "redacted".
    /// </summary>
    private static readonly HashSet<string> StableErrorCodes = new(StringComparer.Ordinal)
    {
        "invalid_code",
        "code_expired",
        "too_many_attempts",
        "device_limit",
        "device_limit_reached",
        "link_expired",
        "server_busy",
        "ghost_merge_failed",
        "email_delivery_failed",
        "invalid_response",
        "device_id_pending_join",
    };

    /// <summary>
    /// Only VerifyCoreAsync sets these three; it clears them at its start, so after a successful
    /// verify all three are null. StartAsync and PreviewLinkAsync never change them.
    /// </summary>
    public int? LastFailureStatus { get; private set; }
    public TimeSpan? LastRetryAfter { get; private set; }
    public string? LastErrorCode { get; private set; }

    public EmailAuthClient(string serverUrl, SolicitedAuthLinkTracker? solicitedAuthLinks = null)
    {
        // Whitespace is trimmed first, then every trailing slash, so a value ending in "//" loses
        // both slashes before resolution.
        _serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl.Trim().TrimEnd('/'));
        // Without a tracker, the shared default instance is used, so intents created here are
        // visible to whatever else reads that default.
        _solicitedAuthLinks = solicitedAuthLinks ?? SolicitedAuthLinkTracker.Default;
    }

    /// <summary>
    /// Redirects are disabled only on the handler built here; a supplied transport is used as
    /// given. VerifyCoreAsync uses this client, while StartAsync and PreviewLinkAsync use
    /// ClientVersionInfo.CreateGuardedClient.
    /// </summary>
    internal static HttpClient CreateStrictRelayClient(HttpMessageHandler? transport = null)
    {
        HttpMessageHandler inner = transport ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
        };
        HttpClient client = new(new ClientVersionGuardHandler(inner));
        ClientVersionInfo.Stamp(client);
        return client;
    }

    /// <summary>
    /// Only a busy server is retried, for at most three attempts; every other failure returns on
    /// its first occurrence with no auth id and a resend delay of zero.
    /// </summary>
    public async Task<(EmailAuthOutcome Outcome, string? AuthId, int ResendAfterSeconds)> StartAsync(
        string email,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        // The intent is created before any request; if the start fails, it is never bound.
        string clientIntent = _solicitedAuthLinks.CreateIntent();
        try
        {
            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout covers all attempts and the retry delays together, not each attempt on
            // its own.
            timeoutCts.CancelAfter(timeout);
            CancellationToken requestCt = timeoutCts.Token;
            using HttpClient client = ClientVersionInfo.CreateGuardedClient();
            // An infinite client timeout leaves the linked token as the only limit; otherwise
            // HttpClient's own default timeout could end a long wait first.
            client.Timeout = Timeout.InfiniteTimeSpan;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                using HttpResponseMessage response = await client.PostAsJsonAsync(
                    _serverUrl + "/auth/email/start",
                    new { email, clientIntent },
                    requestCt);
                if (response.IsSuccessStatusCode)
                {
                    StartResponseDto? dto = await response.Content.ReadFromJsonAsync<StartResponseDto>(JsonOptions, requestCt);
                    // A success status with no body, or with a blank auth id, counts as a
                    // malformed reply, and no retry is made.
                    if (dto is null || string.IsNullOrWhiteSpace(dto.AuthId))
                    {
                        LogResponseFailure("email-start", response, "invalid_response");
                        return (EmailAuthOutcome.InvalidResponse, null, 0);
                    }
                    // Binding happens only after a non-blank auth id arrives, so failed starts
                    // leave the intent unbound.
                    _solicitedAuthLinks.BindIntent(clientIntent, dto.AuthId);
                    // A missing resend delay becomes 30 seconds, and zero or a negative value is
                    // raised to 1 second.
                    return (EmailAuthOutcome.Ok, dto.AuthId, Math.Max(1, dto.ResendAfterSec ?? 30));
                }

                string? errorCode = await TryReadErrorCodeAsync(response, requestCt);
                EmailAuthOutcome error = MapError(response.StatusCode, errorCode);
                LogResponseFailure("email-start", response, errorCode);
                // ServerBusy comes from any 503 except the guest-workspace and email-delivery
                // codes, so those two failures return at once without a retry.
                if (error != EmailAuthOutcome.ServerBusy || attempt == 2) return (error, null, 0);
                // Attempt 0 waits 500 ms and attempt 1 waits 1000 ms; attempt 2 has already
                // returned on the line above.
                await Task.Delay(attempt == 0 ? StartRetryDelay : StartRetryDelay * 2, requestCt);
            }
            // The loop always returns on its last attempt; this line only gives the method a final
            // return path.
            return (EmailAuthOutcome.ServerBusy, null, 0);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation by the caller propagates unchanged rather than being reported as a
            // timeout.
            throw;
        }
        catch (OperationCanceledException)
        {
            // With the client timeout infinite, any other cancellation comes from the linked
            // timeout source, so it is reported as a timeout.
            return (EmailAuthOutcome.TimedOut, null, 0);
        }
        catch (HttpRequestException error)
        {
            // Transport-level failures from here through the IOException handler all collapse to
            // ServerUnreachable, and only the exception types are logged.
            LogFailure("email-start", error);
            return (EmailAuthOutcome.ServerUnreachable, null, 0);
        }
        catch (SocketException error)
        {
            LogFailure("email-start", error);
            return (EmailAuthOutcome.ServerUnreachable, null, 0);
        }
        catch (AuthenticationException error)
        {
            LogFailure("email-start", error);
            return (EmailAuthOutcome.ServerUnreachable, null, 0);
        }
        catch (WebException error)
        {
            LogFailure("email-start", error);
            return (EmailAuthOutcome.ServerUnreachable, null, 0);
        }
        catch (IOException error)
        {
            LogFailure("email-start", error);
            return (EmailAuthOutcome.ServerUnreachable, null, 0);
        }
        catch (JsonException error)
        {
            LogFailure("email-start", error);
            // Unreadable error bodies are absorbed inside TryReadErrorCodeAsync, so this catches a
            // malformed success body.
            return (EmailAuthOutcome.InvalidResponse, null, 0);
        }
        catch (Exception error)
        {
            LogFailure("email-start", error);
            // Any other exception becomes a generic Error and is logged by type only.
            return (EmailAuthOutcome.Error, null, 0);
        }
    }

    /// <summary>
    /// The email is passed on so that, when the server omits one, the outcome can carry the trimmed
    /// input email.
    /// </summary>
    public Task<(EmailAuthOutcome Outcome, EmailVerifyOutcome? Verified)> VerifyAsync(
        string email,
        string code,
        EmailVerifyDeviceInfo device,
        TimeSpan timeout,
        CancellationToken ct = default,
        string? priorOwnerBearer = null,
        DeviceKeyProofClient.ProofFactory? keyProof = null)
        => VerifyCoreAsync(
            "/auth/email/verify",
            proof => new
            {
                email,
                code,
                device = DevicePayload(device, proof),
                rebindableEmptyFolderIds = device.RebindableEmptyFolderIds,
            },
            device.DeviceId,
            timeout,
            ct,
            email,
            priorOwnerBearer,
            keyProof);

    /// <summary>
    /// No email is passed, so the outcome's email comes only from the server's reply.
    /// </summary>
    public Task<(EmailAuthOutcome Outcome, EmailVerifyOutcome? Verified)> VerifyByLinkAsync(
        string authId,
        string secret,
        EmailVerifyDeviceInfo device,
        TimeSpan timeout,
        CancellationToken ct = default,
        string? priorOwnerBearer = null,
        DeviceKeyProofClient.ProofFactory? keyProof = null)
        => VerifyCoreAsync(
            "/auth/email/verify",
            proof => new
            {
                authId,
                secret,
                device = DevicePayload(device, proof),
                rebindableEmptyFolderIds = device.RebindableEmptyFolderIds,
            },
            device.DeviceId,
            timeout,
            ct,
            priorOwnerBearer: priorOwnerBearer,
            keyProof: keyProof);

    /// <summary>
    /// Returns the HTTP status alongside the outcome when a response arrived; timeouts and
    /// transport failures carry no status. The Last* properties stay unchanged.
    /// </summary>
    public async Task<AuthLinkPreview> PreviewLinkAsync(
        string authId,
        string secret,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        try
        {
            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);
            using HttpClient client = ClientVersionInfo.CreateGuardedClient();
            client.Timeout = Timeout.InfiniteTimeSpan;
            using HttpResponseMessage response = await client.PostAsJsonAsync(
                _serverUrl + "/auth/link/preview",
                new { authId, secret },
                timeoutCts.Token);
            if (response.IsSuccessStatusCode)
            {
                LinkPreviewDto? preview = await response.Content.ReadFromJsonAsync<LinkPreviewDto>(
                    JsonOptions,
                    timeoutCts.Token);
                // A success with an empty body deserializes to null, which ToPreview turns into
                // InvalidResponse together with the status.
                return ToPreview(preview, (int)response.StatusCode);
            }
            string? errorCode = await TryReadErrorCodeAsync(response, timeoutCts.Token);
            LogResponseFailure("link-preview", response, errorCode);
            // Non-success statuses use the same mapping as sign-in, so a 404 with no code reads as
            // LinkExpired.
            return new AuthLinkPreview(MapError(response.StatusCode, errorCode), (int)response.StatusCode);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            return new AuthLinkPreview(EmailAuthOutcome.TimedOut);
        }
        catch (Exception error) when (error is HttpRequestException or SocketException or AuthenticationException or WebException or IOException)
        {
            LogFailure("link-preview", error);
            return new AuthLinkPreview(EmailAuthOutcome.ServerUnreachable);
        }
        catch (JsonException error)
        {
            LogFailure("link-preview", error);
            return new AuthLinkPreview(EmailAuthOutcome.InvalidResponse);
        }
        catch (Exception error)
        {
            LogFailure("link-preview", error);
            return new AuthLinkPreview(EmailAuthOutcome.Error);
        }
    }

    /// <summary>
    /// The path is not the verify path, so VerifyCoreAsync skips building a proof and sends no
    /// bearer; the body factory ignores its argument anyway.
    /// </summary>
    public Task<(EmailAuthOutcome Outcome, EmailVerifyOutcome? Verified)> AnonymousAsync(
        EmailVerifyDeviceInfo device,
        TimeSpan timeout,
        CancellationToken ct = default)
        => VerifyCoreAsync(
            "/auth/anonymous",
            _ => new { device = DevicePayload(device) },
            device.DeviceId,
            timeout,
            ct);

    /// <summary>
    /// Two separate shapes leave the keyProof property out of the JSON entirely when there is no
    /// proof, instead of sending it as null.
    /// </summary>
    private static object DevicePayload(
        EmailVerifyDeviceInfo device,
        object? keyProof = null)
        => keyProof is null
            ? new
            {
                deviceId = device.DeviceId,
                deviceName = device.DeviceName,
                platform = device.Platform,
                publicKey = device.PublicKey,
            }
            : new
            {
                deviceId = device.DeviceId,
                deviceName = device.DeviceName,
                platform = device.Platform,
                publicKey = device.PublicKey,
                keyProof,
            };

    /// <summary>
    /// The body is a factory because its device payload needs the key proof, which exists only
    /// after the proof attempt has run against the same client.
    /// </summary>
    private async Task<(EmailAuthOutcome Outcome, EmailVerifyOutcome? Verified)> VerifyCoreAsync(
        string path,
        Func<object?, object> body,
        string fallbackDeviceId,
        TimeSpan timeout,
        CancellationToken ct,
        string? email = null,
        string? priorOwnerBearer = null,
        DeviceKeyProofClient.ProofFactory? keyProof = null)
    {
        // Clearing these first keeps values from an earlier failed call from outliving a later
        // success or exception.
        LastFailureStatus = null;
        LastRetryAfter = null;
        LastErrorCode = null;
        try
        {
            // The prior-owner proof is a raw access bearer and must never
            // travel to any host the strict resolution did not land on:
            // redirects are off, and the header is attached per send rather
            // than baked into the shared client. It is sent only once.
            bool attachPriorOwnerProof = path == "/auth/email/verify"
                && !string.IsNullOrWhiteSpace(priorOwnerBearer);
            using HttpClient client = CreateStrictRelayClient();
            // Here HttpClient's own timeout is the limit. It applies to each request sent through
            // this client, so its expiry surfaces as a cancellation while the caller's token is
            // not cancelled.
            client.Timeout = timeout;
            // A failure to build the key proof is named by its cause rather
            // than surfacing as a generic "cannot reach" line.
            DeviceKeyProofClient.VerifyProofAttempt proofAttempt = path == "/auth/email/verify"
                ? await DeviceKeyProofClient.TryBuildVerifyProofAsync(client, _serverUrl, fallbackDeviceId, keyProof, ct)
                : new DeviceKeyProofClient.VerifyProofAttempt(null, null);
            // Signing in never depends on key material: without a proof the
            // sign-in still goes ahead, and the skipped signing is reported.
            object? proofPayload = proofAttempt.Payload;
            // A non-null cause means the proof could not be built; the request still goes ahead
            // without the proof.
            string? proofFailureCause = proofAttempt.FailureCause;
            if (proofFailureCause is not null)
            {
                Telemetry.CaptureNotice(
                    "Email sign-in goes without a device key proof (cause=" + proofFailureCause
                    + "); the relay will suspend this device's contact-clipboard custody until it proves its key.",
                    "auth",
                    "launcher-email-verify-without-key-proof",
                    proofFailureCause);
            }
            using HttpRequestMessage request = new(HttpMethod.Post, _serverUrl + path)
            {
                Content = JsonContent.Create(body(proofPayload)),
            };
            // This header goes on this request alone, and the client is disposed at the end of the
            // call.
            if (attachPriorOwnerProof)
            {
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", priorOwnerBearer!);
            }
            TrafficMarker.Stamp(request);
            using HttpResponseMessage response = await client.SendAsync(request, ct);

            if (!response.IsSuccessStatusCode)
            {
                // Callers read these after a failure, for example to honour a Retry-After delay or
                // to branch on the raw error code.
                LastFailureStatus = (int)response.StatusCode;
                LastRetryAfter = ReadRetryAfter(response);
                string? errorCode = await TryReadErrorCodeAsync(response, ct);
                // With the rule below, a 401 on the anonymous path gives ExistingDevice. A 403
                // with device_limit on verify goes through MapError to DeviceLimit. A 403 with
                // device_id_pending_join on the anonymous path also maps to DeviceLimit.
                LastErrorCode = errorCode;
                // A 401 on either sign-in path, or a 403 `device_id_pending_join`
                // on verify, means the device is already known.
                EmailAuthOutcome outcome =
                    (path == "/auth/anonymous" || path == "/auth/email/verify")
                    && (response.StatusCode == HttpStatusCode.Unauthorized
                        || (path == "/auth/email/verify"
                            && response.StatusCode == HttpStatusCode.Forbidden
                            && errorCode == "device_id_pending_join"))
                        ? EmailAuthOutcome.ExistingDevice
                        : MapError(response.StatusCode, errorCode);
                // The anonymous path is logged under the same stage name as email verify.
                LogResponseFailure("email-verify", response, errorCode);
                return (outcome, null);
            }

            VerifyResponseDto? verified = await response.Content.ReadFromJsonAsync<VerifyResponseDto>(JsonOptions, ct);
            // Every one of these fields is required. A timestamp that does not parse rejects the
            // whole reply, just as a blank token does.
            if (verified is null
                || string.IsNullOrWhiteSpace(verified.UserId)
                || string.IsNullOrWhiteSpace(verified.AccessToken)
                || string.IsNullOrWhiteSpace(verified.RefreshToken)
                || !TryParseUtc(verified.AccessTokenExpiresAtUtc, out DateTimeOffset accessExpires)
                || !TryParseUtc(verified.RefreshTokenExpiresAtUtc, out DateTimeOffset refreshExpires))
            {
                LogResponseFailure("email-verify", response, "invalid_response");
                return (EmailAuthOutcome.InvalidResponse, null);
            }
            // The server's device id wins; a blank one falls back to the id that was sent in the
            // request.
            string deviceId = string.IsNullOrWhiteSpace(verified.Device?.DeviceId)
                ? fallbackDeviceId
                : verified.Device.DeviceId;
            // The id is checked whichever source it came from, so a malformed id sent by the
            // caller is also rejected here.
            if (!DeviceAuthContracts.IsValidDeviceId(deviceId))
            {
                LogResponseFailure("email-verify", response, "invalid_response");
                return (EmailAuthOutcome.InvalidResponse, null);
            }
            // The email is the server's value if present, then the trimmed input email, then null.
            // The retired-folder list is null when no valid entry remains.
            return (
                EmailAuthOutcome.Ok,
                new EmailVerifyOutcome(
                    verified.UserId,
                    verified.AccessToken,
                    accessExpires,
                    verified.RefreshToken,
                    refreshExpires,
                    deviceId,
                    verified.Email ?? (string.IsNullOrWhiteSpace(email) ? null : email.Trim()),
                    verified.FolderProfileSelectionRequired,
                    _serverUrl,
                    string.IsNullOrWhiteSpace(verified.LinkedFromUserId) ? null : verified.LinkedFromUserId.Trim(),
                    ValidRetiredFolders(verified.RetiredFolders),
                    DeviceRowCreatedByThisCall(
                        verified.Device?.RegisteredAtUtc,
                        verified.Device?.LastSeenAtUtc)));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation escapes; the client timeout is handled below.
            throw;
        }
        catch (OperationCanceledException)
        {
            // This cancellation is the HttpClient timeout set above, or a timeout raised during
            // proof building.
            return (EmailAuthOutcome.TimedOut, null);
        }
        catch (HttpRequestException error)
        {
            // From here through the IOException handler, transport failures map to
            // ServerUnreachable, and only exception types and the HResult are logged.
            LogFailure("email-verify", error);
            return (EmailAuthOutcome.ServerUnreachable, null);
        }
        catch (SocketException error)
        {
            LogFailure("email-verify", error);
            return (EmailAuthOutcome.ServerUnreachable, null);
        }
        catch (AuthenticationException error)
        {
            LogFailure("email-verify", error);
            return (EmailAuthOutcome.ServerUnreachable, null);
        }
        catch (WebException error)
        {
            LogFailure("email-verify", error);
            return (EmailAuthOutcome.ServerUnreachable, null);
        }
        catch (IOException error)
        {
            LogFailure("email-verify", error);
            return (EmailAuthOutcome.ServerUnreachable, null);
        }
        catch (JsonException error)
        {
            LogFailure("email-verify", error);
            // Error bodies never reach this handler, so it catches a malformed success body.
            return (EmailAuthOutcome.InvalidResponse, null);
        }
        catch (Exception error)
        {
            LogFailure("email-verify", error);
            return (EmailAuthOutcome.Error, null);
        }
    }

    /// <summary>
    /// Logs the exception type, the inner exception type and the HResult, never the message, so
    /// text from the server or the request does not enter the log.
    /// </summary>
    private static void LogFailure(string stage, Exception error)
    {
        string inner = error.InnerException?.GetType().Name ?? "none";
        DiagLog.Warn(
            "AUTH",
            $"{stage} failed type={error.GetType().Name} inner={inner} hresult={error.HResult}");
    }

    private static void LogResponseFailure(string stage, HttpResponseMessage response, string? errorCode)
    {
        // Only the first value of the header is used; a missing header is logged as "none".
        string? correlationId = response.Headers.TryGetValues(
            "X-Correlation-Id",
            out IEnumerable<string>? values) ? values.FirstOrDefault() : null;
        DiagLog.Warn(
            "AUTH",
            $"{stage} response status={(int)response.StatusCode} code={SanitizeErrorCodeForDiagnostics(errorCode)} correlation={SanitizeCorrelationIdForDiagnostics(correlationId)}");
    }

    /// <summary>
    /// Blank input gives "none", a listed code is logged trimmed, and anything else gives
    /// "redacted".
    /// </summary>
    internal static string SanitizeErrorCodeForDiagnostics(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "none";
        }

        string trimmed = value.Trim();
        return StableErrorCodes.Contains(trimmed)
            ? trimmed
            : "redacted";
    }

    /// <summary>
    /// The length 17 is the five-character "sync-" prefix plus twelve hex digits; the prefix match
    /// ignores case. For example, "sync-0a1b2c3d4e5f" is kept, while "sync-0a1b" is redacted.
    /// </summary>
    internal static string SanitizeCorrelationIdForDiagnostics(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "none";
        }

        string trimmed = value.Trim();
        return trimmed.Length == 17 &&
               trimmed.StartsWith("sync-", StringComparison.OrdinalIgnoreCase) &&
               trimmed[5..].All(char.IsAsciiHexDigit)
            ? trimmed
            : "redacted";
    }

    /// <summary>
    /// Prefers Error, then ReasonCode, then Code; Message is never used. An empty or non-JSON body
    /// gives null, which leaves MapError with the status alone.
    /// </summary>
    private static async Task<string?> TryReadErrorCodeAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            ErrorDto? error = await response.Content.ReadFromJsonAsync<ErrorDto>(JsonOptions, ct);
            return error?.Error ?? error?.ReasonCode ?? error?.Code;
        }
        catch (OperationCanceledException)
        {
            // Cancellation still propagates so the caller's timeout and cancellation handling
            // applies here too.
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A relative delay is used directly and an absolute date is measured from now; either one is
    /// clamped at zero, and a missing header gives null.
    /// </summary>
    private static TimeSpan? ReadRetryAfter(HttpResponseMessage response)
    {
        System.Net.Http.Headers.RetryConditionHeaderValue? retryAfter = response.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta)
        {
            return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        }
        if (retryAfter?.Date is { } date)
        {
            TimeSpan delay = date - DateTimeOffset.UtcNow;
            return delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
        }
        return null;
    }

    /// <summary>
    /// Any 5xx status other than 503 is ServerError. On 503, an unknown code or a missing code
    /// counts as busy, which is the case StartAsync retries.
    /// </summary>
    private static EmailAuthOutcome MapError(HttpStatusCode status, string? errorCode)
    {
        if ((int)status >= 500)
        {
            return status switch
            {
                HttpStatusCode.ServiceUnavailable => errorCode switch
                {
                    "server_busy" => EmailAuthOutcome.ServerBusy,
                    "ghost_merge_failed" => EmailAuthOutcome.GuestWorkspaceAttachFailed,
                    "email_delivery_failed" => EmailAuthOutcome.EmailDeliveryFailed,
                    _ => EmailAuthOutcome.ServerBusy,
                },
                _ => EmailAuthOutcome.ServerError,
            };
        }

        // Exact status and code pairs are tried first, then the status alone. For example, 409
        // with device_limit_reached gives PlanDeviceLimit, but 409 with any other code gives
        // Error. 410 with link_expired gives LinkExpired, but 410 with no code gives CodeExpired.
        // 401 falls through to Error.
        return (status, errorCode) switch
        {
            (HttpStatusCode.BadRequest, "invalid_code") => EmailAuthOutcome.InvalidCode,
            (HttpStatusCode.Gone, "code_expired") => EmailAuthOutcome.CodeExpired,
            (HttpStatusCode.TooManyRequests, "too_many_attempts") => EmailAuthOutcome.TooManyAttempts,
            (HttpStatusCode.Forbidden, "device_limit") => EmailAuthOutcome.DeviceLimit,
            (HttpStatusCode.Conflict, "device_limit_reached") => EmailAuthOutcome.PlanDeviceLimit,
            (HttpStatusCode.NotFound or HttpStatusCode.Gone, "link_expired") => EmailAuthOutcome.LinkExpired,
            _ => status switch
            {
                HttpStatusCode.BadRequest => EmailAuthOutcome.InvalidCode,
                HttpStatusCode.Gone => EmailAuthOutcome.CodeExpired,
                HttpStatusCode.NotFound => EmailAuthOutcome.LinkExpired,
                HttpStatusCode.Forbidden => EmailAuthOutcome.DeviceLimit,
                HttpStatusCode.TooManyRequests => EmailAuthOutcome.TooManyAttempts,
                HttpStatusCode.Conflict => EmailAuthOutcome.Error,
                _ => EmailAuthOutcome.Error,
            },
        };
    }

    /// <summary>
    /// The parse uses the current culture; a value without an offset is read with the local offset,
    /// and a null value returns false.
    /// </summary>
    private static bool TryParseUtc(string? value, out DateTimeOffset parsed)
        => DateTimeOffset.TryParse(value, out parsed);

    /// <summary>
    /// Malformed JSON is treated like an empty body and maps to InvalidResponse with the given
    /// status.
    /// </summary>
    internal static AuthLinkPreview ToPreview(string json, int status)
    {
        LinkPreviewDto? preview;
        try
        {
            preview = JsonSerializer.Deserialize<LinkPreviewDto>(json, JsonOptions);
        }
        catch (JsonException)
        {
            preview = null;
        }
        return ToPreview(preview, status);
    }

    /// <summary>
    /// A success with a blank email is still Ok, with a null email; a non-blank email is shown in
    /// its display form.
    /// </summary>
    private static AuthLinkPreview ToPreview(LinkPreviewDto? dto, int status)
    {
        if (dto is null)
        {
            return new AuthLinkPreview(EmailAuthOutcome.InvalidResponse, status);
        }
        string? email = string.IsNullOrWhiteSpace(dto.Email)
            ? null
            : EmailOtp.DisplayEmail(dto.Email);
        return new AuthLinkPreview(EmailAuthOutcome.Ok, status, email);
    }

    /// <summary>
    /// Ids are trimmed before the comparison and the grouping, so " a" and "a" count as the same
    /// folder. Null entries are skipped, and surviving entries keep the order in which they first
    /// appeared.
    /// </summary>
    private static IReadOnlyList<RetiredFolderMapping>? ValidRetiredFolders(
        IReadOnlyList<RetiredFolderDto>? raw)
    {
        // An entry is dropped if it lacks either id or maps a folder to itself. When a folder id
        // appears more than once, only its first entry is kept. A missing display name becomes
        // "VellaTor".
        List<RetiredFolderMapping> validated = (raw ?? Array.Empty<RetiredFolderDto>())
            .Where(r => r is not null
                && !string.IsNullOrWhiteSpace(r.FolderId)
                && !string.IsNullOrWhiteSpace(r.ReplacedByFolderId)
                && !string.Equals(r.FolderId.Trim(), r.ReplacedByFolderId.Trim(), StringComparison.Ordinal))
            .Select(r => new RetiredFolderMapping(
                r.FolderId.Trim(),
                r.ReplacedByFolderId.Trim(),
                string.IsNullOrWhiteSpace(r.DisplayName) ? "VellaTor" : r.DisplayName.Trim()))
            .GroupBy(r => r.FolderId, StringComparer.Ordinal)
            .Select(g => g.First())
            .ToList();
        // Null, not an empty list, tells the caller there is nothing to remap.
        return validated.Count == 0 ? null : validated;
    }

    // Equal registration and last-seen stamps mean the call that returned
    // this device created its row; an unparseable value counts as not fresh.
    internal static bool DeviceRowCreatedByThisCall(string? registeredAtUtc, string? lastSeenAtUtc)
        => TryParseUtc(registeredAtUtc, out DateTimeOffset registered)
            && TryParseUtc(lastSeenAtUtc, out DateTimeOffset lastSeen)
            && registered == lastSeen;

    private sealed record LinkPreviewDto(string? Email, string? ExpiresAtUtc);

    private sealed record StartResponseDto(string? Status, int? ResendAfterSec, string? AuthId);

    /// <summary>
    /// Parameters with defaults may be missing from the JSON without failing the parse; the
    /// required fields are checked afterwards in VerifyCoreAsync.
    /// </summary>
    private sealed record VerifyResponseDto(
        string? UserId,
        string? AccessToken,
        string? AccessTokenExpiresAtUtc,
        string? RefreshToken,
        string? RefreshTokenExpiresAtUtc,
        VerifyDeviceDto? Device,
        string? Email = null,
        bool FolderProfileSelectionRequired = false,
        string? LinkedFromUserId = null,
        IReadOnlyList<RetiredFolderDto>? RetiredFolders = null);

    private sealed record RetiredFolderDto(
        string? FolderId,
        string? ReplacedByFolderId,
        string? DisplayName);

    private sealed record VerifyDeviceDto(
        string? DeviceId,
        string? RegisteredAtUtc = null,
        string? LastSeenAtUtc = null);

    /// <summary>
    /// Three fields can name the error; TryReadErrorCodeAsync uses the first one that is non-null.
    /// </summary>
    private sealed record ErrorDto(string? Error, string? Message, string? ReasonCode, string? Code);
}

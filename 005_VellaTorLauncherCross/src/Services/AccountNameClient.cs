/*
 * Sends account rename, contact nickname, contact removal, contact block/unblock and device rename
 * requests to a relay, and turns each into a NameChangeResult instead of throwing. Each public
 * method first trims and validates its inputs and returns an outcome without any network call when
 * the target, name or server URL is unusable. It then resolves an account token, builds a client
 * from it and hands a request lambda to SendCoreAsync. SendCoreAsync retries once with a refreshed
 * token on 401, then maps the status or network exception to an outcome, a log line and a
 * telemetry notice. Only RenameDeviceAsync falls back to a legacy admin client when no token
 * resolves.
 */
using System.Net;
using System.Text;
using System.Net.Http.Json;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The rename endpoints. <c>PUT /me/name</c> and <c>PUT /devices/{id}/name</c> are cross-surface:
/// <c>/me/name</c> is keyed to the session's account, so it renames that account itself alongside
/// everywhere the account is selected. <c>/devices/{id}/name</c> is admin-only and is reached with the
/// active surface's auth (the account-scoped client once an account session exists, the legacy admin
/// header on relays that still expose the shared-secret account surface). Nothing here touches a
/// shared secret.</summary>
public sealed class AccountNameClient
{
    /// <summary>
    /// Passed to _buildAccountClient for every account-scoped client, including the retry client
    /// built after a token refresh; the legacy admin builder takes no timeout from here.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Shared by every PUT (profile rename, nickname, device rename); SendAsync sets
    /// fingerprintPerEndpoint, so the endpoint label goes into the fingerprint and keeps those
    /// three requests apart in telemetry.
    /// </summary>
    private static readonly FailureTag RenameFailure = new(
        LogPrefix: "rename",
        Category: "account",
        Fingerprint: "rename");

    /// <summary>
    /// The contact tags share a prefix and category but differ in Fingerprint, because their
    /// fingerprints do not include the endpoint label.
    /// </summary>
    private static readonly FailureTag ContactRemoveFailure = new(
        LogPrefix: "contacts",
        Category: "contacts",
        Fingerprint: "contacts-remove");

    private static readonly FailureTag ContactBlockFailure = new(
        LogPrefix: "contacts",
        Category: "contacts",
        Fingerprint: "contacts-block");

    private static readonly FailureTag ContactUnblockFailure = new(
        LogPrefix: "contacts",
        Category: "contacts",
        Fingerprint: "contacts-unblock");

    /// <summary>
    /// Yields the current account token; a null or blank result means no session, and
    /// ResolveAccountTokenAsync turns any exception into that same case.
    /// </summary>
    private readonly Func<Task<string?>> _resolveAccountAccessToken;
    /// <summary>
    /// Builds a client that carries the given token; each caller disposes what it gets.
    /// </summary>
    private readonly Func<string, TimeSpan, HttpClient> _buildAccountClient;
    /// <summary>
    /// Optional; only RenameDeviceAsync uses it, and only when no account token could be resolved.
    /// </summary>
    private readonly Func<HttpClient>? _buildLegacyAdminClient;
    private readonly Action<string>? _log;
    /// <summary>
    /// Optional; when null, a 401 is never retried and goes straight to the session-rejected path.
    /// </summary>
    private readonly Func<Task<string?>>? _refreshAccountAccessToken;

    public AccountNameClient(
        Func<Task<string?>> resolveAccountAccessToken,
        Func<string, TimeSpan, HttpClient> buildAccountClient,
        Func<HttpClient>? buildLegacyAdminClient = null,
        Action<string>? log = null,
        Func<Task<string?>>? refreshAccountAccessToken = null)
    {
        // Only the refresh, legacy and log delegates may be null; the resolver and builder throw
        // at construction, so later calls never null-check them.
        _refreshAccountAccessToken = refreshAccountAccessToken;
        _resolveAccountAccessToken = resolveAccountAccessToken
            ?? throw new ArgumentNullException(nameof(resolveAccountAccessToken));
        _buildAccountClient = buildAccountClient
            ?? throw new ArgumentNullException(nameof(buildAccountClient));
        _buildLegacyAdminClient = buildLegacyAdminClient;
        _log = log;
    }

    public async Task<NameChangeResult> RenameProfileAsync(string serverUrl, string name)
    {
        // Null counts as empty and the name is trimmed before both checks, so "  Ann  " is sent as
        // "Ann" and a whitespace-only name gives NameRequired.
        var normalizedName = (name ?? string.Empty).Trim();
        if (normalizedName.Length == 0)
        {
            return new NameChangeResult(NameChangeOutcome.NameRequired);
        }

        // The limit counts UTF-16 chars after trimming: 50 passes, 51 gives NameTooLong.
        if (normalizedName.Length > 50)
        {
            return new NameChangeResult(NameChangeOutcome.NameTooLong);
        }

        // Input checks run before the URL check, so an empty name is reported even when the URL is
        // also bad.
        if (!TryNormalizeServerUrl(serverUrl, out var relayUrl))
        {
            return new NameChangeResult(NameChangeOutcome.InvalidServerUrl);
        }

        // The account surface is the only one that has an account to rename; nothing else can.
        return await SendAccountScopedAsync(
            $"{relayUrl}/me/name",
            "PUT /me/name",
            new { name = normalizedName });
    }

    public async Task<NameChangeResult> SetContactNicknameAsync(
        string serverUrl,
        string contactUserId,
        string? nickname)
    {
        var normalizedContactId = (contactUserId ?? string.Empty).Trim();
        if (normalizedContactId.Length == 0)
        {
            return new NameChangeResult(NameChangeOutcome.TargetMissing);
        }

        // Unlike names, an empty or null nickname is not rejected; it is sent as an empty string.
        var normalizedNickname = (nickname ?? string.Empty).Trim();
        if (normalizedNickname.Length > 50)
        {
            return new NameChangeResult(NameChangeOutcome.NameTooLong);
        }

        if (!TryNormalizeServerUrl(serverUrl, out var relayUrl))
        {
            return new NameChangeResult(NameChangeOutcome.InvalidServerUrl);
        }

        // EscapeDataString keeps the id as one path segment, e.g. "a/b" becomes "a%2Fb".
        return await SendAccountScopedAsync(
            $"{relayUrl}/me/contacts/{Uri.EscapeDataString(normalizedContactId)}/nickname",
            "PUT /me/contacts/{id}/nickname",
            new { nickname = normalizedNickname });
    }

    public async Task<NameChangeResult> RemoveContactAsync(string serverUrl, string contactUserId)
    {
        var normalizedContactId = (contactUserId ?? string.Empty).Trim();
        if (normalizedContactId.Length == 0)
        {
            return new NameChangeResult(NameChangeOutcome.TargetMissing);
        }

        if (!TryNormalizeServerUrl(serverUrl, out var relayUrl))
        {
            return new NameChangeResult(NameChangeOutcome.InvalidServerUrl);
        }

        // The endpoint string is only a label for logs and telemetry; its placeholder is never
        // filled in.
        const string endpoint = "DELETE /me/contacts/{contactUserId}";
        // A throwing resolver and a blank token both end in AccountSessionUnavailable; contact
        // calls have no legacy fallback.
        var accountToken = await ResolveAccountTokenAsync(endpoint);
        if (string.IsNullOrWhiteSpace(accountToken))
        {
            return AccountSessionUnavailable(endpoint);
        }

        // The client lives until the awaited send returns, since the using var scope closes at
        // method exit.
        using var client = _buildAccountClient(accountToken, RequestTimeout);
        return await SendDeleteAsync(
            client,
            $"{relayUrl}/me/contacts/{Uri.EscapeDataString(normalizedContactId)}",
            endpoint,
            ContactRemoveFailure,
            accountToken);
    }

    public async Task<NameChangeResult> SetContactBlockedAsync(
        string serverUrl,
        string contactUserId,
        bool blocked)
    {
        var normalizedContactId = (contactUserId ?? string.Empty).Trim();
        if (normalizedContactId.Length == 0)
        {
            return new NameChangeResult(NameChangeOutcome.TargetMissing);
        }

        if (!TryNormalizeServerUrl(serverUrl, out var relayUrl))
        {
            return new NameChangeResult(NameChangeOutcome.InvalidServerUrl);
        }

        // Blocking POSTs an empty JSON object and unblocking DELETEs the same URL; each has its
        // own tag so telemetry separates them.
        var endpoint = blocked
            ? "POST /me/contacts/{contactUserId}/block"
            : "DELETE /me/contacts/{contactUserId}/block";
        var accountToken = await ResolveAccountTokenAsync(endpoint);
        if (string.IsNullOrWhiteSpace(accountToken))
        {
            return AccountSessionUnavailable(endpoint);
        }

        var url = $"{relayUrl}/me/contacts/{Uri.EscapeDataString(normalizedContactId)}/block";
        using var client = _buildAccountClient(accountToken, RequestTimeout);
        return blocked
            ? await SendPostAsync(client, url, endpoint, payload: new { }, ContactBlockFailure, accountToken)
            : await SendDeleteAsync(client, url, endpoint, ContactUnblockFailure, accountToken);
    }

    /// <summary>Renames one device. Uses the account session when one can be resolved and falls back
    /// to the legacy admin client otherwise.</summary>
    public async Task<NameChangeResult> RenameDeviceAsync(string serverUrl, string deviceId, string name)
    {
        var normalizedDeviceId = (deviceId ?? string.Empty).Trim();
        if (normalizedDeviceId.Length == 0)
        {
            return new NameChangeResult(NameChangeOutcome.TargetMissing);
        }

        var normalizedName = (name ?? string.Empty).Trim();
        if (normalizedName.Length == 0)
        {
            return new NameChangeResult(NameChangeOutcome.NameRequired);
        }

        if (normalizedName.Length > 50)
        {
            return new NameChangeResult(NameChangeOutcome.NameTooLong);
        }

        if (!TryNormalizeServerUrl(serverUrl, out var relayUrl))
        {
            return new NameChangeResult(NameChangeOutcome.InvalidServerUrl);
        }

        const string endpoint = "PUT /devices/{id}/name";
        var url = $"{relayUrl}/devices/{Uri.EscapeDataString(normalizedDeviceId)}/name";
        var payload = new { name = normalizedName };

        // The account token wins; the legacy client is tried only when resolution gives a blank
        // token or throws.
        var accountToken = await ResolveAccountTokenAsync(endpoint);
        if (!string.IsNullOrWhiteSpace(accountToken))
        {
            using var client = _buildAccountClient(accountToken, RequestTimeout);
            return await SendAsync(client, url, endpoint, payload, accountToken);
        }

        // A missing builder and a builder that returns null both end in AccountSessionUnavailable.
        var legacyClient = _buildLegacyAdminClient?.Invoke();
        if (legacyClient is null)
        {
            return AccountSessionUnavailable(endpoint);
        }

        using (legacyClient)
        {
            // No token is passed, so SendCoreAsync skips the refresh retry and treats a 401 as an
            // ordinary HTTP failure with its body reason.
            return await SendAsync(legacyClient, url, endpoint, payload);
        }
    }

    /// <summary>
    /// Common path for profile rename and nickname; both always go out as PUT through SendAsync.
    /// </summary>
    private async Task<NameChangeResult> SendAccountScopedAsync(string url, string endpoint, object payload)
    {
        var accountToken = await ResolveAccountTokenAsync(endpoint);
        if (string.IsNullOrWhiteSpace(accountToken))
        {
            return AccountSessionUnavailable(endpoint);
        }

        using var client = _buildAccountClient(accountToken, RequestTimeout);
        return await SendAsync(client, url, endpoint, payload, accountToken);
    }

    /// <summary>A broken account-session lookup (the token could not be resolved at all) is logged
    /// and treated as no session.</summary>
    private async Task<string?> ResolveAccountTokenAsync(string endpoint)
    {
        try
        {
            // Awaiting inside the try catches both a synchronous throw from the delegate and a
            // faulted task.
            return await _resolveAccountAccessToken();
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            _log?.Invoke($"{endpoint} failed: could not resolve an account session — {ex.GetType().Name}");
            return null;
        }
    }

    /// <summary>
    /// The telemetry fingerprint is fixed, so every endpoint's missing-session notice groups under
    /// one key.
    /// </summary>
    private NameChangeResult AccountSessionUnavailable(string endpoint)
    {
        _log?.Invoke($"{endpoint} not sent: no account session — the user has to sign in again");
        Telemetry.CaptureNotice(
            $"[rename] {endpoint} not sent: no account session could be resolved",
            category: "account",
            fingerprint: ["rename-no-account-session"]);
        return new NameChangeResult(NameChangeOutcome.AccountSessionUnavailable);
    }

    /// <summary>
    /// accountToken defaults to null for the legacy path, which switches off the refresh retry.
    /// </summary>
    private Task<NameChangeResult> SendAsync(
        HttpClient client,
        string url,
        string endpoint,
        object payload,
        string? accountToken = null) =>
        SendCoreAsync(
            c => c.PutAsJsonAsync(url, payload),
            client,
            accountToken,
            endpoint,
            RenameFailure,
            fingerprintPerEndpoint: true);

    private Task<NameChangeResult> SendPostAsync(
        HttpClient client,
        string url,
        string endpoint,
        object payload,
        FailureTag tag,
        string accountToken) =>
        SendCoreAsync(
            c => c.PostAsJsonAsync(url, payload),
            client,
            accountToken,
            endpoint,
            tag,
            fingerprintPerEndpoint: false);

    private Task<NameChangeResult> SendDeleteAsync(
        HttpClient client,
        string url,
        string endpoint,
        FailureTag tag,
        string accountToken) =>
        SendCoreAsync(
            c => c.DeleteAsync(url),
            client,
            accountToken,
            endpoint,
            tag,
            fingerprintPerEndpoint: false);

    /// <summary>
    /// The request comes in as a lambda so the same call can be replayed against a new client after
    /// a refresh.
    /// </summary>
    private async Task<NameChangeResult> SendCoreAsync(
        Func<HttpClient, Task<HttpResponseMessage>> send,
        HttpClient client,
        string? accountToken,
        string endpoint,
        FailureTag tag,
        bool fingerprintPerEndpoint)
    {
        try
        {
            var response = await send(client);
            // A retry needs all three: a 401, a request made with an account token, and a refresh
            // delegate.
            if (response.StatusCode == HttpStatusCode.Unauthorized
                && accountToken is not null
                && _refreshAccountAccessToken is not null)
            {
                var refreshedToken = await _refreshAccountAccessToken();
                // The retry runs only if the refreshed token is non-blank and differs ordinally
                // from the one the server just refused.
                if (!string.IsNullOrWhiteSpace(refreshedToken)
                    && !string.Equals(refreshedToken, accountToken, StringComparison.Ordinal))
                {
                    using var retryClient = _buildAccountClient(refreshedToken, RequestTimeout);
                    // The first response is disposed before the retry replaces it.
                    response.Dispose();
                    response = await send(retryClient);
                }
            }

            if (response.IsSuccessStatusCode)
            {
                return NameChangeResult.Success;
            }

            // The numeric status feeds the log, the fingerprint and the result alike.
            var status = (int)response.StatusCode;

            // A refused account session is not this request being misphrased — the session itself was
            // rejected even after the refresh path, so the user has to sign in again.
            if (status == (int)HttpStatusCode.Unauthorized && accountToken is not null)
            {
                _log?.Invoke(
                    $"{endpoint} refused: the account session is no longer valid — the user has to sign in again");
                Telemetry.CaptureNotice(
                    $"[{tag.LogPrefix}] {endpoint} refused: account session rejected after a refresh",
                    category: tag.Category,
                    fingerprint: [fingerprintPerEndpoint
                        ? $"{tag.Fingerprint}-session-rejected-{endpoint}"
                        : $"{tag.Fingerprint}-session-rejected"]);
                return new NameChangeResult(NameChangeOutcome.HttpFailure, status);
            }

            // Other failures read a sanitized body reason; e.g. a 404 on PUT /me/name gets
            // fingerprint "rename-http-404-PUT /me/name", while a contact removal gets
            // "contacts-remove-http-404".
            var reason = await ReadFailureReasonAsync(response);
            _log?.Invoke($"{endpoint} failed: HTTP {status}{(reason.Length > 0 ? " — " + reason : string.Empty)}");
            Telemetry.CaptureNotice(
                $"[{tag.LogPrefix}] {endpoint} failed: HTTP {status}",
                category: tag.Category,
                fingerprint: [fingerprintPerEndpoint
                    ? $"{tag.Fingerprint}-http-{status}-{endpoint}"
                    : $"{tag.Fingerprint}-http-{status}"]);
            // An empty reason becomes null in the result and drops the dash from the log line.
            return new NameChangeResult(NameChangeOutcome.HttpFailure, status, reason.Length > 0 ? reason : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            _log?.Invoke($"{endpoint} failed: {ex.GetType().Name} — {ex.Message}");
            Telemetry.CaptureNotice(
                $"[{tag.LogPrefix}] {endpoint} did not complete: {ex.GetType().Name}",
                category: tag.Category,
                fingerprint: [fingerprintPerEndpoint ? $"{tag.Fingerprint}-network-{endpoint}" : $"{tag.Fingerprint}-network"]);
            return new NameChangeResult(NameChangeOutcome.NetworkFailure, 0, ex.Message);
        }
    }

    /// <summary>Why the server refused, taken from the response body and bounded hard: it is
    /// server-controlled input that ends up in the log and telemetry, so it is reduced to single-line
    /// printable text first.</summary>
    internal static async Task<string> ReadFailureReasonAsync(HttpResponseMessage response)
    {
        try
        {
            // Any error while reading the body yields an empty reason, so building a failure
            // result never throws from here.
            return Sanitize(await response.Content.ReadAsStringAsync());
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Output cap in chars, counted after control chars are mapped and spaces collapsed.
    /// </summary>
    internal const int MaxLoggedReasonLength = 200;

    internal static string Sanitize(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return string.Empty;
        }

        var sanitized = new StringBuilder(Math.Min(body.Length, MaxLoggedReasonLength));
        var previousWasSpace = false;
        foreach (var ch in body)
        {
            // Checked before appending, so the result never exceeds 200 chars.
            if (sanitized.Length >= MaxLoggedReasonLength)
            {
                break;
            }

            // Control chars become spaces, runs of spaces collapse and leading spaces are dropped:
            // "\n  Bad\r\n\tname " gives "Bad name ", which TrimEnd below cuts to "Bad name".
            var normalized = char.IsControl(ch) ? ' ' : ch;
            if (normalized == ' ')
            {
                if (previousWasSpace || sanitized.Length == 0)
                {
                    continue;
                }

                previousWasSpace = true;
            }
            else
            {
                previousWasSpace = false;
            }

            sanitized.Append(normalized);
        }

        // TrimEnd removes the single trailing space left by collapsing or by the cut at the cap.
        return sanitized.ToString().TrimEnd();
    }

    private static bool TryNormalizeServerUrl(string serverUrl, out string normalized)
    {
        // Trailing slashes are stripped so that appending "/me/name" never yields a double slash.
        normalized = (serverUrl ?? string.Empty).Trim().TrimEnd('/');
        // Only absolute URIs pass; a bare host name with no scheme is rejected as
        // InvalidServerUrl.
        return normalized.Length > 0
            && Uri.TryCreate(normalized, UriKind.Absolute, out _);
    }

    /// <summary>
    /// Groups the log prefix, telemetry category and fingerprint base for one kind of request.
    /// </summary>
    private readonly record struct FailureTag(string LogPrefix, string Category, string Fingerprint);
}

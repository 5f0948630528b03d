using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Core;

/// <summary>
/// Account-level calls to one relay (reset, the account's device list, device revokes). The
/// bearer and the reset account's new session come from the host application through
/// <see cref="DefaultBearerProvider"/> and <see cref="DefaultSessionRotator"/>, which it registers
/// before account work starts; without them every call reports that there is no session.
/// </summary>
public sealed class AccountClient
{
    /// <summary>Resolves a fresh account bearer for a relay API base.</summary>
    public static Func<string, CancellationToken, Task<string?>>? DefaultBearerProvider { get; set; }

    /// <summary>Obtains from a relay the session the reset account continues with (the stored one is gone by then).</summary>
    public static Func<string, CancellationToken, Task<AccountGenerationSession?>>? DefaultSessionRotator { get; set; }

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    private readonly string _apiBase;
    private readonly Func<DateTimeOffset> _utcNow;

    public AccountClient(string apiBase, Func<DateTimeOffset>? utcNowProvider = null)
    {
        _apiBase = (apiBase ?? string.Empty).Trim().TrimEnd('/');
        _utcNow = utcNowProvider ?? EpochGuard.Clock.NowUtc;
    }

    public string ApiBase => _apiBase;

    public DateTimeOffset NowUtc => _utcNow();

    /// <summary>
    /// Resets the account on the relay (POST /account/reset). A 409 means shared folders must be
    /// handed over first; every other failure names its status.
    /// </summary>
    public async Task<AccountCallResult> StartOverAsync(
        string userId, string? email, AccountWork.EmailTag emailTag, CancellationToken cancellationToken = default)
    {
        using var http = await CreateClientAsync(cancellationToken).ConfigureAwait(false);
        if (http is null) return AccountCallResult.Fail("no account session");
        using var response = await http.PostAsJsonAsync(
            _apiBase + "/account/reset", new { emailTag = emailTag.Value }, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return AccountCallResult.Success;
        return AccountCallResult.Fail(response.StatusCode == HttpStatusCode.Conflict
            ? "ownership_transfer_required"
            : "HTTP " + (int)response.StatusCode);
    }

    /// <summary>
    /// The session the reset account continues with, as <see cref="DefaultSessionRotator"/> obtains
    /// it from the relay. Throws when the relay issued none, because the reset cannot finish without one.
    /// </summary>
    public async Task<AccountGenerationSession> ResetAccountGenerationAsync(
        string ownerUserId, string? email, AccountWork.EmailTag emailTag, CancellationToken cancellationToken = default)
    {
        var rotate = DefaultSessionRotator
            ?? throw new InvalidOperationException("No account session rotation is registered.");
        var session = await rotate(_apiBase, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The relay issued no session for the reset account.");
        if (!string.Equals(session.UserId, ownerUserId, StringComparison.Ordinal))
            throw new InvalidOperationException("The issued session belongs to another account.");
        return session;
    }

    /// <summary>True when the relay accepts the account session (GET /me/devices answers 2xx).</summary>
    public async Task<bool> ProbeAsync(CancellationToken cancellationToken = default)
    {
        using var http = await CreateClientAsync(cancellationToken).ConfigureAwait(false);
        if (http is null) return false;
        using var response = await http.GetAsync(_apiBase + "/me/devices", cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// The ids of the account's other devices (not revoked, not the calling one), or null when the
    /// list could not be read.
    /// </summary>
    public async Task<IReadOnlyList<string>?> ListActiveDeviceIdsAsync(CancellationToken cancellationToken = default)
    {
        using var http = await CreateClientAsync(cancellationToken).ConfigureAwait(false);
        if (http is null) return null;
        using var response = await http.GetAsync(_apiBase + "/me/devices", cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        if (!doc.RootElement.TryGetProperty("devices", out var devices) || devices.ValueKind != JsonValueKind.Array)
            return null;
        var ids = new List<string>();
        foreach (var device in devices.EnumerateArray())
        {
            var revoked = (device.TryGetProperty("revoked", out var flag) || device.TryGetProperty("isRevoked", out flag))
                && flag.ValueKind == JsonValueKind.True;
            // The calling device is never listed, so nothing built on this list can revoke the
            // session it runs under.
            var calling = device.TryGetProperty("isCurrentDevice", out var current) && current.ValueKind == JsonValueKind.True;
            if (!revoked && !calling
                && (device.TryGetProperty("id", out var id) || device.TryGetProperty("deviceId", out id))
                && id.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(id.GetString()))
                ids.Add(id.GetString()!);
        }
        return ids;
    }

    /// <summary>Revokes one device of the account; true when the relay dropped it or no longer knows it.</summary>
    public async Task<bool> RevokeDeviceAsync(string deviceId, string reason, CancellationToken cancellationToken = default)
    {
        using var http = await CreateClientAsync(cancellationToken).ConfigureAwait(false);
        if (http is null || string.IsNullOrWhiteSpace(deviceId)) return false;
        using var response = await http.PostAsJsonAsync(
            _apiBase + "/devices/" + Uri.EscapeDataString(deviceId.Trim()) + "/revoke",
            new { reason }, cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound;
    }

    private async Task<HttpClient?> CreateClientAsync(CancellationToken cancellationToken)
    {
        if (_apiBase.Length == 0 || DefaultBearerProvider is not { } bearerProvider) return null;
        var bearer = await bearerProvider(_apiBase, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(bearer)) return null;
        var http = new HttpClient { Timeout = RequestTimeout };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer.Trim());
        return http;
    }
}

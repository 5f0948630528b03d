using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Unified custody-proof step for account-bound mutation paths (email verify and the
/// /me/device-key-proof custody POST). Fetches a short-lived server challenge and builds the
/// device's key-possession proof bound to it. The proof is bound to the normalized deployment
/// origin, the device id, and the challenge. Clients send ONLY challengeId and the proof, never
/// the binding value. The plaintext private key lives only in a callback-scoped DeviceKeyPair
/// that is disposed immediately after the proof is computed, and nothing is cached. Any failure
/// to obtain or compute the proof leaves the proof absent rather than blocking the attempt.</summary>
public static class DeviceKeyProofClient
{
    /// <summary>
    /// Case-insensitive matching lets camelCase server fields such as challengeId bind to the
    /// PascalCase DTO.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Settable internally so the one busy retry does not have to wait a full second each time.
    /// </summary>
    internal static TimeSpan BusyRetryDelay { get; set; } = TimeSpan.FromSeconds(1);
    public const string KeyReplacementNeedsApprovalCause = "key-replacement-needs-approval";

    public sealed record Challenge(string ChallengeId, string ServerPublicKey);

    public static async Task<Challenge?> FetchChallengeAsync(HttpClient http, string serverUrl, string deviceId, CancellationToken ct)
        => (await TryFetchChallengeAsync(http, serverUrl, deviceId, ct)).Challenge;

    /// <summary>Challenge fetch with its failure CLASS. A 503 (busy) gets ONE retry without any
    /// other change. A second 503 gives challenge-http-503.</summary>
    public sealed record ChallengeAttempt(Challenge? Challenge, string? FailureCause);

    /// <summary>
    /// Loops at most twice: only attempt 0 may continue on a 503, so a second 503 falls through to
    /// the generic non-success branch and yields challenge-http-503.
    /// </summary>
    public static async Task<ChallengeAttempt> TryFetchChallengeAsync(HttpClient http, string serverUrl, string deviceId, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var response = await http.PostAsJsonAsync(serverUrl + "/auth/device-challenge", new { device_id = deviceId }, ct);
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable && attempt == 0)
                {
                    DiagLog.Warn("AUTH", "device-challenge busy (503); retrying once");
                    await Task.Delay(BusyRetryDelay, ct);
                    continue;
                }
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    // A 404 carries no failure cause, so callers that only need an optional proof
                    // send the request without one.
                    return new ChallengeAttempt(null, null); // legacy server: no challenge endpoint → omit proof
                }
                if (!response.IsSuccessStatusCode)
                {
                    return new ChallengeAttempt(null, "challenge-http-" + (int)response.StatusCode);
                }
                var dto = await response.Content.ReadFromJsonAsync<ChallengeDto>(JsonOptions, ct);
                return string.IsNullOrWhiteSpace(dto?.ChallengeId) || string.IsNullOrWhiteSpace(dto.ServerPublicKey)
                    ? new ChallengeAttempt(null, "challenge-invalid-response")
                    : new ChallengeAttempt(new Challenge(dto.ChallengeId, dto.ServerPublicKey), null);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only caller-requested cancellation propagates; a cancellation not tied to ct
                // drops to the general handler below.
                throw;
            }
            catch (Exception ex)
            {
                DiagLog.Warn("AUTH", $"device-challenge failed type={ex.GetType().Name}");
                // A malformed or non-JSON body surfaces as JsonException or NotSupportedException
                // and is classed as an invalid response; every other fault, including a timeout
                // not requested through ct, counts as a network failure.
                return new ChallengeAttempt(null, ex is JsonException or NotSupportedException
                    ? "challenge-invalid-response" : "challenge-network");
            }
        }
    }

    /// <summary>Computes the proof string for the given origin, device, server key, challenge and
    /// purpose, or returns null when no device key is available.</summary>
    public delegate string? ProofFactory(string origin, string deviceId, string serverPublicKey, string challengeId, string purpose);

    /// <summary>Email-verify attempt with its failure CLASS. A proof that cannot be built (for
    /// example a challenge-http-403) surfaces its machine cause in FailureCause instead of
    /// vanishing.</summary>
    public sealed record VerifyProofAttempt(object? Payload, string? FailureCause);

    public static async Task<object?> BuildVerifyProofAsync(HttpClient http, string serverUrl, string deviceId, ProofFactory? factory, CancellationToken ct)
        => (await TryBuildVerifyProofAsync(http, serverUrl, deviceId, factory, ct)).Payload;

    public static async Task<VerifyProofAttempt> TryBuildVerifyProofAsync(HttpClient http, string serverUrl, string deviceId, ProofFactory? factory, CancellationToken ct)
    {
        if (factory == null)
        {
            return new VerifyProofAttempt(null, null); // no device key source — omit silently
        }
        var fetched = await TryFetchChallengeAsync(http, serverUrl, deviceId, ct);
        var challenge = fetched.Challenge;
        if (challenge == null)
        {
            return new VerifyProofAttempt(null, fetched.FailureCause);
        }
        // The purpose string is part of the proof binding, so an email-verify proof is built
        // separately from a custody proof.
        var (proof, cause) = SafeCompute(factory, serverUrl, deviceId, challenge, "email-verify");
        return proof == null
            ? new VerifyProofAttempt(null, cause)
            : new VerifyProofAttempt(new { challengeId = challenge.ChallengeId, proof }, null);
    }

    /// <summary>Proves possession of the device key with a challenge-bound proof. Returns true
    /// when the server accepted the proof.</summary>
    public static async Task<bool> ProveCustodyAsync(HttpClient bearerHttp, string serverUrl, string deviceId, ProofFactory? factory, CancellationToken ct)
        => await TryProveCustodyAsync(bearerHttp, serverUrl, deviceId, factory, ct) == null;

    /// <summary>Proof with the failure CLASS of a non-proof outcome. null ⇒ proven. Otherwise a
    /// string names why the proof could not be made: the challenge failure cause (or
    /// challenge-http-404), compute-failed, no-device-key, "key-replacement-needs-approval" (409
    /// key_replacement_needs_approval, EXPECTED during active rotation), or
    /// proof-http-&lt;status&gt;.</summary>
    public static async Task<string?> TryProveCustodyAsync(HttpClient bearerHttp, string serverUrl, string deviceId, ProofFactory? factory, CancellationToken ct)
    {
        var challengeAttempt = await TryFetchChallengeAsync(bearerHttp, serverUrl, deviceId, ct);
        var challenge = challengeAttempt.Challenge;
        // The fetch reports a null cause only for a 404, so this restores it as challenge-http-404
        // because custody must never report success without a proof.
        if (challenge == null) return challengeAttempt.FailureCause ?? "challenge-http-404";
        var (proof, proofCause) = SafeCompute(factory, serverUrl, deviceId, challenge, "custody-proof");
        // A null proof without a cause means the factory was absent or found no key, since
        // SafeCompute sets a cause only when it catches.
        if (proof == null) return proofCause ?? "no-device-key";
        using var response = await bearerHttp.PostAsJsonAsync(
            serverUrl + "/me/device-key-proof", new { challengeId = challenge.ChallengeId, proof }, ct);
        // Only a 409 whose body carries error "key_replacement_needs_approval" maps to the
        // expected cause; any other 409 becomes proof-http-409.
        return response.IsSuccessStatusCode ? null
            : response.StatusCode == HttpStatusCode.Conflict
                && await ReadErrorCodeAsync(response, ct) == "key_replacement_needs_approval"
                    ? KeyReplacementNeedsApprovalCause
                    : "proof-http-" + (int)response.StatusCode;
    }

    /// <summary>Callers treat this specific proof outcome as expected operational state rather than a
    /// credential failure or security anomaly.</summary>
    public static bool IsExpectedCustodyProofOutcome(string? cause)
        => string.Equals(cause, KeyReplacementNeedsApprovalCause, StringComparison.Ordinal);

    /// <summary>The typed error code of a structured server error body drives retry routing, never
    /// message text.</summary>
    private static async Task<string?> ReadErrorCodeAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // A body that is not valid JSON throws JsonException and yields null, so the caller
            // falls back to the proof-http status cause.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // The code is read only from a top-level string "error" property; arrays, numbers or
            // other shapes give null.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String
                    ? error.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Builds a ProofFactory that obtains the device key ONLY inside the signing callback
    /// and disposes the DeviceKeyPair immediately after computing the proof, so the plaintext
    /// private key never outlives a single call. The factory receives the normalized origin; it is
    /// never recomputed here, and the key is never cached across calls.</summary>
    public static ProofFactory FromKeyPair(Func<DeviceKeyPair?> keyPair)
        => (origin, deviceId, serverPublicKey, challengeId, purpose) =>
        {
            // The pair is disposed when this lambda returns, including when Compute throws, and a
            // null from keyPair is tolerated by using.
            using var pair = keyPair();
            return pair == null ? null : DeviceKeyPossessionProof.Compute(pair, serverPublicKey, origin, deviceId, challengeId, purpose);
        };

    private static (string? Proof, string? Cause) SafeCompute(ProofFactory? factory, string serverUrl, string deviceId, Challenge challenge, string purpose)
    {
        try
        {
            // The origin is normalized once here, so the proof is bound to the same origin string
            // whatever form of serverUrl the caller passed. A null factory throws here and is
            // reported as compute-failed.
            return (factory!(DeviceKeyPossessionProof.NormalizeOrigin(serverUrl), deviceId, challenge.ServerPublicKey, challenge.ChallengeId, purpose), null);
        }
        catch (Exception ex)
        {
            DiagLog.Warn("AUTH", $"device key proof unavailable type={ex.GetType().Name}");
            return (null, "compute-failed");
        }
    }

    /// <summary>Reads whether a response body asks for a custody proof: true ⇔
    /// {"custodyProofRequired":true}. Absent/false/unparseable ⇒ false.</summary>
    public static async Task<bool> ReadCustodyProofRequiredAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // An empty or malformed body throws JsonException and reads as false, so the caller
            // sees no proof demand.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("custodyProofRequired", out var required)
                && required.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private sealed record ChallengeDto(string ChallengeId, string ServerPublicKey);
}

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Crypto;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The remote steps of a macOS device-key replacement that another of the account's devices
/// approves. The new Mac publishes its candidate device key (<c>POST /me/device-e2e-key</c>); an
/// approving device sees it among the account-key grant targets and seals the account key to it
/// (<c>PUT /me/account-key-envelopes</c>); the new Mac reads that envelope
/// (<c>GET /me/account-key-envelope</c>), shows the grant code for comparison, and only after the
/// user confirmed the code records the grant and prepares the successor custody generation whose
/// device key pair is the candidate. A session whose refresh token ran out is renewed by e-mail
/// sign-in (<c>/auth/email/start</c>, <c>/auth/email/verify</c>). Every step runs on macOS only.
/// </summary>
internal static partial class MacOwnKeyReplacement
{
    private static readonly JsonSerializerOptions WireJson = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(25);

    /// <summary>
    /// Starts a replacement for <paramref name="binding"/>: a fresh candidate key pair and the
    /// custody fence it starts from, stored as the one pending record (phase "requested"). An
    /// existing pending record is returned as it is; a profile without a custody fence refuses,
    /// because only a fenced generation can be replaced.
    /// </summary>
    internal static MacOwnKeyReplacementRecord Begin(ProfileEpochGuard.ProfileEpochLease lease, MacOwnKeyBinding binding)
    {
        RequireMac();
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(binding);
        if (!binding.IsValid) throw new InvalidDataException("The device-key replacement binding is invalid.");
        var existing = Read(lease);
        if (existing.State == SecureStoreState.Found && existing.Value!.Phase != "completed")
        {
            if (existing.Value.Binding != binding)
                throw new InvalidDataException("Another device-key replacement is pending for this profile.");
            return existing.Value;
        }
        if (existing.State is not (SecureStoreState.Found or SecureStoreState.NotFound))
            throw new IOException("The device-key replacement record is " + existing.State + ".");
        var fence = lease.ReadFence();
        if (fence.State != "present")
            throw new InvalidDataException("Device-key replacement needs an activated custody generation.");
        using var candidate = DeviceKeyPair.Generate();
        var record = new MacOwnKeyReplacementRecord(
            Guid.NewGuid(), "requested", binding,
            candidate.ExportPublicKeyBase64(), candidate.ExportPrivateKeyBase64(),
            "", fence, null);
        Store(lease, record);
        return record;
    }

    /// <summary>
    /// One poll of the remote request: the candidate key is (re)published for this device, then the
    /// account-key envelope is read. No envelope, or one still sealed to another key, is
    /// "awaiting" with the devices that can approve; an envelope the candidate opens is
    /// "comparison-required" with its grant code; a device the relay no longer lists is
    /// "retry-request". A record whose grant is already imported is "ready-to-activate" without a
    /// request.
    /// </summary>
    internal static async Task<MacReplacementProgress> ResumeRemoteRequestAsync(
        string profile, Guid operationId, CancellationToken cancellationToken)
    {
        RequireMac();
        var record = await ReadRecordAsync(profile, operationId, cancellationToken);
        var pairing = PairingFingerprint.TryFromPublicKeyBase64(record.CandidatePublicKey) ?? "";
        if (record.Phase is "grant-imported" or "generation-prepared")
            return new MacReplacementProgress("ready-to-activate", pairing);
        var session = await ReadUsableSessionAsync(profile, record.Binding, cancellationToken);
        using var http = CreateClient(session.AccessToken);
        var origin = record.Binding.RequestOrigin;

        using (var published = await http.PostAsJsonAsync(origin + "/me/device-e2e-key", new
               {
                   e2ePublicKey = record.CandidatePublicKey,
                   clipboardE2eSupported = true,
                   e2eSupported = true
               }, cancellationToken))
        {
            // The relay no longer lists this device for the session: a new request is needed.
            if (published.StatusCode == HttpStatusCode.NotFound)
                return new MacReplacementProgress("retry-request", pairing);
            RequireSuccess(published);
        }

        var envelope = await ReadEnvelopeAsync(http, origin, cancellationToken);
        var grantCode = envelope is null ? null : OpenGrant(record, envelope).GrantCode;
        if (grantCode is not null)
            return new MacReplacementProgress("comparison-required", pairing, grantCode);
        return new MacReplacementProgress("awaiting", pairing, null,
            await ReadSourceCandidatesAsync(http, origin, record.Binding.DeviceId, cancellationToken));
    }

    /// <summary>
    /// Records the grant the user compared: the envelope is read again, must open with the
    /// candidate key and must show exactly <paramref name="comparedGrantCode"/>; only then the
    /// record moves to "grant-imported" with the digest of that envelope as its grant proof.
    /// </summary>
    internal static async Task<MacReplacementProgress> ImportConfirmedGrantAsync(
        string profile, Guid operationId, string comparedGrantCode, CancellationToken cancellationToken)
    {
        RequireMac();
        ArgumentException.ThrowIfNullOrWhiteSpace(comparedGrantCode);
        var record = await ReadRecordAsync(profile, operationId, cancellationToken);
        var pairing = PairingFingerprint.TryFromPublicKeyBase64(record.CandidatePublicKey) ?? "";
        if (record.Phase is "grant-imported" or "generation-prepared")
            return new MacReplacementProgress("grant-imported", pairing);
        var session = await ReadUsableSessionAsync(profile, record.Binding, cancellationToken);
        using var http = CreateClient(session.AccessToken);
        var envelope = await ReadEnvelopeAsync(http, record.Binding.RequestOrigin, cancellationToken)
            ?? throw new InvalidDataException("The approved grant is no longer served.");
        var (grantCode, proof) = OpenGrant(record, envelope);
        // The compared code is checked in constant time; a different grant is never recorded.
        if (grantCode is null || !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(grantCode), Encoding.UTF8.GetBytes(comparedGrantCode.Trim())))
            throw new InvalidDataException("The served grant differs from the compared one.");
        using (var lease = await ProfileEpochGuard.AcquireAsync(profile, cancellationToken))
        {
            var current = ReadRequiredRecovery(lease, operationId);
            if (current != record) throw new InvalidDataException("The device-key replacement changed meanwhile.");
            Store(lease, record with { Phase = "grant-imported", GrantProofSha256 = proof! });
        }
        return new MacReplacementProgress("grant-imported", pairing);
    }

    /// <summary>
    /// Stages the successor custody generation of an imported grant: the active generation is
    /// captured on behalf of this replacement, rebound to a new generation, and its device key
    /// pair becomes the candidate with the approved-replacement proof and the grant digest as
    /// evidence. The record then names that generation ("generation-prepared").
    /// </summary>
    internal static async Task<MacOwnKeyPreparedGeneration> PrepareActivationAsync(
        string profile, Guid operationId, CancellationToken cancellationToken)
    {
        RequireMac();
        using var lease = await ProfileEpochGuard.AcquireAsync(profile, cancellationToken);
        var record = ReadRequiredRecovery(lease, operationId);
        if (record.Phase is not ("grant-imported" or "generation-prepared") || record.GrantProofSha256.Length != 64)
            throw new InvalidDataException("The device-key replacement has no imported grant.");
        // A staging left by a process that is gone is aborted first; a live one keeps blocking.
        MacOwnKeyCustody.AbortOrphanedPreparation(lease);
        var deviceId = record.Binding.DeviceId;
        var (current, _) = MacOwnKeyCustody.CaptureActiveGeneration(lease, deviceId, replacementOwner: record);
        var successor = MacOwnKeyCustody.PrepareVerifiedRebind(current, record.Binding, record.GrantProofSha256);
        var deviceSlots = new Dictionary<string, MacOwnKeySlot>(StringComparer.Ordinal)
        {
            [FolderKeyStore.DeviceKeyPairName] = new MacOwnKeySlot(
                record.CandidatePrivateKey,
                "approved-device-replacement",
                MacOwnKeyActivation.Digest(deviceId),
                MacOwnKeyActivation.Digest(JsonSerializer.Serialize(new[] { "approved-device-replacement", record.OperationId.ToString("D"), MacOwnKeyActivation.Digest(record.CandidatePrivateKey) })),
                record.GrantProofSha256)
        };
        var retired = successor.RetiredSourceDigests.ToList();
        if (current.DeviceSlots.TryGetValue(FolderKeyStore.DeviceKeyPairName, out var replaced) && !retired.Contains(replaced.SourceDigest, StringComparer.Ordinal))
            retired.Add(replaced.SourceDigest);
        successor = successor with { DeviceSlots = deviceSlots, RetiredSourceDigests = retired };
        var prepared = MacOwnKeyCustody.StageGeneration(lease, deviceId, successor, cancellationToken);
        // The record is read again under the same lease before it names the staged generation.
        if (ReadRequiredRecovery(lease, operationId) != record)
            throw new InvalidDataException("The device-key replacement changed meanwhile.");
        Store(lease, record with { Phase = "generation-prepared", DestinationGeneration = prepared.Journal.Generation });
        return prepared;
    }

    /// <summary>
    /// Sends a sign-in code to the account's e-mail address, the one the stored session was issued
    /// for, and records that a code was requested. Returns the address the code went to.
    /// </summary>
    internal static async Task<string> StartRecoveryEmailAsync(
        string profile, Guid operationId, CancellationToken cancellationToken)
    {
        RequireMac();
        var record = await ReadRecordAsync(profile, operationId, cancellationToken);
        var email = ReadSession(profile)?.Email?.Trim();
        if (string.IsNullOrWhiteSpace(email))
            throw new InvalidDataException("The account e-mail address is unknown on this Mac.");
        var client = new EmailAuthClient(record.Binding.ServerUrl);
        var (outcome, _, _) = await client.StartAsync(email, RequestTimeout, cancellationToken);
        if (outcome != EmailAuthOutcome.Ok)
            throw new HttpRequestException("The sign-in code was not sent (" + outcome + ").", null,
                client.LastFailureStatus is { } status ? (HttpStatusCode?)status : null);
        await UpdateCredentialAsync(profile, record, "requested", cancellationToken);
        return email;
    }

    /// <summary>
    /// Signs the account in again with the e-mailed code for this device and its candidate key.
    /// The credential is "submitted" while the relay's answer is owed; an answer for another
    /// account or device is refused; the new session is written to the profile and the credential
    /// becomes "verified".
    /// </summary>
    internal static async Task VerifyRecoveryEmailAsync(
        string profile, Guid operationId, string code, string consentText, CancellationToken cancellationToken)
    {
        RequireMac();
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        // The sign-in happens only under the consent text the user saw and accepted.
        ArgumentException.ThrowIfNullOrWhiteSpace(consentText);
        var record = await ReadRecordAsync(profile, operationId, cancellationToken);
        if (record.Credential?.Phase is not ("requested" or "submitted"))
            throw new InvalidDataException("No sign-in code was requested for this replacement.");
        var email = ReadSession(profile)?.Email?.Trim();
        if (string.IsNullOrWhiteSpace(email))
            throw new InvalidDataException("The account e-mail address is unknown on this Mac.");
        record = await UpdateCredentialAsync(profile, record, "submitted", cancellationToken);
        var binding = record.Binding;
        var client = new EmailAuthClient(binding.ServerUrl);
        var (outcome, verified) = await client.VerifyAsync(
            email, code.Trim(),
            new EmailVerifyDeviceInfo(binding.DeviceId, Environment.MachineName, VellaTor.Launcher.Cross.Helpers.LauncherHelpers.GetPlatformToken(), record.CandidatePublicKey),
            RequestTimeout, cancellationToken);
        if (outcome != EmailAuthOutcome.Ok || verified is null)
            throw new HttpRequestException("The sign-in code was refused (" + outcome + ").", null,
                client.LastFailureStatus is { } status ? (HttpStatusCode?)status : null);
        if (verified.UserId != binding.AccountId
            || (!string.IsNullOrEmpty(verified.DeviceId) && verified.DeviceId != binding.DeviceId))
            throw new InvalidDataException("The sign-in answered for another account or device.");
        var session = new AgentAuthSessionFile(
            verified.AccessToken, verified.AccessTokenExpiresAtUtc,
            verified.RefreshToken, verified.RefreshTokenExpiresAtUtc,
            binding.DeviceId, binding.AccountId, binding.ServerUrl) { Email = verified.Email ?? email };
        WriteSession(profile, session);
        await UpdateCredentialAsync(profile, record, "verified", cancellationToken);
    }

    private static void RequireMac()
    {
        if (!OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException("Device-key replacement runs on macOS only.");
    }

    private static void Store(ProfileEpochGuard.ProfileEpochLease lease, MacOwnKeyReplacementRecord record)
    {
        var files = MacOwnKeyCustodyFiles.Open(Path.Combine(lease.ProfileRoot, MacOwnKeyCustody.DirectoryName), prepare: true, logDiagnostics: true)
            ?? throw new IOException("The custody control directory is unavailable.");
        var text = JsonSerializer.Serialize(record);
        if (!files.Write(RecordSlot, text) || files.Read(RecordSlot).Value != text)
            throw new IOException("The device-key replacement record could not be made durable.");
        lease.FlushProfileDirectory();
    }

    private static async Task<MacOwnKeyReplacementRecord> ReadRecordAsync(
        string profile, Guid operationId, CancellationToken cancellationToken)
    {
        using var lease = await ProfileEpochGuard.AcquireAsync(profile, cancellationToken);
        return ReadRequiredRecovery(lease, operationId);
    }

    private static async Task<MacOwnKeyReplacementRecord> UpdateCredentialAsync(
        string profile, MacOwnKeyReplacementRecord record, string phase, CancellationToken cancellationToken)
    {
        using var lease = await ProfileEpochGuard.AcquireAsync(profile, cancellationToken);
        var current = ReadRequiredRecovery(lease, record.OperationId);
        if (current.Phase != record.Phase || current.CandidatePublicKey != record.CandidatePublicKey)
            throw new InvalidDataException("The device-key replacement changed meanwhile.");
        var updated = current with { Credential = new MacOwnKeyReplacementCredential(phase) };
        Store(lease, updated);
        return updated;
    }

    private static AgentAuthSessionFile? ReadSession(string profile)
    {
        var path = Path.Combine(profile, "account-session.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<AgentAuthSessionFile>(ReadMetadataText(path)) : null;
    }

    private static void WriteSession(string profile, AgentAuthSessionFile session)
    {
        var files = MacOwnKeyCustodyFiles.Open(profile, logDiagnostics: true)
            ?? throw new IOException("The profile directory is unavailable.");
        if (!files.WriteReplacementSession(JsonSerializer.Serialize(session)))
            throw new IOException("The account session could not be written.");
    }

    /// <summary>
    /// The stored session of exactly this account and device. An expired access token is renewed
    /// at <c>/auth/refresh</c>; a session whose refresh token ran out needs the e-mail sign-in.
    /// </summary>
    private static async Task<AgentAuthSessionFile> ReadUsableSessionAsync(
        string profile, MacOwnKeyBinding binding, CancellationToken cancellationToken)
    {
        var session = ReadSession(profile) ?? throw new UnauthorizedAccessException("No account session is stored.");
        if (session.OwnerUserId?.Trim() != binding.AccountId || session.DeviceId?.Trim() != binding.DeviceId)
            throw new InvalidDataException("The account session belongs to another account or device.");
        var now = DateTimeOffset.UtcNow;
        if (session.RefreshTokenExpiresAtUtc <= now || string.IsNullOrWhiteSpace(session.RefreshToken))
            throw new UnauthorizedAccessException("The account session has expired.");
        if (!string.IsNullOrWhiteSpace(session.AccessToken) && session.AccessTokenExpiresAtUtc > now.AddMinutes(1))
            return session;
        using var http = CreateClient(null);
        using var response = await http.PostAsJsonAsync(binding.RequestOrigin + "/auth/refresh",
            new { deviceId = binding.DeviceId, refreshToken = session.RefreshToken }, cancellationToken);
        RequireSuccess(response);
        var payload = await response.Content.ReadFromJsonAsync<RefreshAnswer>(WireJson, cancellationToken);
        if (payload is null || string.IsNullOrWhiteSpace(payload.AccessToken)
            || !DateTimeOffset.TryParse(payload.AccessTokenExpiresAtUtc, out var accessExpires)
            || !DateTimeOffset.TryParse(payload.RefreshTokenExpiresAtUtc, out var refreshExpires))
            throw new InvalidDataException("The session refresh answer is malformed.");
        var refreshed = session with
        {
            AccessToken = payload.AccessToken,
            AccessTokenExpiresAtUtc = accessExpires,
            RefreshToken = payload.RefreshToken ?? session.RefreshToken,
            RefreshTokenExpiresAtUtc = refreshExpires
        };
        WriteSession(profile, refreshed);
        return refreshed;
    }

    private static HttpClient CreateClient(string? accessToken)
    {
        var http = EmailAuthClient.CreateStrictRelayClient();
        http.Timeout = RequestTimeout;
        if (!string.IsNullOrWhiteSpace(accessToken))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return http;
    }

    private static void RequireSuccess(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException("The relay refused the request.", null, response.StatusCode);
    }

    /// <summary>The account-key envelope the relay serves this device at the current version; null for none (204).</summary>
    private static async Task<GrantEnvelope?> ReadEnvelopeAsync(HttpClient http, string origin, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync(origin + "/me/account-key-envelope", cancellationToken);
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        RequireSuccess(response);
        var envelope = await response.Content.ReadFromJsonAsync<GrantEnvelope>(WireJson, cancellationToken);
        if (envelope is null || envelope.Version < 0 || string.IsNullOrWhiteSpace(envelope.EphemeralPublicKey)
            || string.IsNullOrWhiteSpace(envelope.Ciphertext) || string.IsNullOrWhiteSpace(envelope.Nonce))
            throw new InvalidDataException("The account-key envelope is malformed.");
        return envelope;
    }

    /// <summary>
    /// Opens the envelope with the candidate key. One sealed to another key gives no code. The
    /// grant code is the pairing code of the envelope's ephemeral key, the key only the approving
    /// device chose; the proof is the digest of the whole served envelope.
    /// </summary>
    private static (string? GrantCode, string? Proof) OpenGrant(MacOwnKeyReplacementRecord record, GrantEnvelope envelope)
    {
        using var candidate = DeviceKeyPair.FromPrivateKeyBase64(record.CandidatePrivateKey);
        if (candidate.ExportPublicKeyBase64() != record.CandidatePublicKey)
            throw new InvalidDataException("The candidate key pair is inconsistent.");
        try
        {
            _ = AccountKeyEnvelope.Unwrap(
                new AccountKeyEnvelope.Sealed(envelope.EphemeralPublicKey!, envelope.Ciphertext!, envelope.Nonce!),
                candidate, record.Binding.AccountId, envelope.Version, record.Binding.DeviceId);
        }
        catch (CryptographicException)
        {
            return (null, null);
        }
        return (PairingFingerprint.TryFromPublicKeyBase64(envelope.EphemeralPublicKey),
            MacOwnKeyActivation.Digest(JsonSerializer.Serialize(envelope, WireJson)));
    }

    private static async Task<IReadOnlyList<OwnDeviceKeySourceCandidate>> ReadSourceCandidatesAsync(
        HttpClient http, string origin, string deviceId, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync(origin + "/me/devices", cancellationToken);
        RequireSuccess(response);
        var roster = await response.Content.ReadFromJsonAsync<AccountDevicesResponse>(WireJson, cancellationToken);
        return MainWindow.BuildOwnDeviceKeySourceCandidates(
            roster?.Devices ?? Array.Empty<AccountDeviceInfo>(), deviceId, DateTimeOffset.UtcNow);
    }

    private sealed record GrantEnvelope(
        int Version,
        string? EphemeralPublicKey,
        string? Ciphertext,
        string? Nonce,
        string? EnvelopeFingerprint,
        string? RecipientPublicKeyFingerprint,
        long RecipientPublicKeyRevision);

    private sealed record RefreshAnswer(
        [property: JsonPropertyName("accessToken")] string? AccessToken,
        [property: JsonPropertyName("accessTokenExpiresAtUtc")] string? AccessTokenExpiresAtUtc,
        [property: JsonPropertyName("refreshToken")] string? RefreshToken,
        [property: JsonPropertyName("refreshTokenExpiresAtUtc")] string? RefreshTokenExpiresAtUtc);
}

/*
 * Checks that the profile's stored account session, launcher settings and captured keychain
 * snapshot all belong to one account and device before custody state is built. Both entry points
 * first check the profile's session, settings and owner files against the MacOwnKeyBinding. They
 * then ask the server's /me/devices endpoint whether the device is live and whether its public key
 * matches the local private key. ValidateAsync then sorts captured credentials into verified
 * slots, which need server-backed proof, or into quarantine. ProveContentAsync handles account and
 * folder keys, and a RetryProofContext handles share-link keys. The profile files are read once at
 * the start and compared again at the end, so any change made while the network calls run aborts
 * the result.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Crypto; using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

internal static class MacOwnKeyOwnership {
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching for the session, settings
    /// and server JSON read here.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Proves that privateDeviceKey belongs to the device named by the new account session. It then
    /// returns a digest tying together the partition, the server-confirmed public key and the exact
    /// session and settings text. Any mismatch throws InvalidDataException, and a non-success
    /// /me/devices reply throws HttpRequestException from EnsureSuccessStatusCode.
    /// </summary>
    internal static async Task<string> VerifyRebindAsync(MacOwnKeyBinding binding,
        string privateDeviceKey, string profile, CancellationToken cancellationToken,
        HttpMessageHandler? handler = null) {
        // The raw text is kept so it can be compared again after the network call and hashed into
        // the result.
        var sessionText = ReadBounded(Path.Combine(profile, "account-session.json"));
        var settingsText = ReadBounded(Path.Combine(profile, "launcher-settings.json"));
        var session = JsonSerializer.Deserialize<AgentAuthSessionFile>(sessionText, Web);
        var settings = JsonSerializer.Deserialize<LauncherSettings>(settingsText, Web);
        // The session and settings must name the binding's account and device. The token must stay
        // valid for more than 20 more seconds. The settings URL, trimmed of whitespace and
        // trailing slashes, must equal binding.ServerUrl exactly. A deliberate sign-out blocks the
        // rebind, and the separate owner file must name the same account.
        if (!binding.IsValid || session is null || settings is null || session.OwnerUserId != binding.AccountId || session.DeviceId != binding.DeviceId || !binding.AllowsRequestOrigin(session.ServerUrl) || session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddSeconds(20) || string.IsNullOrWhiteSpace(session.AccessToken) || settings.UserId != binding.AccountId || settings.DeviceId != binding.DeviceId || settings.ServerUrl?.Trim().TrimEnd('/') != binding.ServerUrl || settings.SignedOutDeliberately || ReadBounded(Path.Combine(profile, "account-session.json.owner")).Trim() != binding.AccountId)
            throw new InvalidDataException("The new account/session binding is not verified.");
        using var privateKey = DeviceKeyPair.FromPrivateKeyBase64(privateDeviceKey);
        // Redirects are off, so the bearer token and device header go only to the resolved API
        // host. A supplied handler replaces the default one, and the client disposes it.
        using var http = new HttpClient(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", session.AccessToken);
        http.DefaultRequestHeaders.Add("X-Device-Id", binding.DeviceId);
        // The API base comes from the binding's server URL, so requests go to the bound server.
        var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(binding.ServerUrl);
        using var response = await http.GetAsync(apiBase + "/me/devices", cancellationToken);
        response.EnsureSuccessStatusCode();
        var devices = await response.Content.ReadFromJsonAsync<AccountDevicesResponse>(Web, cancellationToken);
        // SingleOrDefault throws if the server lists the device id twice, so a duplicate entry
        // fails instead of one being picked.
        var device = devices?.Devices.SingleOrDefault(item => item.DeviceId == binding.DeviceId);
        // Comparing with the public key derived from privateDeviceKey proves the caller holds the
        // private half of the key the server has on record.
        if (devices?.UserId != binding.AccountId || device is null || device.IsRevoked || device.E2ePublicKey != privateKey.ExportPublicKeyBase64())
            throw new InvalidDataException("The new principal does not own this device identity.");
        // Any edit to either file during the round trip makes the earlier checks stale, so the
        // call fails.
        if (ReadBounded(Path.Combine(profile, "account-session.json")) != sessionText || ReadBounded(Path.Combine(profile, "launcher-settings.json")) != settingsText)
            throw new InvalidDataException("The rebind context changed during verification.");
        // The session and settings text is hashed, not the parsed objects, so even a
        // formatting-only change to either file gives a different result.
        return MacOwnKeyActivation.Digest(JsonSerializer.Serialize(new[] { binding.PartitionId, device.E2ePublicKey, MacOwnKeyActivation.Digest(sessionText), MacOwnKeyActivation.Digest(settingsText) }));
    }
    /// <summary>
    /// Returns true only when a fresh ValidateAsync run yields the ApprovalSha256 the caller
    /// expects. A validation failure propagates as an exception rather than returning false.
    /// </summary>
    internal static async Task<bool> VerifyLiveBindingAsync(MacOwnKeyBinding binding,
        MacOwnKeyCapturedSnapshot snapshot, string profile, string? bootstrapValueSha256,
        string expectedApproval, CancellationToken cancellationToken)
        => (await ValidateAsync(binding, snapshot, profile, bootstrapValueSha256,
            cancellationToken)).ApprovalSha256 == expectedApproval;
    /// <summary>
    /// Builds the custody inventory for the bound account from a captured snapshot. When
    /// bootstrapValueSha256 is set, it names the one api-token value the caller approved. When it
    /// is null, no api-token slot is ever verified.
    /// </summary>
    internal static async Task<MacCustodyOwnedInventory> ValidateAsync(MacOwnKeyBinding binding,
        MacOwnKeyCapturedSnapshot snapshot, string profile,
        string? bootstrapValueSha256, CancellationToken cancellationToken,
        HttpMessageHandler? handler = null)
    {
        // Binding validity is checked before any file is read.
        if (!binding.IsValid) throw new InvalidDataException("An authenticated custody owner is required.");
        var sessionText = ReadBounded(Path.Combine(profile, "account-session.json"));
        var session = JsonSerializer.Deserialize<AgentAuthSessionFile>(sessionText, Web);
        var settingsText = ReadBounded(Path.Combine(profile, "launcher-settings.json"));
        var settings = JsonSerializer.Deserialize<LauncherSettings>(settingsText, Web);
        // These are the same checks as the rebind path: matching account and device in session,
        // settings and owner file, a token valid for more than 20 more seconds, an allowed session
        // origin, a normalised settings URL and no deliberate sign-out.
        if (session is null || settings is null || session.OwnerUserId != binding.AccountId ||
            session.DeviceId != binding.DeviceId
            || session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddSeconds(20) ||
            string.IsNullOrWhiteSpace(session.AccessToken) || !binding.AllowsRequestOrigin(session.ServerUrl) ||
            settings.UserId != binding.AccountId ||
            settings.DeviceId != binding.DeviceId ||
            settings.ServerUrl?.Trim().TrimEnd('/') != binding.ServerUrl || settings.SignedOutDeliberately ||
            ReadBounded(Path.Combine(profile, "account-session.json.owner")).Trim() != binding.AccountId)
            throw new InvalidDataException("The approved account session is unavailable or expired.");
        using var http = new HttpClient(handler ?? new SocketsHttpHandler()
        { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", session.AccessToken);
        http.DefaultRequestHeaders.Add("X-Device-Id", binding.DeviceId);
        var server = RelayEndpointResolver.ResolveApiBaseUrl(binding.ServerUrl);
        using var devicesResponse = await http.GetAsync(server + "/me/devices", cancellationToken);
        // Unlike the rebind path, a failed device lookup becomes InvalidDataException rather than
        // HttpRequestException.
        if (!devicesResponse.IsSuccessStatusCode)
            throw new InvalidDataException("The account or device authorization is no longer valid.");
        var devices = await devicesResponse.Content.ReadFromJsonAsync<AccountDevicesResponse>(Web, cancellationToken);
        var device = devices?.Devices.SingleOrDefault(item => item.DeviceId == binding.DeviceId);
        // Only a non-empty key is required here. The match with the stored private key is checked
        // once the snapshot's device key is known.
        if (devices?.UserId != binding.AccountId || device is null || device.IsRevoked || string.IsNullOrWhiteSpace(device.E2ePublicKey))
            throw new InvalidDataException("The live device binding is unavailable.");

        // Snapshot items are grouped by exact name. Each group keeps every captured copy, so
        // conflicting copies can be detected.
        var groups = snapshot.Items.GroupBy(item => item.Name,
            StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        // The binding id is the digest of the device id for the device key and the partition id
        // for every other slot. The source digest covers every captured item with that exact name,
        // and only a digest of the evidence is kept.
        MacOwnKeySlot Slot(string name, string value, string proof, string evidence)
            => new(value, proof,
                name == "device-e2e-keypair" ? MacOwnKeyActivation.Digest(binding.DeviceId) : binding.PartitionId,
                SourceDigest(groups[name]), MacOwnKeyActivation.Digest(evidence));
        // The device key must be present, and every captured copy must hold the same value.
        // Differing copies throw rather than letting one win.
        if (!groups.TryGetValue("device-e2e-keypair", out var deviceKeys) ||
            deviceKeys.Select(item => item.Value).Distinct(StringComparer.Ordinal).Count() != 1)
            throw new InvalidDataException("The existing device identity is unavailable or conflicts.");
        using var privateKey = DeviceKeyPair.FromPrivateKeyBase64(deviceKeys[0].Value);
        using var ecdh = ECDiffieHellman.Create();
        // The derived public key is imported as SubjectPublicKeyInfo so its size and curve can be
        // inspected.
        ecdh.ImportSubjectPublicKeyInfo(Convert.FromBase64String(privateKey.ExportPublicKeyBase64()), out _);
        // The derived key must equal the server's record and must be a 256-bit key on NIST P-256.
        if (privateKey.ExportPublicKeyBase64() != device.E2ePublicKey || ecdh.KeySize != 256 ||
            ecdh.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
            throw new InvalidDataException("The stored private identity does not match the authenticated device.");

        // The approval digest binds the partition, snapshot digest, device key, a hash of the
        // access token, the token expiry in round-trip format and a hash of the settings text. A
        // token refresh or any settings edit therefore changes it.
        var approval = MacOwnKeyActivation.Digest(JsonSerializer.Serialize(new[] {
            binding.PartitionId, snapshot.SnapshotDigest, device.E2ePublicKey,
            MacOwnKeyActivation.Digest(session.AccessToken), session.AccessTokenExpiresAtUtc.ToString("O"),
            MacOwnKeyActivation.Digest(settingsText) }));
        // Account-scoped names have the form account-key.<account digest>.v<n>. For example,
        // digest d and version 2 give account-key.d.v2.
        var scopedPrefix = "account-key." + MacOwnKeyActivation.Digest(binding.AccountId) + ".v";
        // Selects names that canonicalise to some other name, plus scoped names with a
        // non-negative integer version. It then groups them by canonical name, so every spelling
        // of one account key lands together.
        var pairs = groups.Where(group => MacOwnKeyCustody.CanonicalAccountSlotName(group.Key, binding) != group.Key ||
                group.Key.StartsWith(scopedPrefix, StringComparison.Ordinal) &&
                int.TryParse(group.Key[scopedPrefix.Length..], out var scopedVersion) && scopedVersion >= 0)
            .GroupBy(group => MacOwnKeyCustody.CanonicalAccountSlotName(group.Key, binding),
                StringComparer.Ordinal);
        // All aliases of one canonical key must carry a single value across every copy. Differing
        // values throw for the whole run instead of being quarantined.
        foreach (var pair in pairs)
            if (pair.SelectMany(group => group.Value).Select(item => item.Value).Distinct(StringComparer.Ordinal).Count() > 1)
                throw new InvalidDataException("Captured account-key aliases conflict.");
        var verified = new Dictionary<string, MacOwnKeySlot>(StringComparer.Ordinal);
        var quarantine = new List<MacOwnKeyQuarantine>();
        // Created once per run, so its operation, byte and time budgets span every share-link
        // proof in the loop. Its constructor also loads the intent file.
        var retry = new RetryProofContext(profile, binding, cancellationToken);

        // Ordinal key order makes processing deterministic, including which alias writes the
        // canonical slot last.
        foreach (var group in groups.OrderBy(group => group.Key, StringComparer.Ordinal)) {
            var (name, items) = group;
            cancellationToken.ThrowIfCancellationRequested();
            // The device key was validated above and is added as its own slot after the loop.
            if (name == "device-e2e-keypair") continue;
            if (name == "api-token") {
                // Selects the copies whose value hashes to the approved digest. When several
                // match, the first is the one presented to the server.
                var current = items.Where(item => MacOwnKeyActivation.Digest(item.Value) == bootstrapValueSha256).ToArray();
                if (bootstrapValueSha256 is not null) {
                    if (current.Length == 0)
                        throw new InvalidDataException("The current bootstrap credential source changed.");
                    // The candidate token is sent alone, in X-Api-Token, to /folders. The bearer
                    // session token therefore cannot vouch for it, and only a success status
                    // counts as proof.
                    using var request = new HttpRequestMessage(HttpMethod.Get, server + "/folders");
                    request.Headers.Authorization = null;
                    request.Headers.Add("X-Api-Token", current[0].Value);
                    // This client always uses a fresh non-redirecting handler, whatever handler
                    // was passed to ValidateAsync.
                    using var bootstrapHttp = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
                    bootstrapHttp.DefaultRequestHeaders.Add("X-Device-Id", binding.DeviceId);
                    using var bootstrapResponse = await bootstrapHttp.SendAsync(request, cancellationToken);
                    if (!bootstrapResponse.IsSuccessStatusCode)
                        throw new InvalidDataException("The current bootstrap credential is not valid for this server.");
                    // The resolved server URL is the evidence, recording which server accepted the
                    // token.
                    verified.Add(name, Slot(name, current[0].Value, "verified-server-bootstrap", server));
                }
                // Values other than the approved one are quarantined rather than dropped.
                quarantine.AddRange(items
                    .Where(item => MacOwnKeyActivation.Digest(item.Value) != bootstrapValueSha256)
                    .Select(item => new MacOwnKeyQuarantine(item.Service, item.Name,
                        item.Value, item.SourceDigest)));
                continue;
            }
            // For any other name, conflicting copies are quarantined as a whole, and none of the
            // values is verified.
            if (items.Select(item => item.Value).Distinct(StringComparer.Ordinal).Count() != 1) {
                quarantine.AddRange(items.Select(item => new MacOwnKeyQuarantine(
                    item.Service, item.Name, item.Value, item.SourceDigest)));
                continue;
            }
            var value = items[0].Value;
            (string, string)? proof;
            // Share-link keys are proved through retry intents. Every other name goes to
            // ProveContentAsync, which recognises only account-key and folder-key names and
            // returns null for the rest.
            if (name.StartsWith("sharelink-e2e-v1-", StringComparison.Ordinal))
                proof = await retry.ProveAsync(http, server, name, value, cancellationToken);
            else
                proof = await ProveContentAsync(http, server, binding, privateKey, name, value, cancellationToken);
            // A missing proof means quarantine. Exceptions that ProveContentAsync rethrows, such
            // as HttpRequestException, abort the whole run instead.
            if (proof is null) { quarantine.AddRange(items.Select(item => new MacOwnKeyQuarantine(item.Service, item.Name, item.Value, item.SourceDigest))); continue; }
            var canonical = MacOwnKeyCustody.CanonicalAccountSlotName(name, binding);
            // The source digest is widened to every group sharing the canonical name, so the slot
            // covers all alias copies, not only the one proved.
            var slot = Slot(name, value, proof.Value.Item1, proof.Value.Item2) with {
                SourceDigest = SourceDigest(groups.Where(item => MacOwnKeyCustody.CanonicalAccountSlotName(item.Key, binding) == canonical)
                    .SelectMany(item => item.Value))
            };
            // An equal value simply lets the later alias replace the earlier slot under the
            // canonical name.
            if (verified.TryGetValue(canonical, out var existing) && existing.Value != value)
                throw new InvalidDataException("Verified account-key aliases conflict.");
            verified[canonical] = slot;
        }
        // Catches a snapshot with no api-token group at all, which the loop never visits.
        if (bootstrapValueSha256 is not null && !verified.ContainsKey("api-token"))
            throw new InvalidDataException("The approved current bootstrap credential is absent from the fresh source.");
        // All three profile files are compared with their first reading, so an owner change during
        // the network calls discards the result.
        if (MacOwnKeyOwnership.ReadBounded(Path.Combine(profile, "account-session.json")) !=
            sessionText || MacOwnKeyOwnership.ReadBounded(Path.Combine(profile,
                "launcher-settings.json")) != settingsText ||
            MacOwnKeyOwnership.ReadBounded(Path.Combine(profile, "account-session.json.owner")).Trim() != binding.AccountId)
            throw new InvalidDataException("The custody owner changed during verification.");
        // Throws if a share-link proof succeeded but the intent file has since changed or
        // disappeared.
        retry.ValidateUnchanged(cancellationToken);
        const int formatVersion = 1;
        var requestId = Guid.NewGuid().ToString("D");
        var recordId = Guid.NewGuid().ToString("D");
        var partition = binding.PartitionId;
        // The device key goes into the top-level slots. The partition holds only the verified
        // account credentials.
        var slots = new Dictionary<string, MacOwnKeySlot> {
            ["device-e2e-keypair"] = Slot("device-e2e-keypair", deviceKeys[0].Value,
                "preserved-device-identity", device.E2ePublicKey)
        };
        var partitions = new Dictionary<string, MacOwnKeyPartition> {
            [binding.PartitionId] = new(binding, Guid.NewGuid().ToString("D"), verified, false)
        };
        var state = new MacOwnKeyGenerationState(formatVersion, requestId, recordId,
            partition, slots, partitions, quarantine, [], [], "");
        // Only value hashes are listed, never raw values. Credentials are sorted by key and
        // quarantine by service then name, so an identical inventory always serialises
        // identically.
        var digestInput = JsonSerializer.Serialize(new {
            binding.PartitionId,
            Credentials = verified.OrderBy(slot => slot.Key, StringComparer.Ordinal)
                .Select(slot => new { slot.Key, ValueHash = MacOwnKeyActivation.Digest(slot.Value.Value), BindingId = slot.Value.BindingId, SourceDigest = slot.Value.SourceDigest, OwnershipProof = slot.Value.OwnershipProof, slot.Value.EvidenceDigest }),
            Quarantine = quarantine.OrderBy(item => item.Service, StringComparer.Ordinal)
                .ThenBy(item => item.Name, StringComparer.Ordinal)
                .Select(item => new { item.Service, item.Name, item.SourceDigest, ValueHash = MacOwnKeyActivation.Digest(item.Value) })
        });
        // Prefixing the approval ties the final digest to the session and settings state that the
        // approval covered.
        var digest = MacOwnKeyActivation.Digest(approval + "\n" + digestInput);
        cancellationToken.ThrowIfCancellationRequested();
        // Share-link lookup expiries and the session token are checked again at the end, because
        // proofs can take up to two minutes.
        retry.ValidateValidity();
        if (session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddSeconds(20))
            throw new InvalidDataException("The approved account session expired during verification.");
        // The credential count adds one for the device key slot.
        return new(state, digest, verified.Count + 1, quarantine.Count);
    }
    /// <summary>
    /// Returns a (proof kind, evidence) pair when the server's wrapped copy of a key, unwrapped
    /// with the device key pair, equals value. Null means unproved. Cancellation and
    /// HttpRequestException, including failures raised by EnsureSuccessStatusCode, propagate. Other
    /// failures, such as a missing JSON property, yield null.
    /// </summary>
    private static async Task<(string, string)?> ProveContentAsync(HttpClient http, string server,
        MacOwnKeyBinding binding, DeviceKeyPair pair, string name, string value, CancellationToken ct) {
        try {
            // Names ending in .claimed-account skip this branch and return null.
            if (name.StartsWith("account-key.", StringComparison.Ordinal) && !name.EndsWith(".claimed-account", StringComparison.Ordinal)) {
                var digest = MacOwnKeyActivation.Digest(binding.AccountId);
                // Scoped names use the account-digest prefix, and other names use account-key.v.
                // For example, account-key.v3 gives version 3, while account-key.vx, or a scope
                // digest for another account, returns null.
                var prefix = name.StartsWith("account-key." + digest + ".v", StringComparison.Ordinal)
                    ? "account-key." + digest + ".v" : "account-key.v";
                int envelopeVersion;
                if (!name.StartsWith(prefix, StringComparison.Ordinal) ||
                    !int.TryParse(name[prefix.Length..], out envelopeVersion) || envelopeVersion < 0)
                    return null;
                using var wrapped = await http.GetAsync(server + "/me/account-key-envelope?keyVersion=" + envelopeVersion, ct);
                // No content means the server holds no envelope for that version, so the key stays
                // unproved.
                if (wrapped.StatusCode == System.Net.HttpStatusCode.NoContent) return null;
                wrapped.EnsureSuccessStatusCode();
                var docText = await wrapped.Content.ReadAsStringAsync(ct);
                using var doc = JsonDocument.Parse(docText);
                var root = doc.RootElement;
                // An envelope for a version other than the one requested is not accepted.
                if (root.GetProperty("keyVersion").GetInt32() != envelopeVersion) return null;
                // Only an unwrapped key equal to value counts, and the raw envelope JSON becomes
                // the evidence.
                if (AccountKeyEnvelope.Unwrap(new AccountKeyEnvelope.Sealed(
                    root.GetProperty("ephemeralPublicKey").GetString()!,
                    root.GetProperty("ciphertext").GetString()!,
                    root.GetProperty("nonce").GetString()!), pair, binding.AccountId,
                    envelopeVersion, binding.DeviceId).ToBase64() == value)
                    return ("account-key-envelope", docText);
            } else if (name.StartsWith("folder-key.", StringComparison.Ordinal)) {
                // The folder id is the rest of the name after folder-key. and is escaped before it
                // goes into the URL.
                var folderId = name["folder-key.".Length..];
                using var members = await http.GetAsync(server + "/folders/" + Uri.EscapeDataString(folderId) + "/members", ct);
                // A failed member lookup leaves the key unproved rather than throwing.
                if (members.IsSuccessStatusCode) {
                    var roster = await members.Content.ReadFromJsonAsync<FolderMembersResponse>(Web, ct);
                    // The account must be a member whose status is not pending, removed or
                    // revoked. A null status passes this test.
                    if (roster is not null && roster.Members.Any(member => member.UserId == binding.AccountId && member.Status is not ("pending" or "removed" or "revoked"))) {
                        using var wrapped = await http.GetAsync(server + "/me/folder-key-envelope?folderId=" + Uri.EscapeDataString(folderId), ct);
                        if (wrapped.StatusCode != System.Net.HttpStatusCode.NoContent) {
                            wrapped.EnsureSuccessStatusCode();
                            var docText = await wrapped.Content.ReadAsStringAsync(ct);
                            using var doc = JsonDocument.Parse(docText);
                            var root = doc.RootElement;
                            // Envelopes without keyVersion are treated as version 1.
                            var version = root.TryGetProperty("keyVersion", out var versionElement) ? versionElement.GetInt32() : 1;
                            if (FolderKeyEnvelope.Unwrap(new FolderKeyEnvelope.Sealed(
                                root.GetProperty("ephemeralPublicKey").GetString()!,
                                root.GetProperty("ciphertext").GetString()!,
                                root.GetProperty("nonce").GetString()!), pair, folderId, version,
                                binding.DeviceId).ToBase64() == value)
                                return ("authenticated-folder-ciphertext", docText);
                        }
                    }
                }
            }
            return null;
        } catch (OperationCanceledException) {
            throw;
        } catch (HttpRequestException) {
            throw;
        } catch {
            return null;
        }
    }
    /// <summary>
    /// Holds the share-link retry intents read from the profile and meters proof work across one
    /// ValidateAsync run. The limits are eight lookups, 32 MiB of plaintext and two minutes from
    /// construction.
    /// </summary>
    private sealed class RetryProofContext {
        private const int MaximumOperations = 8;
        /// <summary>
        /// The 32 MiB total applies across all proofs, and each single file read is further capped
        /// at 8 MiB.
        /// </summary>
        private const long MaximumTotalPlainBytes = 33_554_432L;
        /// <summary>
        /// Caps one lookup reply at 64 KiB.
        /// </summary>
        private const int MaximumReplyBytes = 65536;
        /// <summary>
        /// Per-lookup deadline, shortened to whatever remains of the overall proof time.
        /// </summary>
        private static readonly TimeSpan MaximumLookupTime = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan MaximumProofTime = TimeSpan.FromMinutes(2);
        private readonly MacOwnKeyBinding _binding;
        private readonly string _metadataPath;
        /// <summary>
        /// Stays null when the file is absent, holds too many intents or has no intent list, which
        /// disables every proof.
        /// </summary>
        private readonly string? _metadataDigest;
        private int _operations;
        private long _plainBytes;
        /// <summary>
        /// Set once any proof succeeds, so ValidateUnchanged re-reads the file only when a proof
        /// depends on it.
        /// </summary>
        private bool _proved;
        /// <summary>
        /// The two-minute budget starts at construction, not at the first proof.
        /// </summary>
        private readonly long _started = System.Diagnostics.Stopwatch.GetTimestamp();
        /// <summary>
        /// Intents are keyed by the share-link key name they cover.
        /// </summary>
        private readonly Dictionary<string, ShareLinkRetryIntent> _intents = new(StringComparer.Ordinal);
        /// <summary>
        /// Lookup expiry of each successful proof, rechecked by ValidateValidity.
        /// </summary>
        private readonly List<DateTimeOffset> _proofExpiries = new();
        /// <summary>
        /// A missing file, more than 64 intents or any parse error leaves no usable intents instead
        /// of failing. Cancellation still propagates.
        /// </summary>
        internal RetryProofContext(string profile, MacOwnKeyBinding binding, CancellationToken cancellationToken) {
            _binding = binding;
            _metadataPath = Path.Combine(profile, "share-link-retry-intent.json");
            byte[]? buffer = null;
            try {
                var metadata = MacOwnKeyCustodyFiles.ReadOwnedSnapshot(_metadataPath, 1048576, cancellationToken);
                if (metadata.State != SecureStoreState.Found) return;
                buffer = metadata.Value;
                // Strict UTF-8 decoding throws on invalid bytes, and the catch turns that into an
                // empty intent set.
                var metadataText = new System.Text.UTF8Encoding(false, true).GetString(buffer);
                // StrictWeb rejects unknown members and case-mismatched names, so a file with
                // extra fields yields no intents.
                var document = JsonSerializer.Deserialize<IntentState>(MacOwnKeyCustody.Parse<JsonElement>(metadataText), StrictWeb);
                if (document?.Intents is null || document.Intents.Count > 64) return;
                // The digest is taken from the text as read, so ValidateUnchanged can compare
                // later readings against it.
                _metadataDigest = MacOwnKeyActivation.Digest(metadataText);
                // Intents that map to the same key name are all dropped rather than one being
                // chosen. Survivors must also pass ValidIntent.
                foreach (var group in document.Intents
                    .GroupBy(intent => ShareLinkRetryIntentStore.E2eKeyName(intent.AccountScope, intent.OperationId), StringComparer.Ordinal))
                    if (group.Count() == 1 && ValidIntent(group.Single(), binding))
                        _intents.Add(group.Key, group.Single());
            } catch (OperationCanceledException) { throw; } catch { _intents.Clear(); }
            finally { if (buffer is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer); }
        }
        /// <summary>
        /// An intent must be complete and scoped to this account and server. It must point at a
        /// fully qualified file path and last 1 to 8760 hours. Its operation id must be a lowercase
        /// 32-digit GUID, since the round trip rejects hyphenated or uppercase forms. Its content
        /// hash must be 64 hex characters.
        /// </summary>
        private static bool ValidIntent(ShareLinkRetryIntent intent, MacOwnKeyBinding binding)
            => intent is not null && intent.IsComplete && intent.AccountScope == binding.AccountId &&
                intent.ServerUrl?.TrimEnd('/') == binding.ServerUrl && Path.IsPathFullyQualified(intent.FilePath ?? "") &&
                intent.ExpiresInHours is >= 1 and <= 8760 && Guid.TryParseExact(intent.OperationId, "N", out var guid) &&
                intent.OperationId == guid.ToString("N") && intent.ContentHash.Length == 64 &&
                intent.ContentHash.All(Uri.IsHexDigit);

        /// <summary>
        /// Proves a share-link key by re-encrypting the intent's local file and matching the
        /// server's reported wire size and hash. Returns null on any mismatch or exhausted budget.
        /// </summary>
        internal async Task<(string, string)?> ProveAsync(HttpClient http, string server,
            string name, string value, CancellationToken cancellationToken) {
            // No metadata digest, no intent for this name, eight lookups already spent or a
            // used-up byte budget each mean no proof.
            if (_metadataDigest is null || !_intents.TryGetValue(name, out var intent)
                || _operations >= 8 || _plainBytes >= MaximumTotalPlainBytes) return null;
            cancellationToken.ThrowIfCancellationRequested();
            // For example, after 1 minute 50 seconds only 10 seconds remain, so this lookup gets a
            // 10-second deadline instead of 20.
            var remaining = MaximumProofTime - System.Diagnostics.Stopwatch.GetElapsedTime(_started);
            if (remaining <= TimeSpan.Zero) return null;
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(remaining < MaximumLookupTime ? remaining : MaximumLookupTime);
            var proofToken = deadline.Token;
            byte[]? packed = null, plaintext = null;
            try {
            packed = Convert.FromBase64String(value);
            // The key must decode to exactly 40 bytes. It is passed on as its first 32 bytes and
            // its last 8.
            if (packed.Length != 40) return null;
            // The count rises before the request, so failed or timed-out lookups still use up one
            // of the eight operations.
            _operations++;
            // Headers-only completion lets ReadReplyAsync enforce its size cap while the body
            // streams.
            using var response = await http.GetAsync(server + "/share-links/lookup?operationId=" +
                Uri.EscapeDataString(intent.OperationId) + "&route=chunked&includePublicToken=false", HttpCompletionOption.ResponseHeadersRead, proofToken);
            if (!response.IsSuccessStatusCode) return null;
            var reply = await ReadReplyAsync(response.Content, proofToken);
            var root = MacOwnKeyCustody.Parse<JsonElement>(reply);
            string? Field(string field) => root.TryGetProperty(field, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;
            // The reply must report this operation on the chunked route with status link-ready and
            // the encrypted-file name. It also needs an activity id, encryption version 1, a
            // positive size and an expiry still in the future.
            if (Field("operationId") != intent.OperationId || Field("route") != "chunked" || Field("status") != "link-ready" ||
                Field("originalFileName") != "encrypted-file" || string.IsNullOrWhiteSpace(Field("activityId")) ||
                !root.TryGetProperty("encryptionVersion", out var version) || !version.TryGetInt32(out var versionNumber) || versionNumber != 1 ||
                !root.TryGetProperty("sizeBytes", out var sizeElement) || !sizeElement.TryGetInt64(out var wireSize) || wireSize <= 0 ||
                !DateTimeOffset.TryParse(Field("expiresAtUtc"), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var expiry) || expiry <= DateTimeOffset.UtcNow)
                return null;
            var wireHash = Field("contentHash");
            // Recipients are compared trimmed and lowercased, with a blank value treated as
            // absent.
            if (wireHash is not { Length: 64 } || !wireHash.All(Uri.IsHexDigit) ||
                NormalizeRecipient(Field("recipientEmail")) != NormalizeRecipient(intent.RecipientEmail))
                return null;
            // The fingerprint is rebuilt locally from the server's size and hash together with the
            // intent's expiry hours and recipient.
            var fingerprint = VellaTor.Core.Transfers.SendOperationFingerprint.ComputeShareLink(new VellaTor.Core.Transfers.SendOperation.FileToLink(
                new VellaTor.Core.Transfers.SendFileIdentity("verified-private-snapshot", "encrypted-file", wireSize, wireHash),
                new VellaTor.Core.Transfers.SendDestination.ShareLink(new VellaTor.Core.Transfers.SendShareLinkOptions(
                    intent.ExpiresInHours, 10, intent.RecipientEmail)), null),
                _binding.AccountId, _binding.DeviceId,
                VellaTor.Core.Transfers.SendShareLinkLookupRoute.Chunked);
            // The server fingerprint must equal the uppercase hex SHA-256 of the versioned string.
            // The comparison is exact, so lowercase hex fails.
            if (Field("fingerprint") != System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                    "share-link-e2e-version\n1\n" + fingerprint))))
                return null;
            // The read is capped at 8 MiB or at what remains of the 32 MiB budget. With 30 MiB
            // already read, only 2 MiB is allowed.
            var handle = MacOwnKeyCustodyFiles.ReadOwnedSnapshot(intent.FilePath, checked((int)Math.Min(8_388_608L, MaximumTotalPlainBytes - _plainBytes)), proofToken);
            if (handle.State != SecureStoreState.Found) return null;
            plaintext = handle.Value;
            // Bytes count against the budget even if the hash check below fails.
            _plainBytes += plaintext.Length;
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(plaintext));
            if (!hash.Equals(intent.ContentHash, StringComparison.OrdinalIgnoreCase)) return null;
            using var source = new MemoryStream(plaintext, false);
            // Output goes to Stream.Null because only the resulting wire size and hash are
            // compared.
            var result = await VellaTor.Core.Transfers.ShareLinkE2eProtocol.EncryptAsync(source, Stream.Null, Path.GetFileName(intent.FilePath).Normalize(System.Text.NormalizationForm.FormC), plaintext.LongLength, hash, packed.AsMemory(0, 32), packed.AsMemory(32), proofToken);
            // Matching size and hash show that the captured key yields the ciphertext the server
            // describes.
            if (result.WireSizeBytes != wireSize || !result.WireHash.Equals(wireHash, StringComparison.OrdinalIgnoreCase)) return null;
            _proved = true;
            _proofExpiries.Add(expiry);
            // The evidence joins the intent file digest, the reply digest and the wire hash.
            return ("verified-retry-intent", _metadataDigest + "\n" + MacOwnKeyActivation.Digest(reply) + "\n" + result.WireHash);
            } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                throw;
            } catch { return null; } finally {
                if (packed is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(packed);
                if (plaintext is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        static string? NormalizeRecipient(string? recipient)
            => string.IsNullOrWhiteSpace(recipient) ? null : recipient.Trim().ToLowerInvariant();

        /// <summary>
        /// A Content-Length over 64 KiB is refused up front, and a body without one is cut off as
        /// soon as it passes the limit.
        /// </summary>
        static async Task<string> ReadReplyAsync(HttpContent content, CancellationToken cancellationToken) {
            if (content.Headers.ContentLength is > MaximumReplyBytes) throw new InvalidDataException("Retry proof response is oversized.");
            await using var source = await content.ReadAsStreamAsync(cancellationToken);
            await using var reply = new MemoryStream();
            var buffer = new byte[4096];
            // The read buffer and the stream's backing array are both zeroed afterwards, including
            // on error.
            try {
                while (true) {
                    var read = await source.ReadAsync(buffer, cancellationToken);
                    // Strict decoding throws on invalid UTF-8.
                    if (read == 0) return new System.Text.UTF8Encoding(false, true).GetString(reply.GetBuffer(), 0, checked((int)reply.Length));
                    if (reply.Length + read > MaximumReplyBytes) throw new InvalidDataException("Retry proof response is oversized.");
                    reply.Write(buffer, 0, read);
                }
            } finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer); System.Security.Cryptography.CryptographicOperations.ZeroMemory(reply.GetBuffer()); }
        }
        /// <summary>
        /// The intent file must still exist with the same text digest, otherwise the run fails.
        /// </summary>
        internal void ValidateUnchanged(CancellationToken cancellationToken) {
            if (!_proved) return;
            var current = MacOwnKeyCustodyFiles.ReadOwnedSnapshot(_metadataPath, 1048576, cancellationToken);
            if (current.State != SecureStoreState.Found) throw new IOException("Verified retry ownership metadata became unavailable.");
            try { if (MacOwnKeyActivation.Digest(new System.Text.UTF8Encoding(false, true).GetString(current.Value)) != _metadataDigest)
                throw new InvalidDataException("Verified retry ownership metadata changed."); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(current.Value); }
        }
        /// <summary>
        /// Fails if the share-link lookup behind any successful proof has since expired.
        /// </summary>
        internal void ValidateValidity() {
            if (_proofExpiries.Any(expiry => expiry <= DateTimeOffset.UtcNow))
                throw new InvalidDataException("Verified retry ownership evidence expired.");
        }
        private sealed record IntentState(List<ShareLinkRetryIntent> Intents);
        /// <summary>
        /// Case-sensitive and rejects unmapped members, unlike Web.
        /// </summary>
        private static readonly JsonSerializerOptions StrictWeb = new(JsonSerializerDefaults.Web){PropertyNameCaseInsensitive=false,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
    }
    /// <summary>
    /// Reads through the path-safety helper and rejects more than 1 MiB of UTF-8. Any failure
    /// throws IOException, which every caller here lets propagate.
    /// </summary>
    private static string ReadBounded(string path) {
        if (!VellaTor.Core.Paths.FolderSessionPathSafety.TryReadTextFile(path, out var text) || System.Text.Encoding.UTF8.GetByteCount(text) > 1_048_576)
            throw new IOException("The current account metadata is unavailable.");
        return text;
    }
    /// <summary>
    /// Sorting the per-item digests first makes the result independent of capture order.
    /// </summary>
    internal static string SourceDigest(IEnumerable<MacOwnKeyCapturedItem> sources) => MacOwnKeyActivation.Digest(JsonSerializer.Serialize(sources.Select(item => item.SourceDigest).Order(StringComparer.Ordinal).ToArray()));
}

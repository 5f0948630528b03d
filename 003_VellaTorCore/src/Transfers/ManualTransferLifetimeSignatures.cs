/*
 * Builds and checks a signed record that ties a legacy and an extended account capability to one
 * root key set and epoch, and screens JSON responses from three routes for lifetime fields. The
 * extended registration's Create issues two device-certificate and account-capability pairs from
 * the same root and then has both lifetime-support records sign over them. Account lifetime
 * support stores a digest of each capability; Verify recomputes them against the current root and
 * checks the signature and both capabilities. The response validator is separate: it rejects
 * duplicate or case-variant keys and allows lifetime objects only in a preflight response that
 * selects the 30d7d profile.
 */
using System.Security.Cryptography;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

public sealed record ManualTransferExtendedRegistration(ManualTransferDeviceCertificate Device, ManualTransferAccountCapability Account, ManualTransferE2eRegistration Extended, ManualTransferLifetimeSupport LifetimeSupport, ManualTransferAccountLifetimeSupport AccountLifetimeSupport)
{
    /// <summary>
    /// Rebuilt from the top-level Device and Account, which Create fills from the legacy pair;
    /// JsonIgnore keeps it from being serialized as a second copy.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public ManualTransferE2eRegistration LegacyPair => new(Device, Account);

    public static ManualTransferExtendedRegistration Create(ContactClipboardKeySet root, string owner, string device, byte[] publicKey, long epoch, long revision, long now)
    {
        // The legacy pair gets an explicit 604800 argument, and Verify later requires the legacy
        // capability's ExpiresAt - IssuedAt to be at most 604800.
        var legacy = new ManualTransferE2eRegistration(ManualTransferDeviceCertificate.Create(root, device, publicKey, epoch, revision, now, 604800), ManualTransferAccountCapability.Create(root, epoch, now, 604800));
        // The extended pair uses Create's default lifetime and the same now, and Verify requires
        // both capabilities to have equal IssuedAt.
        var extended = new ManualTransferE2eRegistration(ManualTransferDeviceCertificate.Create(root, device, publicKey, epoch, revision, now), ManualTransferAccountCapability.Create(root, epoch, now));
        return new(legacy.Device, legacy.Account, extended, ManualTransferLifetimeSupport.Create(root, owner, device, publicKey, epoch, revision, legacy, extended), ManualTransferAccountLifetimeSupport.Create(root, epoch, legacy.Account, extended.Account));
    }
}

public sealed record ManualTransferAccountLifetimeSupport(int Version, string Profile, string Relay, string ParticipantId, string KeySetId, string KeySetHash, long Epoch, string LegacyAccountDigest, string ExtendedAccountDigest, string Signature)
{
    /// <summary>
    /// Validates before encoding, so a malformed record throws both when Create signs it and when
    /// Verify checks it.
    /// </summary>
    public byte[] SigningBytes()
    {
        ManualTransferE2eProtocol.Require(Version == 1 && Profile == "manual-v1-lifetime-30d7d-v1" && Epoch > 0, "manual_e2e_lifetime_profile_invalid");
        ContactClipboardCanonical.RequireCanonicalRelayOrigin(Relay);
        ManualTransferE2eProtocol.Participant(ParticipantId); ManualTransferE2eProtocol.Participant(KeySetId);
        // The two fixed constants sit inside the signed bytes, so the signature covers them even
        // though no field can change them.
        return ManualTransferE2eProtocol.Encode("lifetime-account-support", [ContactClipboardCanonical.U32((uint)Version), ContactClipboardCanonical.Text(Profile), ContactClipboardCanonical.Text(Relay), ContactClipboardCanonical.Text(ParticipantId), ContactClipboardCanonical.Text(KeySetId), ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(KeySetHash)), ContactClipboardCanonical.U64((ulong)Epoch), ContactClipboardCanonical.U64(2_592_000), ContactClipboardCanonical.U64(604_800), ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(LegacyAccountDigest)), ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(ExtendedAccountDigest))]);
    }

    /// <summary>
    /// Hashes the capability's signing bytes together with its 64-byte decoded signature, so two
    /// capabilities with equal content but different signatures give different digests.
    /// </summary>
    public static string Digest(ManualTransferAccountCapability account) => ManualTransferE2eProtocol.Hex(SHA256.HashData(ManualTransferE2eProtocol.Encode("lifetime-account", [ContactClipboardCanonical.Bytes(account.SigningBytes()), ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.B64(account.Signature, 64))])));

    public void Verify(ManualTransferRoot currentRoot, string relay, ManualTransferAccountCapability legacy, ManualTransferAccountCapability extended, long now)
    {
        // Checked first because Digest below would dereference a null capability.
        if (legacy is null || extended is null)
        {
            throw new ManualTransferE2eException("manual_e2e_lifetime_profile_invalid");
        }
        // Every binding shares one error code: relay, root identity, and epoch must match; the
        // legacy span must be at most 604800; IssuedAt must be equal; and both digests must match.
        ManualTransferE2eProtocol.Require(Relay == relay && ParticipantId == currentRoot.ParticipantId && KeySetId == currentRoot.KeySetId && KeySetHash == currentRoot.KeySetHash && Epoch == currentRoot.Epoch && legacy.Epoch == Epoch && extended.Epoch == Epoch && legacy.ExpiresAt - legacy.IssuedAt <= 604_800 && legacy.IssuedAt == extended.IssuedAt && LegacyAccountDigest == Digest(legacy) && ExtendedAccountDigest == Digest(extended), "manual_e2e_lifetime_profile_invalid");
        var current = currentRoot.PublicKeySet(relay);
        ManualTransferE2eProtocol.Verify(current.SigningPublicKey, SigningBytes(), Signature);
        // The legacy capability is checked at its own IssuedAt rather than now, while the extended
        // capability is checked at now.
        legacy.Verify(current, legacy.IssuedAt);
        extended.Verify(current, now);
    }

    public static ManualTransferAccountLifetimeSupport Create(ContactClipboardKeySet root, long epoch, ManualTransferAccountCapability legacy, ManualTransferAccountCapability extended)
    {
        // Signature starts empty because SigningBytes leaves it out; the with-expression below
        // attaches it to a copy.
        var unsigned = new ManualTransferAccountLifetimeSupport(1, "manual-v1-lifetime-30d7d-v1", root.RelayDomain, root.ParticipantId.ToString("D"), root.KeySetId.ToString("D"), ManualTransferE2eProtocol.Hex(root.ExportPublic().Hash()), epoch, Digest(legacy), Digest(extended), "");
        return unsigned with { Signature = Convert.ToBase64String(root.Sign(unsigned.SigningBytes())) };
    }
}

internal static class ManualTransferLifetimeResponse
{
    public static void Validate(ReadOnlySpan<byte> bytes, string route, bool requested, bool extendedRegistration)
    {
        // Any other route passes unchecked.
        if (route is not ("/manual-transfers/e2e/state" or "/manual-transfers/e2e/preflight" or "/manual-transfers/e2e/capability"))
        {
            return;
        }
        var size = bytes.Length;
        // Empty bodies and bodies over 32768 bytes are rejected before parsing.
        ManualTransferE2eProtocol.Require(size > 0 && size <= 32768, "manual_e2e_metadata_too_large");
        try
        {
            // First pass keeps one set of names per open object, so a repeated key in the same
            // object fails at any depth up to 12.
            var reader = new System.Text.Json.Utf8JsonReader(bytes, new System.Text.Json.JsonReaderOptions { MaxDepth = 12 });
            var names = new Stack<HashSet<string>>();
            while (reader.Read())
            {
                if (reader.TokenType == System.Text.Json.JsonTokenType.StartObject)
                {
                    names.Push(new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                }
                else if (reader.TokenType == System.Text.Json.JsonTokenType.EndObject)
                {
                    names.Pop();
                }
                else if (reader.TokenType == System.Text.Json.JsonTokenType.PropertyName)
                {
                    // Names are compared ignoring case, so {"a":1,"A":2} is rejected as a
                    // duplicate.
                    ManualTransferE2eProtocol.Require(names.Peek().Add(reader.GetString()!), "manual_e2e_lifetime_profile_invalid");
                }
            }
            // Second pass parses the whole body, now known to have no duplicate keys.
            using var document = System.Text.Json.JsonDocument.Parse(bytes.ToArray(), new System.Text.Json.JsonDocumentOptions { MaxDepth = 12 });
            var root = document.RootElement;
            ManualTransferE2eProtocol.Require(root.ValueKind == System.Text.Json.JsonValueKind.Object, "manual_e2e_lifetime_profile_invalid");
            var roots = new[] { "selectedLifetimeProfile", "lifetimeRegistration", "accountLifetimeSupport", "legacyAccount" };
            foreach (var item in root.EnumerateObject())
            {
                foreach (var known in roots)
                {
                    // A top-level name that matches a known name ignoring case must use the exact
                    // spelling; "LegacyAccount" is rejected.
                    ManualTransferE2eProtocol.Require(!string.Equals(item.Name, known, StringComparison.OrdinalIgnoreCase) || item.Name == known, "manual_e2e_lifetime_profile_invalid");
                }
            }
            var profile = Field(root, "selectedLifetimeProfile");
            if (profile is { } value)
            {
                ManualTransferE2eProtocol.Require(value.ValueKind == System.Text.Json.JsonValueKind.String, "manual_e2e_lifetime_profile_invalid");
                var text = value.GetString();
                // A profile is allowed only when one was requested or the registration is
                // extended; "manual-v1-lifetime-30d7d-v1" is accepted on any of the three routes,
                // and the other two are accepted only on preflight.
                ManualTransferE2eProtocol.Require((requested || extendedRegistration) && (text == "manual-v1-lifetime-30d7d-v1" || (route == "/manual-transfers/e2e/preflight" && (text == "manual-v1-lifetime-7d1d" || text == "manual-v1-own-original-30d7d"))), "manual_e2e_lifetime_profile_invalid");
            }
            if (route == "/manual-transfers/e2e/capability")
            {
                // On the capability route, a profile must be present exactly when the registration
                // is extended.
                ManualTransferE2eProtocol.Require(extendedRegistration == profile.HasValue, "manual_e2e_lifetime_profile_invalid");
            }
            foreach (var name in roots.Skip(1))
            {
                var child = Field(root, name);
                if (child is { } childValue)
                {
                    ManualTransferE2eProtocol.Require(childValue.ValueKind == System.Text.Json.JsonValueKind.Object, "manual_e2e_lifetime_profile_invalid");
                }
            }
            // Lifetime objects may appear only in a preflight response selecting the 30d7d
            // profile; for example, a state response containing lifetimeRegistration fails.
            ManualTransferE2eProtocol.Require((route == "/manual-transfers/e2e/preflight" && profile?.GetString() == "manual-v1-lifetime-30d7d-v1") || (Field(root, "lifetimeRegistration") is null && Field(root, "accountLifetimeSupport") is null && Field(root, "legacyAccount") is null), "manual_e2e_lifetime_profile_invalid");
        }
        catch (System.Text.Json.JsonException exception) { throw new ManualTransferE2eException("manual_e2e_lifetime_profile_invalid", null, false, exception); }
    }

    /// <summary>
    /// Returns the first name that matches ignoring case; the earlier checks make such a match
    /// unique.
    /// </summary>
    private static System.Text.Json.JsonElement? Field(System.Text.Json.JsonElement root, string name)
    {
        foreach (var item in root.EnumerateObject())
        {
            if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return item.Value;
            }
        }
        return null;
    }
}

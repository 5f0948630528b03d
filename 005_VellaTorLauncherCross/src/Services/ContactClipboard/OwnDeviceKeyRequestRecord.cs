using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>Thin device-bound marker for this launcher's own pending add-device request.</summary>
internal sealed record OwnDeviceKeyRequestRecord(
    string Relay,
    string OwnerUserId,
    string DeviceId,
    string E2ePublicKey,
    string? JoinRequestId = null,
    DateTimeOffset? LastAutoCreatedUtc = null,
    DateTimeOffset? LastGoneUtc = null,
    bool? CreatedByThisDevice = null)
{
    /// <summary>
    /// The "-v1" suffix is part of the on-disk contract; renaming it makes every existing marker
    /// load as missing.
    /// </summary>
    private const string FileName = "own-device-key-request-v1.json";

    /// <summary>
    /// Exact match on all four parts, with relay and owner compared leniently; IsStillCurrent uses
    /// this before comparing request ids.
    /// </summary>
    public bool Matches(string relay, string owner, string deviceId, string e2eKey)
        => SameRelay(Relay, relay)
           && SameOwner(OwnerUserId, owner)
           && string.Equals(DeviceId, deviceId, StringComparison.Ordinal)
           && string.Equals(E2ePublicKey, e2eKey, StringComparison.Ordinal);

    // A marker explicitly recorded as not created by this device is never
    // self-approval authority; markers without that flag remain eligible
    // when device, key, relay and (optional) owner all match.
    public string? OwnJoinRequestIdFor(string relay, string owner,
        string deviceId, string e2eKey)
    {
        if (JoinRequestId is null
            || CreatedByThisDevice == false
            || string.IsNullOrWhiteSpace(e2eKey)
            || !string.Equals(DeviceId, deviceId, StringComparison.Ordinal)
            || !string.Equals(E2ePublicKey, e2eKey, StringComparison.Ordinal)
            || !SameRelay(Relay, relay)
            || (!string.IsNullOrWhiteSpace(owner)
                && !SameOwner(OwnerUserId, owner)))
            return null;

        return JoinRequestId;
    }

    // Literal-key, bound-request-ID evidence that this launcher's add-device
    // request lost its key-write confirmation before the relay still said
    // `request-key`. Exact `JoinRequestId` match is load-bearing: it proves
    // this marker was minted when issuing THIS join request, so any other
    // (older or concurrently-loaded, persisted-from-disk) same-key generation
    // can't fire a `required` render for a bare quiet platform refresh this
    // device never posted. DeviceId/public-key continuity must match on top
    // of that. `SameRelay`/`SameOwner` intentionally keep their ORIGINAL
    // lenient contract here: `relay`/`request.RelayUrl`, and optional `owner`,
    // also serve OwnJoinRequestIdFor, which sees create-path PidKeys
    // publications with a provisional OwnerUserId (decrypted before relay/
    // owner identity is durably recorded). A wrong-relay/owner marker fails
    // safe there rather than attempting self-approval, but rejecting a
    // provisional marker here would block obligation-restart reconciliation
    // from ever re-emitting `required` for a valid same-key revocation after
    // that restart.
    public bool MatchesUnreadableOwnKeyRequest(PendingJoinRequest request,
        string relay, string owner, string deviceId)
    {
        if (JoinRequestId is null
            || CreatedByThisDevice == false
            || string.IsNullOrWhiteSpace(E2ePublicKey)
            || !string.Equals(DeviceId, deviceId, StringComparison.Ordinal)
            || !string.Equals(request.JoiningDeviceId, deviceId, StringComparison.Ordinal)
            || !OwnDeviceKeyApprovalRequest.SameRequestId(
                request.JoinRequestId, JoinRequestId)
            || !string.Equals(
                request.JoiningE2ePublicKey?.Trim(),
                E2ePublicKey.Trim(),
                StringComparison.Ordinal))
            return false;

        return SameRelay(Relay, relay)
               && (string.IsNullOrWhiteSpace(owner)
                   || SameOwner(OwnerUserId, owner));
    }

    // A previous key generation also retired the browser's request id. Once a
    // current browser PUTs the same key under a newer request id, the replaced
    // generation's approval is stale. This is deliberately the inverse of
    // `OwnJoinRequestIdFor` so an older still-current key independently decrypts
    // as revoked instead of surviving as a second add-device entry.
    public string? RetiredJoinRequestIdFor(string relay, string owner,
        string deviceId, string e2eKey)
    {
        // Unlike the other checks, CreatedByThisDevice is not consulted, and the owner must always
        // match, since an empty owner is not skipped here.
        if (JoinRequestId is null
            || !SameRelay(Relay, relay)
            || !SameOwner(OwnerUserId, owner)
            || !string.Equals(DeviceId, deviceId, StringComparison.Ordinal)
            || string.Equals(E2ePublicKey, e2eKey, StringComparison.Ordinal))
            return null;

        return JoinRequestId;
    }

    private static bool SameOwner(string left, string right)
    {
        // Owner ids that both parse as GUIDs compare by value, so "{A...}" and "a..." match;
        // anything unparseable falls back to case-insensitive text.
        if (!Guid.TryParse(left, out var leftGuid)
            || !Guid.TryParse(right, out var rightGuid))
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        return leftGuid == rightGuid;
    }

    private static bool SameRelay(string left, string right)
    {
        try
        {
            // Relays compare by normalized origin; if either side cannot be normalized, raw
            // case-insensitive text is compared instead of throwing.
            return string.Equals(
                ContactClipboardCanonical.NormalizeRelayOrigin(left),
                ContactClipboardCanonical.NormalizeRelayOrigin(right),
                StringComparison.Ordinal);
        }
        catch (Exception ex)
            when (ex is ArgumentException or FormatException)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static bool IsStillCurrent(
        string directory, OwnDeviceKeyRequestRecord expected)
    {
        // A non-null request with an invalid id cannot become the current
        // marker by falling back to null-to-null equality. Without a valid
        // request id there is no relay-side request whose approval can appear.
        if (OwnDeviceKeyApprovalRequest.NormalizeRequestId(expected.JoinRequestId)
            is null)
            return false;

        // A failed load, or a missing file that loads as null, both count as not current.
        return TryLoad(directory, out var actual)
               && actual is not null
               && actual.Matches(expected.Relay, expected.OwnerUserId,
                   expected.DeviceId, expected.E2ePublicKey)
               && OwnDeviceKeyApprovalRequest.SameRequestId(
                   actual.JoinRequestId, expected.JoinRequestId);
    }

    /// <summary>Missing is normal; corrupt/unreadable fails closed as null.</summary>
    public static OwnDeviceKeyRequestRecord? Load(string directory)
    {
        return TryLoad(directory, out var record) ? record : null;
    }

    internal static bool TryLoad(string directory,
                                 out OwnDeviceKeyRequestRecord? record)
    {
        // Cleared first so every failing path leaves the out value null.
        record = null;
        try
        {
            var loaded = JsonSerializer.Deserialize<OwnDeviceKeyRequestRecord>(
                File.ReadAllText(Path.Combine(directory, FileName)));
            // A file holding the JSON literal null is reported as a failure, not as missing.
            if (loaded is null) return false;
            // Ids are normalized on load too, so a hand-edited or legacy id that fails
            // normalization reads back as null.
            record = loaded with {
                JoinRequestId = OwnDeviceKeyApprovalRequest.NormalizeRequestId(
                    loaded.JoinRequestId)
            };
            return true;
        }
        catch (FileNotFoundException) { return true; }
        catch (DirectoryNotFoundException) { return true; }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    // The marker is authority for allowing one same-key approval. Never persist
    // an invalid real request id as if no request existed: that creates an
    // un-retireable key generation and lets ordinary ambiguity approve a
    // transport-invalid request after a Gone reconciliation/restart.
    public static bool Save(string directory,
                            OwnDeviceKeyRequestRecord record)
    {
        // A null id is saved as-is; only a present id must survive normalization.
        if (record.JoinRequestId is not null)
        {
            var requestId = OwnDeviceKeyApprovalRequest.NormalizeRequestId(
                record.JoinRequestId);
            if (requestId is null) return false;
            record = record with { JoinRequestId = requestId };
        }

        try
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, FileName);
            var temp = path + ".tmp";
            // Writing to a temp file and then moving it over the target keeps readers from seeing
            // a half-written marker.
            File.WriteAllText(temp, JsonSerializer.Serialize(record));
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException)
        {
            // The just-issued request remains live; losing this marker only
            // fails closed by preventing same-key approval on this device.
            return false;
        }
    }
}

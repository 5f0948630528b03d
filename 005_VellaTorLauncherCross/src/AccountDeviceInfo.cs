using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Positional record read from the server's device list. The first six parameters carry no
/// default, so a reply must supply them. Later ones carry defaults so a reply without them still
/// gives a usable record. IsThisDevice and IsRevoked are separate flags, so a revoked entry can
/// still be the local device.
/// </summary>
public sealed record AccountDeviceInfo(
    [property: JsonPropertyName("id")] string DeviceId,
    [property: JsonPropertyName("name")] string DeviceName,
    string Platform,
    [property: JsonPropertyName("lastSeenUtc")] DateTimeOffset LastSeenAtUtc,
    [property: JsonPropertyName("revoked")] bool IsRevoked,
    bool ClipboardEnabled,
    // Defaults false: a roster built from the local cache names no device as this one.
    [property: JsonPropertyName("isCurrentDevice")] bool IsThisDevice = false,
    // Whether the peer is a server-run agent rather than a human desktop.
    // Defaults false so a server that omits the field still parses.
    bool IsServerAgent = false,
    // Server's last clipboard-toggle timestamp in unix milliseconds.
    // Defaults 0 when the server omits the field.
    long ClipboardEnabledUpdatedMs = 0,
    // Whether this peer has registered its clipboard encryption key.
    bool ClipboardE2eReady = false,
    // The peer's public key material; null when it has not registered one.
    string? E2ePublicKey = null,
    // Whether this peer consumes the encrypted clipboard. Null when the
    // server omits the field.
    bool? ClipboardE2eSupported = null,
    // Whether this peer holds its own encryption-key share. Null when the
    // server omits the field.
    bool? HasContactKeyCustody = null,
    // Whether this peer's key store is in an incompatible format.
    bool KeyStoreBlocked = false);

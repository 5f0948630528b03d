/*
 * Defines request and response records for device and email sign-in, plus static checks that a
 * device registration must pass. ValidateRegistration first runs the device id checks, then
 * requires user id, device name, platform and public key in that order. It returns the first
 * failing message, or null when every check passes. Device ids are trimmed before each check, so
 * surrounding whitespace never causes a failure.
 */
namespace VellaTor.Core.Auth;

public sealed record DeviceClipboardRequest(bool Enabled);

public sealed record PushTokenRequest(string Platform, string Token, string? Environment = null)
{
    /// <summary>The token as the relay stores it: opaque (sealed by the client), or null when absent.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? CiphertextToken => string.IsNullOrWhiteSpace(Token) ? null : Token;

    /// <summary>Size in UTF-8 bytes of <see cref="CiphertextToken"/>, 0 when absent.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int CiphertextLength => CiphertextToken is null ? 0 : System.Text.Encoding.UTF8.GetByteCount(CiphertextToken);
}

public static class DeviceAuthContracts
{
    public const int MaxDeviceIdLength = 128;

    public static bool IsAllowedDeviceIdCharacter(char value)
    {
        // Only ASCII letters, digits and these four marks pass; for example "ab:12-x" is accepted,
        // while "ab cd" fails on the space and "é" fails as non-ASCII.
        return char.IsAsciiLetterOrDigit(value) || value is '.' or '_' or ':' or '-';
    }

    public static bool IsValidDeviceId(string? deviceId)
    {
        var normalized = (deviceId ?? string.Empty).Trim();
        // Length is counted after trimming, so " abc " counts as 3 characters, and an id of 129
        // characters fails.
        return normalized.Length > 0 && normalized.Length <= MaxDeviceIdLength && normalized.All(IsAllowedDeviceIdCharacter);
    }

    public static bool IsPlaceholderDeviceId(string? deviceId)
    {
        var normalized = (deviceId ?? string.Empty).Trim();
        // Empty or whitespace-only input also counts as a placeholder, and the comparison ignores
        // case, so "DEMO-DEVICE-ID" is reserved too.
        return normalized.Length == 0 || string.Equals(normalized, "demo-device-id", StringComparison.OrdinalIgnoreCase);
    }

    public static string? ValidateDeviceId(string? deviceId)
    {
        var normalized = deviceId?.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "deviceId is required";
        }

        // The blank check runs first, so empty input gets the "required" message rather than the
        // placeholder one.
        if (IsPlaceholderDeviceId(normalized))
        {
            return "deviceId is a reserved placeholder";
        }

        if (!IsValidDeviceId(normalized))
        {
            return "deviceId contains unsupported characters or is too long";
        }

        // A null result means the id is valid; callers get only the message for the first rule
        // that fails.
        return null;
    }

    public static string? ValidateRegistration(DeviceRegistrationRequest request)
    {
        var deviceIdError = ValidateDeviceId(request.DeviceId);
        if (deviceIdError is not null)
        {
            return deviceIdError;
        }

        if (string.IsNullOrWhiteSpace(request.UserId))
        {
            return "userId is required";
        }

        if (string.IsNullOrWhiteSpace(request.DeviceName))
        {
            return "deviceName is required";
        }

        if (string.IsNullOrWhiteSpace(request.Platform))
        {
            return "platform is required";
        }

        if (string.IsNullOrWhiteSpace(request.PublicKey))
        {
            return "publicKey is required";
        }

        return null;
    }
}

public sealed record EmailVerifyDevice(
    string DeviceId,
    string DeviceName,
    string Platform,
    string PublicKey,
    string? E2ePublicKey = null,
    bool? E2eSupported = null,
    bool? ClipboardE2eSupported = null,
    bool? FullFolderSyncSupported = null,
    DeviceKeyProofPayload? KeyProof = null);

public sealed record EmailStartRequest(
    string Email,
    string? ClientIntent = null,
    string? AccountIntent = null);

public sealed record EmailStartResponse(
    string AuthId,
    string ExpiresAtUtc);

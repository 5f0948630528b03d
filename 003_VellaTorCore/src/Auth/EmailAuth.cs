/*
 * Defines the request and response shapes for email sign-in verification, plus static helpers that
 * normalize and validate their fields. A verify request proves identity with either an email plus
 * code or an authId plus secret, and ValidateVerifyCredentials enforces that exactly one pair is
 * supplied. ValidateVerifyDevice checks the device block. Each validator returns null on success
 * or a short error message.
 */
namespace VellaTor.Core.Auth;

/// <summary>
/// RebindableFolderIds travels under the JSON name rebindableEmptyFolderIds rather than its
/// property name.
/// </summary>
public sealed record EmailVerifyRequest(
    string Email,
    string Code,
    string AuthId,
    string Secret,
    EmailVerifyDevice Device,
    [property: System.Text.Json.Serialization.JsonPropertyName("rebindableEmptyFolderIds")] IReadOnlyList<string>? RebindableFolderIds = null,
    string? AccountIntent = null);

public sealed record EmailVerifyResponse(
    string UserId,
    string AccessToken,
    string AccessTokenExpiresAtUtc,
    string RefreshToken,
    string RefreshTokenExpiresAtUtc,
    DeviceRegistrationResponse Device,
    string? Email = null,
    bool FolderProfileSelectionRequired = false,
    string? LinkedFromUserId = null,
    IReadOnlyList<RetiredFolderMapping>? RetiredFolders = null);

public static class EmailAuthValidation
{
    /// <summary>
    /// Returns the 32-character hex client intent in lowercase, or null.
    /// </summary>
    public static string? NormalizeClientIntent(string? clientIntent)
    {
        var trimmed = clientIntent?.Trim();
        // Whitespace is trimmed before checking, so padded input with 32 hex digits passes.
        // Lengths such as 31 or 33, or a character like 'g', give null. Mixed-case hex is accepted
        // and then lowercased.
        if (trimmed is null || trimmed.Length != 32 || !trimmed.All(char.IsAsciiHexDigit))
        {
            return null;
        }

        return trimmed.ToLowerInvariant();
    }

    public static string? NormalizeEmail(string? email)
    {
        // Null or whitespace-only input yields null rather than an empty string.
        return string.IsNullOrWhiteSpace(email) ? null : email.Trim().ToLowerInvariant();
    }

    public static bool IsValidEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        var trimmed = email.Trim();
        if (!System.Net.Mail.MailAddress.TryCreate(trimmed, out var address) || address is null)
        {
            return false;
        }

        if (!address.Address.Equals(trimmed, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The host must contain a dot that is neither leading nor trailing, with no empty labels,
        // so "user@localhost" and "user@a..com" are rejected.
        var host = address.Host;
        return host.Contains('.')
               && !host.StartsWith('.')
               && !host.EndsWith('.')
               && !host.Contains("..", StringComparison.Ordinal);
    }

    public static string? ValidateVerifyCredentials(EmailVerifyRequest request)
    {
        var hasEmailCode = !string.IsNullOrWhiteSpace(request.Code);
        // Either authId or secret alone selects this path. A lone one then gets the specific
        // missing-partner message instead of the generic one.
        var hasDeviceSecret = !string.IsNullOrWhiteSpace(request.AuthId)
                              || !string.IsNullOrWhiteSpace(request.Secret);

        if (hasEmailCode && hasDeviceSecret)
        {
            return "provide either email+code or authId+secret, not both";
        }

        if (hasEmailCode)
        {
            return string.IsNullOrWhiteSpace(request.Email)
                ? "email is required with code"
                : null;
        }

        if (hasDeviceSecret)
        {
            if (string.IsNullOrWhiteSpace(request.AuthId))
            {
                return "authId is required with secret";
            }

            return string.IsNullOrWhiteSpace(request.Secret)
                ? "secret is required with authId"
                : null;
        }

        return "code or authId+secret is required";
    }

    public static string? ValidateVerifyDevice(EmailVerifyDevice? device)
    {
        if (device is null)
        {
            return "device is required";
        }

        // Checks run in order and only the first failure is returned, so a bad device id hides any
        // missing name, platform or key.
        var deviceIdError = DeviceAuthContracts.ValidateDeviceId(device.DeviceId);
        if (deviceIdError is not null)
        {
            return deviceIdError;
        }

        if (string.IsNullOrWhiteSpace(device.DeviceName))
        {
            return "deviceName is required";
        }

        if (string.IsNullOrWhiteSpace(device.Platform))
        {
            return "platform is required";
        }

        if (string.IsNullOrWhiteSpace(device.PublicKey))
        {
            return "publicKey is required";
        }

        return null;
    }
}

namespace VellaTor.Core.Auth;

/// <summary>Body of <c>POST /devices/register</c>.</summary>
public sealed record DeviceRegistrationRequest(
    string DeviceId,
    string UserId,
    string DeviceName,
    string Platform,
    string PublicKey);

namespace VellaTor.Core.Auth;

/// <summary>Body of a device revocation; <paramref name="Reason"/> is, for example, "device_sign_out".</summary>
public sealed record DeviceRevokeRequest(string? Reason = null);

namespace VellaTor.Launcher.Cross.Services;

/// <summary>In-memory device-link value: authId, plaintext secret, code, the authUrl, and the
/// server-authoritative expiry. Immutable pure value type with no singletons and no clock.</summary>
public sealed record DeviceLinkValue(string AuthId, string Secret, string Code, string AuthUrl, DateTimeOffset ExpiresAtUtc);

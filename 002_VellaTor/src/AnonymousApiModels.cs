/// <summary>Incoming anonymous authentication request.</summary>
internal sealed record AnonymousAuthRequest(AnonymousAuthDevicePayload Device);

/// <summary>Device payload inside an anonymous auth request.</summary>
internal sealed record AnonymousAuthDevicePayload(string DeviceId, string DeviceName, string Platform, string PublicKey);

/// <summary>Incoming contact-form request JSON body.</summary>
internal sealed record ContactFormRequest(string Name, string Email, string Subject, string Message);

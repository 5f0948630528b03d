namespace VellaTor.Core.Auth;

/// <summary>Body of <c>POST /devices/register</c>.</summary>
public sealed record DeviceRegistrationRequest(
    string DeviceId,
    string UserId,
    string DeviceName,
    string Platform,
    string PublicKey,
    bool E2eSupported = false, string? E2ePublicKey = null, bool ClipboardE2eSupported = false,
    bool IsServerAgent = false, bool FullFolderSyncSupported = false);

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The answer of <c>GET /me/device-folder-profiles</c>: the profiles, or the HTTP status
/// the relay refused with.</summary>
public sealed record DeviceFolderProfileListResponse(
    bool Succeeded,
    int? FailureStatusCode,
    IReadOnlyList<DeviceFolderProfileItem> Profiles);

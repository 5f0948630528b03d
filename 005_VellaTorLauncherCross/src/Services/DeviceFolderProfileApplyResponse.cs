namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The answer of <c>POST /me/device-folder-profiles/apply</c>: the applied result, or the HTTP
/// status and the relay's reason code (<c>error</c> or <c>reasonCode</c> of its body) it refused with.
/// </summary>
public sealed record DeviceFolderProfileApplyResponse(
    bool Succeeded,
    int? FailureStatusCode,
    string? FailureCode,
    DeviceFolderProfileApplyResult Result)
{
    /// <summary>Status and reason code for logs, e.g. "status=404 code=source_device_not_found".</summary>
    public string Describe()
        => Succeeded
            ? "applied enabledFolderCount=" + Result.EnabledFolderCount
            : $"status={FailureStatusCode?.ToString() ?? "none"} code={FailureCode ?? "none"}";
}

namespace VellaTor.Server;

/// <summary>
/// The outcome of copying one device's folder selection to another; Result carries the applied
/// selection only when Outcome is Applied (otherwise zero folders).
/// </summary>
internal sealed record DeviceFolderProfileApplyAttempt(
    DeviceFolderProfileApplyOutcome Outcome,
    DeviceFolderProfileApplyResult Result);

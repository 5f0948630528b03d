namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Why a readable-session write was refused; notices are reported once per cause.
/// </summary>
internal sealed record AuthSessionWriteDiagnosis(AuthSessionWriteFailureCause Cause);

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Ok is the zero default.
/// </summary>
public enum NameChangeOutcome
{
    Ok,
    NameRequired,
    NameTooLong,
    InvalidServerUrl,
    TargetMissing,
    AccountSessionUnavailable,
    HttpFailure,
    NetworkFailure,
}

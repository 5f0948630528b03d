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
    /// <summary>The relay refused the name itself (its "invalid_name"); sending it again cannot succeed.</summary>
    InvalidName,
    /// <summary>The relay refused the change for good (not a session or transport problem); the queued change is dropped.</summary>
    DefinitiveRejection,
}

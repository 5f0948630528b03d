namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Ok is zero, so a default-initialised outcome reads as success; set it explicitly on every path.
/// </summary>
public enum AccountDeleteOutcome
{
    Ok,
    /// <summary>The name the account-delete flow reads a completed deletion by.</summary>
    Success = Ok,
    InvalidCode,
    CodeExpired,
    TooManyAttempts,
    OwnershipTransferRequired,
    TimedOut,
    BadRequest,
    ServerUnreachable,
    Error,
}

/// <summary>
/// Ok is zero here too; set the outcome explicitly on failure paths.
/// </summary>
public enum AccountResetOutcome
{
    Ok,
    Unauthorized,
    DeviceRevoked,
    OwnershipTransferRequired,
    TimedOut,
    ServerUnreachable,
    Error,
    /// <summary>The account was already deleted (410 Gone): nothing is left to reset.</summary>
    AlreadyDeleted,
    /// <summary>The server does not know the account (404).</summary>
    UnknownAccount,
    /// <summary>The request's session was rejected as malformed (400).</summary>
    InvalidSession,
}

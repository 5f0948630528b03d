namespace VellaTor.Core.Auth;

/// <summary>Outcome of an email OTP verification, from the client's perspective.</summary>
public enum EmailOtpVerifyResult
{
    /// <summary>
    /// Ok is 0, which is also default(EmailOtpVerifyResult).
    /// </summary>
    Ok = 0,
    InvalidCode = 1,
    Expired = 2,
    TooManyAttempts = 3,
    DeviceLimit = 4,
    NotFound = 5,
    /// <summary>Name the checkout verify uses for <see cref="Ok"/>.</summary>
    Matched = Ok,
    /// <summary>Name the checkout verify uses for <see cref="TooManyAttempts"/>.</summary>
    Locked = TooManyAttempts,
    /// <summary>Name the sign-in link pages (/auth/link/resolve, /auth/link/info) use for <see cref="Ok"/>.</summary>
    Valid = Ok,
    /// <summary>
    /// Name the sign-in link pages use for <see cref="DeviceLimit"/>: the link's secret matched, but
    /// the account already holds its enrolled devices (the limit is reported at verify).
    /// </summary>
    ValidForEnrolledAccount = DeviceLimit,
}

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
}

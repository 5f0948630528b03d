using System;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Local wall-clock limits for caller-awaited account actions. They decide when a caller stops waiting and
/// therefore when UI retry state becomes reachable. They are cancellation bounds, never evidence that a
/// mutation definitely did or did not commit.
/// </summary>
internal static class AccountActionTimeoutPolicy
{
    /// <summary>
    /// OTP request/resend local bound.
    /// </summary>
    internal static readonly TimeSpan OtpRequest = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Terminal bound for one destructive account transaction.
    /// </summary>
    internal static readonly TimeSpan DestructiveCompletion = TimeSpan.FromMinutes(2);
}

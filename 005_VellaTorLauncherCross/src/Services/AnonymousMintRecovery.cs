using Sentry;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

internal readonly record struct AnonymousMintResult(
    EmailAuthOutcome Outcome, EmailVerifyOutcome? Value, bool NewIdentity);

/// <summary>One recovery, not a loop: after an existing-device refusal the only
/// way to honour the user's explicit anonymous-new-account choice is to mint again
/// under a fresh device id.</summary>
internal static class AnonymousMintRecovery
{
    /// <param name="deviceIdKnownRefused">The old device id was already proven
    /// refused this session. When the user chose a new account, the same-device
    /// attempt is skipped and treated as an existing-device refusal, so the
    /// retry under a fresh device id happens straight away.</param>
    internal static async Task<AnonymousMintResult> MintAsync(
        Func<EmailVerifyDeviceInfo, Task<(EmailAuthOutcome, EmailVerifyOutcome?)>> mint,
        EmailVerifyDeviceInfo device,
        bool newAccountChosen,
        Func<string> newDeviceId,
        bool deviceIdKnownRefused = false)
    {
        // Skips a call already known to be refused only when a new account is also chosen;
        // otherwise the same device is tried.
        var (outcome, value) = newAccountChosen && deviceIdKnownRefused
            ? (EmailAuthOutcome.ExistingDevice, (EmailVerifyOutcome?)null)
            : await mint(device);
        if (outcome != EmailAuthOutcome.ExistingDevice || !newAccountChosen)
            return new AnonymousMintResult(outcome, value, false);

        string fresh = newDeviceId();
        // A blank or unchanged id would repeat the same refusal, so the first result is returned
        // without a retry.
        if (string.IsNullOrWhiteSpace(fresh)
            || string.Equals(fresh, device.DeviceId, StringComparison.Ordinal))
            return new AnonymousMintResult(outcome, value, false);

        var (freshOutcome, freshValue) = await mint(device with { DeviceId = fresh });
        bool recovered = freshOutcome == EmailAuthOutcome.Success
            && freshValue is not null;
        if (recovered)
            Telemetry.AddBreadcrumb(
                "Anonymous mint retried under a new device id after the user chose a new account",
                "auth");
        else if (freshOutcome is not (EmailAuthOutcome.TooManyAttempts or EmailAuthOutcome.ServerBusy))
            Telemetry.CaptureNotice(
                $"Anonymous mint refused a known device id after the user chose a new account without email, and " +
                    $"the retry under a new device id was refused too: {freshOutcome}.",
                "auth",
                "anon-mint-existing-device-new-identity-failed");
        return new AnonymousMintResult(freshOutcome, freshValue, recovered);
    }

    /// <summary>Second start path: a background identity mint may still be in
    /// flight when the user starts; this joins that mint, and a refusal it recorded
    /// as a definite existing-device claim must not permanently block the user's
    /// route into the new-account recovery. Pure so the decision is testable.</summary>
    internal static async Task<T?> AfterJoinedMintAsync<T>(
        Task<T?> joined,
        Func<bool> refusedExistingDevice,
        Func<Task<T?>> mintAsNewAccount) where T : class
    {
        T? result = await joined;
        // The refusal check runs only after the joined mint has finished and returned null, so it
        // reads what that mint recorded.
        return result is null && refusedExistingDevice()
            ? await mintAsNewAccount()
            : result;
    }
}

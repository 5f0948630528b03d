using System;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Hands an invite link to the already running instance; a failed or throwing forward is reported and shown.
/// </summary>
internal static class ProfileDeepLinkForwarder
{
    internal const string FailureFingerprint = "launcher-invite-forward-failed";

    internal static bool TryForward(
        string inviteUrl,
        string resolvedMutexName,
        Func<string, string, bool> forward,
        Action showFailure,
        Action<string> captureFailure)
    {
        bool forwarded;
        try
        {
            // A throwing forward is treated like a refused one, so the user is always told when
            // the link did not reach the running instance.
            forwarded = forward(inviteUrl, resolvedMutexName);
        }
        catch
        {
            forwarded = false;
        }

        if (forwarded)
            return true;

        // The failure is captured before the message is shown, so it is still reported if showing
        // it throws.
        captureFailure(FailureFingerprint);
        showFailure();
        return false;
    }
}

/*
 * Turns a user's sign-in state, email binding and registered device count into one status record
 * for the settings account panel: localized title and detail text, whether to offer adding an
 * email or signing in, plus a warning flag and tone. Describe tests the cases in a fixed priority
 * order (signed out, bound email, anonymous on several devices, plain anonymous) and returns on
 * the first match.
 */
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Controls;

public readonly record struct AccountIdentityStatus(
    string Title,
    string Detail,
    bool ShowAddEmail,
    bool IsWarning,
    AccountStatusTone Tone = AccountStatusTone.Neutral,
    bool ShowSignIn = false);

public static class AccountIdentityPresenter
{
    /// <summary>
    /// The device count matters only for anonymous accounts, because signed-out and email-bound
    /// users return before it is read.
    /// </summary>
    public static AccountIdentityStatus Describe(bool signedIn, bool emailBound, string email,
        int accountDeviceCount = 0)
    {
        if (!signedIn)
        {
            return new AccountIdentityStatus(
                Loc.T("Settings_Account_SignedOutTitle"),
                Loc.T("Settings_Account_SignedOutDetail"),
                ShowAddEmail: false,
                IsWarning: false,
                Tone: AccountStatusTone.Neutral,
                ShowSignIn: true);
        }

        // A bound account whose stored email is blank or whitespace fails this test and falls
        // through to the anonymous branches.
        if (emailBound && !string.IsNullOrWhiteSpace(email))
        {
            return new AccountIdentityStatus(
                Loc.TF("Settings_Account_EmailTitle", email.Trim()),
                Loc.T("Settings_Account_EmailDetail"),
                ShowAddEmail: false,
                IsWarning: false,
                Tone: AccountStatusTone.Ok);
        }

        // An anonymous account with more than one registered device gets its own warning.
        if (accountDeviceCount > 1)
        {
            return new AccountIdentityStatus(
                Loc.TF("Settings_Account_AnonMultiTitle", accountDeviceCount),
                Loc.TF("Settings_Account_AnonMultiDetail", accountDeviceCount),
                ShowAddEmail: true,
                IsWarning: true,
                Tone: AccountStatusTone.Warning);
        }

        // Reached by anonymous accounts with a count of 0 or 1, which includes callers that leave
        // the default of 0.
        return new AccountIdentityStatus(
            Loc.T("Settings_Account_AnonTitle"),
            Loc.T("Settings_Account_AnonDetail"),
            ShowAddEmail: true,
            IsWarning: true,
            Tone: AccountStatusTone.Warning);
    }
}

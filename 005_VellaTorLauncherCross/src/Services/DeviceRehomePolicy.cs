using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// When a join may offer to move this device onto the inviting account, and the texts of that
/// offer. Only an account link can re-home a device: a folder invite refused with
/// device_owned_by_other_account keeps the plain error.
/// </summary>
internal static class DeviceRehomePolicy
{
    /// <summary>True when the refusal is device_owned_by_other_account on an account-link join.</summary>
    public static bool CanOfferRehome(bool isAccountLinkAttempt, InviteFailureReason failureReason)
        => isAccountLinkAttempt && failureReason == InviteFailureReason.DeviceOwnedByOtherAccount;

    /// <summary>The join status shown while the re-home question is open.</summary>
    public static string OfferPendingStatus() => Loc.T("Rehome_OfferPending");

    /// <summary>
    /// The dialog's explanation: which account the device leaves and how many local folders
    /// stop syncing. The count is the caller's: it must hold local folders only (stale rows
    /// excluded), since every one named here is abandoned by the move.
    /// </summary>
    public static string Describe(string? currentAccountEmail, int localFolderCount)
    {
        var account = string.IsNullOrWhiteSpace(currentAccountEmail)
            ? Loc.T("Rehome_CurrentAccountUnknown")
            : currentAccountEmail.Trim();
        var count = Math.Max(0, localFolderCount);
        return count == 0
            ? Loc.TF("Rehome_ExplanationNoFolders", account)
            : Loc.TF("Rehome_Explanation", account, count);
    }
}

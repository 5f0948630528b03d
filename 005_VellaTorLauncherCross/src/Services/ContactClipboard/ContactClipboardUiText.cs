using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal static class ContactClipboardUiText
{
    /// <summary>
    /// Only a Mismatch gets a toast. Every other result returns null, meaning nothing is shown.
    /// </summary>
    public static (string Title, string Body)? PeopleSecurityOutcomeToast(
        ContactSecurityDialogResult result) =>
        result == ContactSecurityDialogResult.Mismatch
            ? (Loc.T("ContactSecurity_Mismatch"),
                Loc.T("ContactSecurity_MismatchBody"))
            : null;

    public static (string Title, string Body) PeopleSecurityFailureToast(string body) =>
        (Loc.T("Shell_NavContacts"), body);

    public static string DialogDismissalBody(ContactSecurityDialogResult result) =>
        result == ContactSecurityDialogResult.Mismatch
            ? Loc.T("ContactSecurity_MismatchBody")
            : Loc.T("ContactSecurity_DismissedBody");

    /// <summary>
    /// Any state not listed here, including ones added later, falls to the generic Unavailable
    /// text.
    /// </summary>
    public static string SecurityState(
        ContactClipboardSecurityState state,
        string contactName) => state switch
    {
        ContactClipboardSecurityState.FirstUse => Loc.TF("ContactSecurity_FirstUse", contactName),
        ContactClipboardSecurityState.Tofu => Loc.T("ContactSecurity_Tofu"),
        ContactClipboardSecurityState.Verified => Loc.T("ContactSecurity_Verified"),
        ContactClipboardSecurityState.Changed => Loc.TF("ContactSecurity_Changed", contactName),
        ContactClipboardSecurityState.RekeyRequired =>
            Loc.T("ContactSecurity_RekeyRequired"),
        ContactClipboardSecurityState.AuthenticationRequired =>
            Loc.T("ContactClipboard_ErrorSession"),
        ContactClipboardSecurityState.PeerNotProvisioned =>
            Loc.TF("ContactSecurity_ContactNotReady", contactName),
        ContactClipboardSecurityState.TemporarilyUnavailable =>
            Loc.T("ContactSecurity_CheckUnreachable"),
        ContactClipboardSecurityState.TrustBindingRejected =>
            Loc.T("ContactSecurity_TrustBindingRejected"),
        _ => Loc.T("ContactSecurity_Unavailable")
    };

    /// <summary>
    /// The text key of a history row whose outcome is not known: an expired offer says so; while
    /// history is paused (archived, not writable, or the refresh went stale) the row reads as
    /// unavailable rather than unknown; otherwise it reads unknown.
    /// </summary>
    public static string HistoryUnknownKey(string status, bool paused) =>
        status == "expired" ? "ContactClipboard_Expired"
        : paused ? "ContactSecurity_Unavailable"
        : "ContactClipboard_HistoryUnknown";

    /// <summary>
    /// The Send panel's line for a contact's clipboard security: a usable relationship (mutual,
    /// accepted here, upgraded) reads as its trust level, verified or trusted on first use; a
    /// blocked one names its error code's message when it carries one, else its state's text.
    /// </summary>
    public static string SecurityMessage(ContactClipboardSecuritySnapshot snapshot) =>
        snapshot.CanProceed
            ? Loc.T(snapshot.State == ContactClipboardSecurityState.Verified
                ? "ContactSecurity_Verified"
                : "ContactSecurity_Tofu")
            : snapshot.ErrorCode is { } code && Mapped(code) is { } mapped
                ? mapped
                : SecurityState(snapshot.State, string.Empty);

    // Shared code→copy mapping for the accept/recall/decline messages.
    public static string Error(string code, bool canRetry) =>
        Mapped(code) ?? Loc.T(canRetry
            ? "ContactClipboard_ErrorTemporary"
            : "ContactClipboard_ErrorPermanent");

    /// <summary>
    /// Codes that are not mapped are always treated as temporary, because there is no retry flag
    /// here.
    /// </summary>
    public static string Error(string code) =>
        Mapped(code) ?? Loc.T("ContactClipboard_ErrorTemporary");

    // Recall-specific copy. `already_claimed` is a terminal outcome, not a retriable
    // "Try again": once claimed, retrying the recall can never succeed.
    public static string RecallError(string code, bool canRetry) => code switch
    {
        "already_claimed" => Loc.T("ContactClipboard_RecallTooLate"),
        "not_found" or "offer_expired" => Loc.T("ContactClipboard_RecallGone"),
        "state_conflict" => Loc.T("ContactClipboard_RecallConflict"),
        _ => Error(code, canRetry)
    };

    /// <summary>
    /// The refreshed state is used only for state_conflict. If it is null or unknown, the plain
    /// recall mapping is used, which gives RecallConflict.
    /// </summary>
    public static string RecallError(string code, bool canRetry, string? refreshedState) =>
        code == "state_conflict" && RecallConflictOutcome(refreshedState) is { } outcome
            ? Loc.T(outcome)
            : RecallError(code, canRetry);

    /// <summary>
    /// Here not_found is also checked against the refreshed state. If that state is not recalled or
    /// expired, the shared mapping applies, and not_found there becomes the generic retry or
    /// permanent copy.
    /// </summary>
    public static string DeclineError(
        string code,
        bool canRetry,
        string? refreshedState) =>
        code is "state_conflict" or "not_found" &&
        DeclineConflictOutcome(refreshedState) is { } outcome
            ? Loc.T(outcome)
            : Error(code, canRetry);

    // A terminal outcome, not a retry: the offer is already resolved, so "Try again" can
    // never succeed.
    public static string AcceptError(
        string code,
        bool canRetry,
        string? refreshedState = null) => code is "state_conflict" or "not_found"
        ? Loc.T(refreshedState?.ToLowerInvariant() switch
        {
            "recalled" => "ContactClipboard_AcceptWithdrawn",
            "expired" => "ContactClipboard_Expired",
            "declined" => "ContactClipboard_AcceptDeclinedElsewhere",
            _ => "ContactClipboard_AcceptEnded",
        })
        : Error(code, canRetry);

    // A 404 on send means the recipient is no longer available.
    public static string SendError(string code, bool canRetry) => code == "not_found"
        ? Loc.T("ContactClipboard_ErrorRecipientUnavailable")
        : Error(code, canRetry);

    /// <summary>
    /// Returns null for unknown codes so each caller can pick its own fallback. Several rekey codes
    /// share one message on purpose.
    /// </summary>
    private static string? Mapped(string code) => code switch
    {
        "sender_capacity_busy" => Loc.T("ContactClipboard_ErrorCapacityBusy"),
        "payload_too_large" => Loc.T("ContactClipboard_ErrorTooLarge"),
        "pending_limit" => Loc.T("ContactClipboard_ErrorPendingLimit"),
        "rate_limited" => Loc.T("ContactClipboard_ErrorRateLimited"),
        "upgrade_required" => Loc.T("ContactClipboard_ErrorUpgrade"),
        "trust_binding_rejected" => Loc.T("ContactSecurity_TrustBindingRejected"),
        "local_rekey_required" => Loc.T("ContactSecurity_RepairBody"),
        "device_key_approval_required" => Loc.T("OwnDeviceKey_SendBlocked"),
        "rekey_required" or "remote_rekey_required" or "key_changed" =>
            Loc.T("ContactClipboard_ErrorKeyChanged"),
        "apply_unknown" => Loc.T("ContactClipboard_ApplyUnknown"),
        "already_claimed" => Loc.T("ContactClipboard_AcceptedElsewhere"),
        "offer_expired" => Loc.T("ContactClipboard_Expired"),
        "unauthorized" => Loc.T("ContactClipboard_ErrorSession"),
        _ => null
    };

    /// <summary>
    /// Returns a resource key rather than text, so callers run it through Loc.T. Null means there
    /// is no terminal outcome and the code-based mapping should be used.
    /// </summary>
    internal static string? DeclineConflictOutcome(string? refreshedState) =>
        refreshedState?.ToLowerInvariant() switch
        {
            "recalled" => "ContactClipboard_DeclineWithdrawn",
            "expired" => "ContactClipboard_Expired",
            _ => null
        };

    /// <summary>
    /// States are compared case-insensitively. Outcomes where the content was taken or possibly
    /// applied mean it is too late to recall, while closed offers mean it is gone. Any other state
    /// returns null so the caller falls back.
    /// </summary>
    internal static string? RecallConflictOutcome(string? refreshedState) =>
        refreshedState?.ToLowerInvariant() switch
        {
            "copied" or "claimed" or "apply_unknown" => "ContactClipboard_RecallTooLate",
            "expired" or "declined" or "recalled" or "invalidated_key" =>
                "ContactClipboard_RecallGone",
            _ => null
        };
}

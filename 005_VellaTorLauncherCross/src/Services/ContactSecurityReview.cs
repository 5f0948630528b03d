using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Services.ContactSecurity;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Closed classifications behind the labelless ⚠ identity review and the ⚠ drag.
/// Every naming site reads these constants, so the ledger cause, the lead status
/// and the drag tooltip can never drift from one another.
/// </summary>
internal static class ContactSecurityReview
{
    /// <summary>Shared by BOTH sites: the trusted directory could not be reached —
    /// "unreachable", never "identity unknown".</summary>
    public const string TransportCause = "transport";

    /// <summary>
    /// The review surface opens only while the contact clipboard feature is on
    /// AND the contact's clipboard capability is positively known.
    /// </summary>
    public static bool CanOpen(bool supportsContactClipboard, bool? contactClipboardCapability) =>
        supportsContactClipboard && contactClipboardCapability == true;

    /// <summary>
    /// Only the clipboard origin needs the clipboard capability; file key change and receive
    /// origins do not.
    /// </summary>
    public static bool RequiresClipboardCapability(ContactSecurityReviewOrigin origin) =>
        origin == ContactSecurityReviewOrigin.Clipboard;

    /// <summary>
    /// The keyless review's closed cause. A remote key that was read means the
    /// review can proceed, so there is no cause; otherwise the clipboard security
    /// state names why no review is possible.
    /// </summary>
    public static string? NoReviewCause(ContactClipboardSecurityState state, bool remoteKeyRead) =>
        remoteKeyRead ? null : state switch
        {
            ContactClipboardSecurityState.PeerNotProvisioned => "contact-key-not-served",
            ContactClipboardSecurityState.TemporarilyUnavailable => "relay-temporarily-unavailable",
            ContactClipboardSecurityState.Unavailable => "security-unavailable",
            _ => null,
        };

    /// <summary>
    /// The class behind an INSPECTION failure. Local storage is never
    /// "unreachable"; only a transport failure (HTTP, timeout, socket, I/O or
    /// cancellation, anywhere in the inner-exception chain) maps to the
    /// directory-unreachable class.
    /// </summary>
    public static string FailureCause(Exception ex) =>
        ex is ContactSecurityStorageUnavailableException ? "inspect-failed"
        : IsTransport(ex) ? TransportCause
        : "inspect-failed";

    /// <summary>
    /// Walks the <see cref="Exception.InnerException"/> chain: the HTTP stack
    /// often wraps the underlying failure, so the inner exceptions are checked
    /// for a transport kind as well.
    /// </summary>
    private static bool IsTransport(Exception ex) =>
        ex is System.Net.Http.HttpRequestException
            or TimeoutException
            or System.Net.Sockets.SocketException
            or System.IO.IOException
            or OperationCanceledException
        || (ex.InnerException is { } inner && IsTransport(inner));

    /// <summary>
    /// The labelless lead's keyless message key, chosen by the review origin
    /// (file key change or receive) and whether the cause is
    /// <see cref="TransportCause"/>, which is shared with the drag tooltip.
    /// </summary>
    public static string NoReviewMessageKey(ContactSecurityReviewOrigin origin, string? cause) =>
        origin == ContactSecurityReviewOrigin.FileKeyChange
            ? (cause == TransportCause
                ? "ManualE2e_ContactKeyChangedRelayUnreachable"
                : "ManualE2e_ContactKeyChangedNoReview")
            : (cause == TransportCause
                ? "ManualE2e_ContactKeyChangedReceiveRelayUnreachable"
                : "ManualE2e_ContactKeyChangedReceiveNoReview");
}

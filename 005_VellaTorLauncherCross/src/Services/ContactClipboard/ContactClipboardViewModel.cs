/*
 * Decides how one contact clipboard offer is presented by combining the relay's offer state with
 * this installation's apply journal, the clock and the archive flag.
 * ContactClipboardLifecyclePolicy holds the fixed lifetimes, derives the acknowledgement deadline
 * and runs the 30-day retention test. The first Project overload settles whether the cached
 * journal may be used and hands off to the second. In the second overload the checks run in a
 * fixed order and the first match wins, so moving a check changes the state an offer shows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Status is a short state string such as pending, copied or apply_unknown. TextKey is a key such
/// as ContactClipboard_Expired, empty for a plain pending decision. CanAccept and AckOnly are both
/// set in the acknowledgement phase, while AckOnly alone marks applied history.
/// </summary>
internal sealed record ContactClipboardLifecycleProjection(
    ContactClipboardPresentationPhase Phase,
    string Status,
    string TextKey,
    bool CanAccept = false,
    bool AckOnly = false,
    long? DeadlineUnixMs = null)
{
    public bool IsHistory => Phase == ContactClipboardPresentationPhase.History;

    /// <summary>The offer the state belongs to, when it was read from stored history; null otherwise.</summary>
    public string? OfferId { get; init; }
}

internal static class ContactClipboardLifecyclePolicy
{
    /// <summary>
    /// In milliseconds, 30 days is 2,592,000,000, one day is 86,400,000, and the claim lead of five
    /// minutes is 300,000.
    /// </summary>
    public const long HistoryLifetimeUnixMs = 30L * 24L * 60L * 60L * 1000L;
    public const long AcknowledgementLifetimeUnixMs = 24L * 60L * 60L * 1000L;

    private const long ClaimDeadlineLeadUnixMs = 5L * 60L * 1000L;

    public static long? AcknowledgementDeadline(ContactClipboardOfferDto offer)
    {
        // Returns null for a missing claim deadline, one under five minutes, or one large enough
        // that adding a day could pass long.MaxValue. Otherwise the window opens five minutes
        // before the claim deadline, must lie between creation and expiry, and lasts a day: a
        // claim deadline of 1,000,000,000 gives 999,700,000, then 1,086,100,000.
        if (offer.Claim?.ClaimDeadlineUnixMs is not
            >= ClaimDeadlineLeadUnixMs or
            > long.MaxValue - AcknowledgementLifetimeUnixMs)
        {
            return null;
        }
        var ackDeadline = checked((long)offer.Claim!.ClaimDeadlineUnixMs!.Value -
                                  ClaimDeadlineLeadUnixMs);
        return checked(ackDeadline < (long)offer.CreatedAtUnixMs ||
                       ackDeadline > (long)offer.ExpiresAtUnixMs)
            ? null
            : checked(ackDeadline + AcknowledgementLifetimeUnixMs);
    }

    /// <summary>Kept for 30 days after creation.</summary>
    public static bool Retained(ulong createdAtUnixMs, long nowUnixMs)
    {
        // The first test keeps the sum within long. The end is exclusive, so an offer created at 0
        // is retained at now 2,591,999,999 and not at 2,592,000,000.
        return createdAtUnixMs <= long.MaxValue - HistoryLifetimeUnixMs &&
               nowUnixMs < checked((long)createdAtUnixMs + HistoryLifetimeUnixMs);
    }

    /// <summary>
    /// Projects an offer from the installation's cached apply result alone: no receipt proof is
    /// in hand and no apply is in progress. An offer of another relay, or asked for without a
    /// signed-in user, projects as if its journal could not be read.
    /// </summary>
    public static ContactClipboardLifecycleProjection Project(
        ContactClipboardOfferDto offer,
        string relayBaseUrl,
        string userId,
        long nowUnixMs,
        bool archived,
        ContactClipboardCachedApply cached)
    {
        bool sameRelay;
        try
        {
            // Only format and argument errors from normalization count as a different relay; other
            // exceptions propagate.
            sameRelay = ContactClipboardCanonical.NormalizeRelayOrigin(offer.RelayDomain) ==
                        ContactClipboardCanonical.NormalizeRelayOrigin(relayBaseUrl);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            sameRelay = false;
        }
        var own = sameRelay && !string.IsNullOrWhiteSpace(userId);
        return Project(
            offer,
            own ? cached.Journal : null,
            own && cached.JournalAvailable,
            receiptVerified: false,
            applying: false,
            archived,
            nowUnixMs);
    }

    public static ContactClipboardLifecycleProjection Project(
        ContactClipboardOfferDto offer,
        ContactClipboardApplyJournalEntry? journal,
        bool journalAvailable,
        bool receiptVerified,
        bool applying,
        bool archived,
        long nowUnixMs)
    {
        // Once the journal is unreadable, its contents are ignored by every check below.
        if (!journalAvailable)
            journal = null;

        var applied = journal?.State is ContactClipboardApplyState.Applied or ContactClipboardApplyState.Acknowledged;

        // An unsupported format stays a decision, which still cannot be accepted, only while it is
        // pending, has no entry in a readable journal, is not archived and has not expired. The
        // upgrade message shows in both outcomes.
        if (!ContactClipboardOfferHeader.IsSupportedFormat(offer.Format))
        {
            if (offer.State != "pending" || journal is not null || !journalAvailable ||
                archived || nowUnixMs >= checked((long)offer.ExpiresAtUnixMs))
            {
                return History("unconfirmed", "ContactClipboard_ErrorUpgrade");
            }

            return new ContactClipboardLifecycleProjection(
                ContactClipboardPresentationPhase.Decision,
                "pending",
                "ContactClipboard_ErrorUpgrade",
                DeadlineUnixMs: checked((long)offer.ExpiresAtUnixMs));
        }

        // A verified receipt or a local acknowledgement wins over every relay state, even declined
        // or expired.
        if (receiptVerified || journal?.State == ContactClipboardApplyState.Acknowledged)
            return History("copied", "ContactClipboard_HistoryConfirmed");

        if (offer.State == "copied")
            return History("unconfirmed", "ContactClipboard_HistoryUnverifiedReceipt");

        // Terminal relay states keep their own name as the status; the text tells only whether
        // this installation had applied the offer.
        if (offer.State is "declined" or "recalled" or "expired" or "invalidated" or "invalidated_key")
        {
            return History(
                offer.State,
                applied ? "ContactClipboard_HistoryAppliedTerminal" : "ContactClipboard_HistoryTerminal");
        }

        // Checked before any expiry test, so an apply in progress never shows as expired.
        if (applying && !applied)
        {
            return new ContactClipboardLifecycleProjection(
                ContactClipboardPresentationPhase.Applying,
                "claimed",
                "ContactClipboard_Applying");
        }

        // Expiry for a pending offer is exclusive: when now equals ExpiresAtUnixMs the offer has
        // already expired. This runs before the unreadable-journal branch, where the journal is
        // null.
        if (offer.State == "pending" && journal is null && nowUnixMs >= checked((long)offer.ExpiresAtUnixMs))
            return History("expired", journalAvailable ? "ContactClipboard_Expired" : "ContactSecurity_Unavailable");

        // Without a readable journal a live offer shows as unavailable. Archived offers,
        // apply_unknown offers and claimed offers lacking claim details become history instead.
        if (!journalAvailable)
        {
            if (!archived && offer.State != "apply_unknown" &&
                (offer.State != "claimed" || offer.Claim is not null))
            {
                return new ContactClipboardLifecycleProjection(
                    ContactClipboardPresentationPhase.Unavailable,
                    "unconfirmed",
                    "ContactSecurity_Unavailable");
            }

            return History("unconfirmed", "ContactSecurity_Unavailable");
        }

        if (applied)
        {
            var acknowledgementDeadline = AcknowledgementDeadline(offer);
            // The acknowledgement deadline is inclusive. After it, or once archived, the offer is
            // history with AckOnly set and the deadline attached. A null deadline selects the
            // deadline-unavailable text.
            if (!archived && acknowledgementDeadline is { } ackDeadline && nowUnixMs <= ackDeadline)
            {
                return new ContactClipboardLifecycleProjection(
                    ContactClipboardPresentationPhase.Acknowledgement,
                    "unconfirmed",
                    "ContactClipboard_AcknowledgementWaiting",
                    true,
                    true,
                    acknowledgementDeadline);
            }

            return new ContactClipboardLifecycleProjection(
                ContactClipboardPresentationPhase.History,
                "unconfirmed",
                acknowledgementDeadline is null
                    ? "ContactClipboard_HistoryDeadlineUnavailable"
                    : "ContactClipboard_HistoryAppliedUnconfirmed",
                false,
                true,
                acknowledgementDeadline);
        }

        if (archived || journal?.State == ContactClipboardApplyState.Applying || offer.State == "apply_unknown")
            return History("apply_unknown", "ContactClipboard_HistoryUnknown");

        // The relay still reports pending while the journal shows this installation claimed, or
        // was claiming with a token, so the outcome is unknown.
        if (offer.State == "pending" &&
            (journal?.State == ContactClipboardApplyState.Claimed ||
             journal?.State == ContactClipboardApplyState.Claiming && journal.ClaimToken != null))
        {
            return History("apply_unknown", "ContactClipboard_HistoryUnknown");
        }

        if (offer.State == "claimed")
        {
            if (offer.Claim is null)
                return History("unconfirmed", "ContactClipboard_HistoryAcceptedElsewhere");

            var claimDeadline = offer.Claim.ClaimDeadlineUnixMs;
            // The long.MaxValue test precedes the checked cast, so an out-of-range deadline
            // becomes unknown history instead of an overflow. Unlike expiry, the exact claim
            // deadline still allows recovery.
            if (claimDeadline is not { } deadline ||
                deadline > long.MaxValue ||
                nowUnixMs > checked((long)deadline))
            {
                return History("apply_unknown", "ContactClipboard_HistoryUnknown");
            }

            // Recovery is offered only when this installation's journal shows it was claiming or
            // had claimed.
            if (journal?.State is not (ContactClipboardApplyState.Claiming or ContactClipboardApplyState.Claimed))
                return History("apply_unknown", "ContactClipboard_HistoryUnknown");

            return new ContactClipboardLifecycleProjection(
                ContactClipboardPresentationPhase.Recovery,
                "claimed",
                "ContactClipboard_ResumePreparation",
                true,
                false,
                checked((long)deadline));
        }

        if (offer.State != "pending")
            return History("unconfirmed", "ContactClipboard_HistoryUnknown");

        // Reached by a pending offer whose readable journal entry matched nothing above; it still
        // expires at ExpiresAtUnixMs.
        if (nowUnixMs >= checked((long)offer.ExpiresAtUnixMs))
            return History("expired", "ContactClipboard_Expired");

        return new ContactClipboardLifecycleProjection(
            ContactClipboardPresentationPhase.Decision,
            "pending",
            string.Empty,
            true,
            false,
            checked((long)offer.ExpiresAtUnixMs));

        static ContactClipboardLifecycleProjection History(string status, string key) =>
            new ContactClipboardLifecycleProjection(ContactClipboardPresentationPhase.History, status, key);
    }
}

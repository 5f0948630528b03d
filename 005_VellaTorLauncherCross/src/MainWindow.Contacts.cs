/*
 * Reports contact clipboard offer failures, status changes and poll problems, and drives a QA
 * visual fixture for the contacts, folders, transfers and send screens. An action failure becomes
 * status on the offer's row when the offer is live and not history, and a toast otherwise. Each
 * status write takes a new sequence number and posts a repaint to the UI thread, or to an injected
 * poster. A repaint runs only if its number is still the offer's latest. Telemetry notices go
 * through fingerprinted notice sets so each condition is captured once until its set is cleared.
 * QA states need a QA control port and an isolated profile. Each state loads the fixture data,
 * navigates and opens overlays, then returns a success flag, failure text and the window bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Quota;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    #region Contact clipboard status and reporting

    /// <summary>
    /// An empty failureText ends the call with nothing logged or shown. Causes judged expected are
    /// logged as a warning; other causes become a notice tagged with the cause, so they can be
    /// grouped.
    /// </summary>
    private void ReportContactClipboardActionFailure(string offerId, string failureText, bool canAccept,
        Func<bool>? isCurrent = null, string? cause = null)
    {
        if (string.IsNullOrEmpty(failureText)) return;
        string line = $"offer action failed offer={offerId} cause={cause ?? "(none)"} canAccept={canAccept}";
        if (IsExpectedOfferActionCause(cause))
            DiagLog.Warn("CONTACT-CLIPBOARD", line);
        else
            DiagLog.Notice("CONTACT-CLIPBOARD", line, new[] { "contact-clipboard-offer-action-failed", cause ?? "(none)" });
        // Inline status is used only when the offer has a live row, meaning it is known and its
        // lifecycle is not history. Otherwise the text goes to a toast under the Transfers title,
        // and only while isCurrent is absent or still returns true.
        if (_contactClipboardOffers.ContainsKey(offerId)
            && _contactClipboardLifecycles.GetValueOrDefault(offerId)?.IsHistory != true)
        {
            SetContactClipboardOfferStatus(offerId, failureText, canAccept, isCurrent);
            return;
        }
        if (isCurrent is null || isCurrent())
            ShowFailureToast(Loc.T("Shell_NavTransfers"), failureText);
    }

    /// <summary>
    /// An offer whose status is marked authoritative for safety is never overwritten here, so later
    /// failures cannot replace it.
    /// </summary>
    private void SetContactClipboardOfferStatus(string offerId, string status, bool canAccept, Func<bool>? isCurrent = null)
    {
        if (isCurrent is not null && !isCurrent()) return;
        if (_contactClipboardAuthoritativeSafetyStatus.Contains(offerId)) return;
        // Every call gets a unique, rising revision. Example: two quick calls store revisions 7
        // and then 8; when the repaint for 7 runs, it finds 8 stored and returns, so only the
        // newest status is painted.
        long statusRevision = Interlocked.Increment(ref _contactClipboardStatusSequence);
        _contactClipboardOfferStatusRevision[offerId] = statusRevision;
        _contactClipboardOfferStatus[offerId] = status;
        _contactClipboardOfferCanAccept[offerId] = canAccept;
        // An offer that can no longer be accepted loses its ack-only mark, keeping the two flags
        // consistent for the row view model.
        if (!canAccept) _contactClipboardOfferAckOnly.Remove(offerId);
        Action repaint = () =>
        {
            if (isCurrent is not null && !isCurrent()) return;
            if (!_contactClipboardOfferStatusRevision.TryGetValue(offerId, out long current) || current != statusRevision) return;
            // The row is rebuilt only for an offer that is still known and not history. The
            // observer and the full offer reload run even when no row was rebuilt.
            if (_contactClipboardOffers.TryGetValue(offerId, out var offer)
                && _contactClipboardLifecycles.GetValueOrDefault(offerId)?.IsHistory != true)
                _contactClipboardOfferRows[offerId] = ToContactOfferViewModel(offer);
            ContactClipboardStatusRepaintObserver?.Invoke();
            LoadAllContactOffers();
        };
        // When an override is set, it receives the repaint instead of the UI dispatcher, so the
        // override decides when and on which thread the repaint runs.
        if (ContactClipboardStatusPostOverride is { } postOverride)
        {
            postOverride(repaint);
            return;
        }
        Dispatcher.UIThread.Post(repaint);
    }

    private Task PollContactClipboardSentAsync() => PollContactClipboardSentCoreAsync(false);

    /// <summary>
    /// Returns NotReady when the token attempt reported a failure, or when the session holds a
    /// non-blank refresh token whose expiry is not at or before now, meaning a token may still
    /// come. Example: no failure and a null session give Unauthenticated.
    /// </summary>
    internal static ContactClipboardCoordinatorMiss ClassifyContactClipboardBearerMiss(
        AuthTokenService.AccountAccessTokenAttempt attempt, AgentAuthSessionFile? session, DateTimeOffset now)
    {
        if (attempt.Failure.HasValue
            || session is not null && !string.IsNullOrWhiteSpace(session.RefreshToken) && !(session.RefreshTokenExpiresAtUtc <= now))
            return ContactClipboardCoordinatorMiss.NotReady;
        return ContactClipboardCoordinatorMiss.Unauthenticated;
    }

    internal Action<string>? ContactClipboardUnavailableNoticeObserver { get; set; }

    /// <summary>
    /// Maps a coordinator miss to a refresh state. NotReady bumps the counter for its direction.
    /// Misses 1 to 3 return Loading; the fourth and every later miss return Failed and request the
    /// unavailable notice. The counters are not reset in this method.
    /// </summary>
    private TransferSourceRefreshState ClassifyContactClipboardCoordinatorMiss(bool incoming, ContactClipboardCoordinatorMiss miss)
    {
        string route = incoming ? "incoming" : "sent";
        switch (miss)
        {
            case ContactClipboardCoordinatorMiss.Unauthenticated:
                return TransferSourceRefreshState.Unauthenticated;
            case ContactClipboardCoordinatorMiss.FailedReported:
                return TransferSourceRefreshState.Failed;
            case ContactClipboardCoordinatorMiss.FailedUnreported:
                ReportContactClipboardCoordinatorUnavailable(route, "failed");
                return TransferSourceRefreshState.Failed;
            case ContactClipboardCoordinatorMiss.NotReady:
                int misses = incoming ? ++_contactClipboardIncomingMisses : ++_contactClipboardSentMisses;
                if (misses < 4) return TransferSourceRefreshState.Loading;
                ReportContactClipboardCoordinatorUnavailable(route, "not-ready");
                return TransferSourceRefreshState.Failed;
            // Any other miss value is treated as still loading and is not reported.
            default:
                return TransferSourceRefreshState.Loading;
        }
    }

    /// <summary>
    /// Builds a one-line log entry. The message is cut at the first CR or LF, and a null or empty
    /// message becomes "(no message)". Example: "timeout\nat Foo" becomes "timeout".
    /// </summary>
    internal static string ContactClipboardTransientPollLine(string route, Exception ex)
    {
        string message = ex.Message ?? string.Empty;
        int lineBreak = message.IndexOfAny(new[] { '\r', '\n' });
        if (lineBreak >= 0) message = message.Substring(0, lineBreak);
        if (message.Length == 0) message = "(no message)";
        return $"[CONTACT-CLIPBOARD] poll-{route} result=FAIL reason={route} poll failed ex={ex.GetType().Name}: {message}";
    }

    private static void ReportContactClipboardTransientPoll(string route, Exception ex, string failure)
    {
        string line = ContactClipboardTransientPollLine(route, ex);
        // When Telemetry classifies the line as a transient network failure, it is written to the
        // diagnostic log and captured as an error. Any other exception becomes a notice tagged
        // with the route and the failure text.
        if (Telemetry.IsTransientNetworkFailure(line, ex))
        {
            DiagLog.Write($"[CONTACT-CLIPBOARD] poll-{route} transient network condition ({failure}); Transfers is reported as partial");
            Telemetry.CaptureError(line, ex);
            return;
        }
        DiagLog.Notice("CONTACT-CLIPBOARD", $"poll-{route} transient network failure ({failure}); Transfers is reported as partial",
            new[] { "contact-clipboard-poll-" + route, "transient-network", failure });
    }

    private void ReportContactClipboardCoordinatorUnavailable(string route, string cause)
    {
        // The fingerprint combines route and cause, for example
        // "transfers-contact-clipboard-sent-no-coordinator-not-ready". Each pair is therefore
        // captured on its own.
        string fingerprint = "transfers-contact-clipboard-" + route + "-no-coordinator-" + cause;
        _contactClipboardUnavailableNotices.CaptureOnce(fingerprint, () =>
        {
            // The observer is called inside the capture callback, so it fires only when the notice
            // set actually runs the callback.
            ContactClipboardUnavailableNoticeObserver?.Invoke(fingerprint);
            Telemetry.CaptureNotice($"Contact clipboard {route} poll has no coordinator ({cause}); Transfers lists it as unavailable.",
                "contact-clipboard", new[] { fingerprint });
        });
    }

    private void ReportContactClipboardInvalidPage(bool incoming)
    {
        // This shares the per-direction set used for malformed offers. Clearing that set also
        // re-arms this notice.
        DiagNoticeSet notices = incoming ? _contactClipboardIncomingMalformedNotices : _contactClipboardSentMalformedNotices;
        string direction = incoming ? "incoming" : "sent";
        string fingerprint = "contact-clipboard-invalid-page-" + direction;
        notices.CaptureOnce(fingerprint, () =>
            Telemetry.CaptureNotice("Contact clipboard " + direction + " page could not be read. The last known rows are retained; history is partial.",
                "contact-clipboard", new[] { fingerprint }));
    }

    private void ReportContactClipboardMalformedOffers(ContactClipboardOfferSelection selection, bool incoming)
    {
        DiagNoticeSet notices = incoming ? _contactClipboardIncomingMalformedNotices : _contactClipboardSentMalformedNotices;
        // A page with no rejected items clears the direction's notice set, so later malformed
        // pages or offers are reported again.
        if (selection.RejectedItems.Count == 0)
        {
            notices.Clear();
            return;
        }
        string direction = incoming ? "incoming" : "sent";
        // One notice per distinct malformed shape. Repeated items of the same shape add no extra
        // notices.
        foreach (ContactClipboardMalformedShape shape in selection.RejectedItems.Select(item => item.Shape).Distinct())
        {
            string fingerprint = $"contact-clipboard-malformed-{direction}-{shape}";
            notices.CaptureOnce(fingerprint, () =>
                Telemetry.CaptureNotice($"Contact clipboard {direction} offers were isolated; shape={shape}. Valid siblings remain available; history is partial.",
                    "contact-clipboard", new[] { fingerprint }));
        }
    }

    /// <summary>
    /// The codec is told whether the format is 3, which ContactClipboardOfferContentType maps to
    /// image/png. Every other format is measured as non-image content.
    /// </summary>
    internal static long ContactClipboardContentBytes(uint format, long bundleLength)
        => ClipboardBundleCodec.ContentLength(bundleLength, format == 3u);

    private static string ContactClipboardOfferContentType(uint format) => format switch
    {
        2u => "text/html",
        3u => "image/png",
        _ => "text/plain"
    };

    /// <summary>
    /// Precedence is key change, then unreadable format, then plain-text fallback, then the normal
    /// encrypted message. Example: invalidatedByKeyChange and formatUnreadableHere both true give
    /// ContactClipboard_ErrorKeyChanged.
    /// </summary>
    internal static string ContactClipboardSentDetailsKey(bool invalidatedByKeyChange, bool formatUnreadableHere, bool pastedAsPlainText)
    {
        if (invalidatedByKeyChange) return "ContactClipboard_ErrorKeyChanged";
        if (formatUnreadableHere) return "ContactClipboard_ErrorUpgrade";
        return pastedAsPlainText ? "Clipboard_PastedPlainTextFallback" : "ContactClipboard_SentEncrypted";
    }

    #endregion

    #region QA visual fixture

    private static bool QaVisualStateAllowed =>
        LauncherRuntimeOptions.QaControlPort.HasValue && LauncherRuntimeOptions.IsIsolatedProfile;

    internal bool QaVisualFixtureActive => _qaVisualFixtureActive;

    /// <summary>
    /// Returns (accepted, error, bounds match). With no size given, it accepts without resizing and
    /// reports a match. A single missing dimension fails the range pattern, so width 1280 with a
    /// null height is unsupported.
    /// </summary>
    internal (bool, string?, bool) QaRequestCaptureSize(int? width, int? height)
    {
        if (!QaVisualStateAllowed)
            return (false, "visual fixture requires an isolated profile and a QA control port", false);
        if (!width.HasValue && !height.HasValue)
            return (true, null, true);
        if (width is not (>= 860 and <= 3840) || height is not (>= 620 and <= 2160))
            return (false, "unsupported capture size", false);
        // The window is resized only when it differs from the request by more than half a pixel,
        // which avoids needless resizes.
        if (Math.Abs(Width - width.Value) > 0.5 || Math.Abs(Height - height.Value) > 0.5)
        {
            Width = width.Value;
            Height = height.Value;
        }
        UpdateLayout();
        // The match flag allows one pixel of slack between the laid-out bounds and the requested
        // size.
        return (true, null, Math.Abs(Bounds.Width - width.Value) <= 1d && Math.Abs(Bounds.Height - height.Value) <= 1d);
    }

    internal (bool, string?, double, double) QaApplyContactFolderVisualState(string stateId, int? width, int? height)
    {
        if (!QaVisualStateAllowed)
            return (false, "visual fixture requires an isolated profile and a QA control port", 0d, 0d);
        // The id is trimmed and upper-cased, so " f01 " selects F01. A null id becomes empty and
        // fails the lookup.
        string state = (stateId ?? string.Empty).Trim().ToUpperInvariant();
        if (!QaVisualStateIds.Contains(state))
            return (false, "unknown visual state '" + stateId + "'", 0d, 0d);
        // Giving either dimension requires both: a null one fails the range pattern. That is why
        // the .Value reads below are reached only with both present.
        if (width.HasValue || height.HasValue)
        {
            if (width is not (>= 860 and <= 3840) || height is not (>= 620 and <= 2160))
                return (false, "unsupported capture size", 0d, 0d);
            Width = width.Value;
            Height = height.Value;
        }
        // The fixture is reloaded for every state, so states do not depend on the order in which
        // they are applied.
        QaLoadContactFolderFixture();
        string? failure = null;
        switch (state)
        {
            case "F01":
                QaShowFolders(FolderScopeFilter.All);
                break;
            case "F02":
                QaShowFolders(FolderScopeFilter.Owned);
                break;
            case "F03":
                QaShowFolders(FolderScopeFilter.Shared);
                break;
            case "F04":
                QaShowFolders(FolderScopeFilter.All);
                failure = QaOpenFolderOverflow("folder-design");
                break;
            case "F05":
                QaShowFolders(FolderScopeFilter.All);
                failure = QaOpenFolderOverflow("folder-brand");
                break;
            case "C01":
                QaShowContacts();
                break;
            case "C02":
                QaShowContactsAtCapacity();
                break;
            case "C03":
                QaShowContactsAtCapacity();
                failure = QaOpenRemoveContact("user-maria");
                break;
            case "C04":
                QaShowContactsAtCapacity();
                failure = QaOpenRemoveContact("user-ilya");
                break;
            case "C05":
                QaShowContacts();
                failure = QaOpenContactOverflow("user-maria");
                break;
            case "A01":
                QaShowFolders(FolderScopeFilter.All);
                QaOpenAccessDrawer("folder-design", null);
                break;
            case "A02":
                QaShowContacts();
                QaOpenAccessDrawer("folder-design", "user-maria");
                break;
            case "P03":
                QaShowFolders(FolderScopeFilter.All);
                QaOpenAccessDrawer("folder-photos", null);
                break;
            case "P01":
                QaShowContacts();
                QaOpenContactPicker("user-maria");
                break;
            case "P02":
                QaShowContacts();
                QaOpenContactPicker("user-boris");
                break;
            case "S01":
                QaShowFolders(FolderScopeFilter.All);
                QaOpenSharePicker("folder-invoices", false);
                break;
            case "S02":
                QaShowFolders(FolderScopeFilter.All);
                QaOpenSharePicker("folder-invoices", true);
                break;
            case "T01":
                QaShowContactOffers();
                break;
            case "D01":
                QaShowSendDestination("user-maria");
                break;
            case "D02":
                QaShowSendDestination("user-ilya");
                break;
        }
        // Failures still return the current bounds, so the caller gets the window size on both
        // paths.
        if (failure is not null)
            return (false, failure, Bounds.Width, Bounds.Height);
        return (true, null, Bounds.Width, Bounds.Height);
    }

    private void QaLoadContactFolderFixture()
    {
        // The flag stays set after the fixture loads; QaVisualFixtureActive exposes it to other
        // code.
        _qaVisualFixtureActive = true;
        SignedOutBanner.IsVisible = false;
        SessionExpiredBanner.IsVisible = false;
        NotSyncingBanner.IsVisible = false;
        EmailReminderBanner.IsVisible = false;
        OnboardingOverlay.IsVisible = false;
        _contactStore.Apply(ContactFolderVisualFixture.Snapshot());
        _folderViewModels.Clear();
        foreach (FolderAccessItem item in ContactFolderVisualFixture.Folders)
        {
            var folder = new FolderViewModel { FolderId = item.FolderId, DisplayName = item.DisplayName, LocalPath = item.LocalPath };
            // The painting flag is set only around ApplyFolderState and cleared in finally, so an
            // exception cannot leave it set.
            _qaVisualStatePainting = true;
            try
            {
                ApplyFolderState(folder, FolderSyncState.InSync);
            }
            finally
            {
                _qaVisualStatePainting = false;
            }
            ApplyFolderAccessFacts(folder, item);
            _folderViewModels.Add(folder);
        }
        // The folder view and the contact book are both refreshed from the fixture data, since the
        // states show either surface.
        _folderMembersView.LoadFolders(_folderViewModels);
        RenderContactBook();
    }

    private void QaShowFolders(FolderScopeFilter filter)
    {
        QaCloseContactFolderOverlays();
        Shell.NavigateTo("folders");
        _folderMembersView.SetFilter(filter);
    }

    private void QaShowContactsAtCapacity()
    {
        // Replaces the plan state with a free plan whose usage passes limits.ActiveCollaborators,
        // so the contacts page renders against that plan limit.
        PlanLimits limits = PlanEntitlements.Limits("free");
        _planState = new PlanState("free", false, "off", Array.Empty<string>(), 0, limits,
            new PlanUsage(2, 0, limits.ActiveCollaborators), 2000000000L, 0L, 2000000000L, null);
        QaShowContacts();
    }

    private void QaShowContacts()
    {
        QaCloseContactFolderOverlays();
        Shell.NavigateTo(ContactsRoute);
        ShowAccountWideContacts();
    }

    private void QaShowContactOffers()
    {
        QaCloseContactFolderOverlays();
        Shell.NavigateTo(TransfersRoute);
        // Both name lookups and email lookups index directly, so a fixture without user-maria or
        // user-boris throws KeyNotFoundException.
        IReadOnlyDictionary<string, string> names = ContactFolderVisualFixture.ContactNames;
        Dictionary<string, string> emails = ContactNameDirectory.BuildEmails(ContactFolderVisualFixture.Contacts);
        _contactOffers.Clear();
        _contactOffers.Add(new ContactOfferViewModel
        {
            Id = "qa-offer-1",
            FileName = "Q3 budget draft.xlsx",
            SenderDisplayName = names["user-maria"],
            SizeText = LauncherHelpers.FormatSize(2411724L),
            ExpiresText = ContactOfferPresentation.FormatExpiry(DateTimeOffset.UtcNow.AddHours(23d).ToString("O"), DateTimeOffset.UtcNow),
            SizeBytes = 2411724L,
            SenderUserId = "user-maria",
            SenderEmail = emails["user-maria"]
        });
        // The second offer has an empty SenderUserId but keeps an email, so this state shows a
        // sender without a user id. Its expiry is 6 hours out, against 23 for the first.
        _contactOffers.Add(new ContactOfferViewModel
        {
            Id = "qa-offer-2",
            FileName = "holiday-photos.zip",
            SenderDisplayName = names["user-boris"],
            SizeText = LauncherHelpers.FormatSize(48301112L),
            ExpiresText = ContactOfferPresentation.FormatExpiry(DateTimeOffset.UtcNow.AddHours(6d).ToString("O"), DateTimeOffset.UtcNow),
            SizeBytes = 48301112L,
            SenderUserId = string.Empty,
            SenderEmail = emails["user-boris"]
        });
        _transfersView.LoadContactOffers(_contactOffers.ToList());
    }

    private void QaShowSendDestination(string contactUserId)
    {
        QaCloseContactFolderOverlays();
        // Each step is skipped when the send view does not exist. The target list is emptied
        // before RefreshContactSendTargets fills it from the fixture contacts, and the contact is
        // preselected only after navigation.
        _manualSendView?.SetAccountRosterKnown(true);
        _manualSendView?.SetContactSendAvailable(true);
        _manualSendView?.LoadContactTargets(Array.Empty<SendContactTargetViewModel>());
        RefreshContactSendTargets(ContactFolderVisualFixture.Contacts);
        Shell.NavigateTo(SendRoute);
        _manualSendView?.PreselectContact(contactUserId);
    }

    private string? QaOpenContactOverflow(string contactUserId)
    {
        QaSettleLayout();
        // The ⋮ button is found by its automation id, and its flyout is read from Tag. The layout
        // is settled first so virtualized rows are realized.
        Button? button = _contactBookView.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => string.Equals(AutomationProperties.GetAutomationId(b), "ContactMoreActions_" + contactUserId, StringComparison.Ordinal));
        if (button is null)
            return "no ⋮ button is realized for contact " + contactUserId;
        if (button.Tag is not Flyout flyout)
            return "the ⋮ for contact " + contactUserId + " carries no flyout";
        flyout.ShowAt(button);
        QaSettleLayout();
        if (!flyout.IsOpen)
            return "the ⋮ flyout for contact " + contactUserId + " did not open";
        return null;
    }

    private string? QaOpenFolderOverflow(string folderId)
    {
        QaSettleLayout();
        ToggleButton? button = _folderMembersView.FindFolderOverflowButton(folderId);
        if (button is null)
            return QaOverflowFailure(folderId, "no kebab button is realized for that folder row");
        // Checking the toggle opens the row's inline actions. Success is judged by the visibility
        // of the Border whose automation id is FolderInlineActions_ plus the folder id.
        button.IsChecked = true;
        QaSettleLayout();
        if (_folderMembersView.GetVisualDescendants().OfType<Border>()
                .FirstOrDefault(border => string.Equals(AutomationProperties.GetAutomationId(border), "FolderInlineActions_" + folderId, StringComparison.Ordinal))
                ?.IsVisible != true)
            return QaOverflowFailure(folderId, "the inline actions panel did not become visible");
        return null;
    }

    private void QaSettleLayout()
    {
        // Pumps dispatcher jobs and layout about every 16 ms until the bounds are equal for three
        // checks in a row, or 3000 ms pass. The (-1, -1) start never matches, so the fastest exit
        // is four passes, roughly 64 ms. Everything runs synchronously on the calling thread.
        long deadline = Environment.TickCount64 + 3000L;
        Size lastSize = new Size(-1d, -1d);
        int stableFrames = 0;
        while (Environment.TickCount64 < deadline && stableFrames < 3)
        {
            Dispatcher.UIThread.RunJobs();
            UpdateLayout();
            Size size = Bounds.Size;
            stableFrames = size.Equals(lastSize) ? stableFrames + 1 : 0;
            lastSize = size;
            Thread.Sleep(16);
        }
    }

    private static string QaOverflowFailure(string folderId, string reason)
    {
        string message = "visual fixture could not open the folder overflow menu: " + reason;
        // The telemetry tag holds only the reason, so the same failure groups across folders. The
        // returned message adds the folder id for the caller.
        Telemetry.CaptureNotice(message, "qa-visual", new[] { "qa-overflow-" + reason });
        return message + " (folder '" + folderId + "')";
    }

    private void QaOpenAccessDrawer(string folderId, string? highlightContactUserId)
    {
        FolderAccessItem folder = ContactFolderVisualFixture.Folder(folderId);
        List<FolderAccessDeviceViewModel> devices = ContactFolderVisualFixture.OwnDevices(folderId)
            .Select(device => new FolderAccessDeviceViewModel
            {
                DeviceId = device.Item1,
                DisplayName = device.Item2,
                Initials = FolderStackAvatarViewModel.For(device.Item1, device.Item2).Initials,
                DetailText = device.Item3,
                IsEnabled = true
            })
            .ToList();
        Dictionary<string, string> names = ContactFolderVisualFixture.ContactNames
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        // The policy is resolved as if the snapshot were fresh and the session valid. A local path
        // counts only when it is non-blank.
        FolderActionPolicyResult policy = LauncherHelpers.ResolveFolderActionPolicy(ContactSnapshotHealth.Fresh, [folder], folder.FolderId,
            !string.IsNullOrWhiteSpace(folder.LocalPath), FolderSyncDirection.Unknown, FolderSessionState.Valid);
        FolderAccessDrawerHost.Load(FolderAccessViewModel.FromFolder(folder, devices, names, policy, highlightContactUserId, null,
            ContactNameDirectory.BuildEmails(ContactFolderVisualFixture.Contacts), null));
        // Uses the compact drawer layout when the window is at most 620 wide.
        FolderAccessDrawerHost.SetCompact(Bounds.Width <= 620d);
        FolderAccessDrawerHost.IsVisible = true;
    }

    private string? QaOpenRemoveContact(string contactUserId)
    {
        ContactCardViewModel? card = _contactBookView?.FindRenderedCard(contactUserId);
        if (card is null)
            return "contact " + contactUserId + " is not on the rendered page";
        // Calls the same handler the contact book raises, passing this window as sender, so the
        // real removal dialog opens.
        ContactBookRemoveContactRequested(this, card);
        return null;
    }

    private void QaOpenContactPicker(string contactUserId)
    {
        ContactFolderSnapshot snapshot = _contactStore.Current;
        // First throws when the contact is not in the current snapshot. The snapshot revision is
        // passed on to the membership picker.
        ContactListItem contact = snapshot.Contacts.First(c => string.Equals(c.ContactUserId, contactUserId, StringComparison.Ordinal));
        OpenMembershipPicker(new ContactFolderPickerViewModel(contact, snapshot.Folders), snapshot.SnapshotRevision);
    }

    #endregion
}

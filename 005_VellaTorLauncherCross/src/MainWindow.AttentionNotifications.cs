/*
 * Keeps per-account attention state (unseen transfers, pending folder invitations) and routes
 * notifications either to the in-window card or to a native OS notification.
 * CurrentAttentionLedger lazily opens a ledger for the signed-in account's scope, backed by a JSON
 * journal under "attention-v1". Every mutation (Note, Retire, Reopen, MarkSeen, SetInvitations)
 * goes through that ledger and is then pushed into `_attention` and the shell badges by
 * SyncAttentionProjection. Notifications flow from ShowNotificationCard through an optional 450 ms
 * coalescing burst into DeliverNotificationCard. In-app cards can be held back so an Info card
 * stays up for a minimum time. Account-generation and transfer-context checks drop account-scoped
 * work that completes after a sign-out.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Platform;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;


public partial class MainWindow : Window
{
    /// <summary>
    /// Returns null while a QA seed is active, while closing or tearing down, or when the context
    /// has no owner account or relay. Otherwise it returns the cached ledger while the scope is
    /// unchanged, or opens a fresh one seeded with the ids of materialized received rows.
    /// </summary>
    private AccountAttentionLedger? CurrentAttentionLedger()
    {
        // No ledger is opened while seeded, so SyncAttentionProjection never overwrites the fake
        // counts placed in `_attention`.
        if (_qaAttentionSeedActive) return null;
        var context = CaptureTransferContext();
        if (_isClosing || _accountTeardownInProgress || context.OwnerAccountId == null || context.OwnerRelay == null)
            return null;
        var scope = AccountStateScope.From(context);
        if (_attentionLedger != null && _attentionScope == scope) return _attentionLedger;
        // Switching scope first clears the previous account's badges, pending bursts and visible
        // card, so nothing from the old account leaks into the new one.
        ResetAccountAttention();
        _attentionScope = scope;
        _attentionLedger = AccountAttentionLedger.OpenCurrentScope(scope,
            new AttentionJournal(LauncherRuntimeOptions.GetVellaTorPath("attention-v1", $"{scope}.json")),
            _receivedStore.ForOwner(context).Where(IsMaterializedReceipt).Select(row => row.Id));
        // Seen beats action here, before the list UI reconciles, or a restart could briefly
        // recount a receipt this account had already acknowledged.
        _attentionLedger.ReconcileMaterialized(_receivedStore.ForOwner(context).Where(IsMaterializedReceipt).Select(row => row.Id), DateTimeOffset.UtcNow);
        // Projecting immediately makes counts restored from the journal appear on the badges
        // without waiting for the next transfer event.
        SyncAttentionProjection();
        return _attentionLedger;
    }
    /// <summary>
    /// Ledgers for a non-current account are built fresh on each call, are not cached, receive no
    /// materialized ids, and are never projected onto the badges.
    /// </summary>
    private AccountAttentionLedger? AttentionLedgerForContext(TransferOperationContext context)
    {
        if (_qaAttentionSeedActive || context.OwnerAccountId == null || context.OwnerRelay == null) return null;
        if (IsCurrentTransferContext(context)) return CurrentAttentionLedger();
        var scope = AccountStateScope.From(context);
        // A stopped account still observes its own transfer results, but never mutates a
        // journal owned by whichever account is current right now.
        return AccountAttentionLedger.OpenBackgroundScope(scope,
            new AttentionJournal(LauncherRuntimeOptions.GetVellaTorPath("attention-v1", $"{scope}.json")));
    }
    /// <summary>
    /// Clearing `_attentionStorageWarningReported` lets the next account show its own storage
    /// warning once.
    /// </summary>
    private void ResetAccountAttention()
    {
        _attentionLedger = null;
        _attentionScope = null;
        _attentionStorageWarningReported = false;
        _notificationBursts.Clear();
        _notificationDismissal?.Cancel();
        if (InAppNotificationCard != null) InAppNotificationCard.IsVisible = false;
        NativeNotifier.ResetNotificationScope();
        _attention.Reset();
        Shell.SetAttentionCount(TransfersRoute, 0);
        Shell.SetAttentionCount(ContactsRoute, 0);
        NativeNotifier.SetAttentionCount(0);
    }
    /// <summary>
    /// Does nothing when the feature is off or no ledger is open, for example while a QA seed is
    /// active.
    /// </summary>
    private void SyncAttentionProjection()
    {
        if (!FeatureFlags.AttentionModel || _attentionLedger == null) return;
        var unseen = _attentionLedger.Unseen;
        // Ids that `_attention` still shows but the ledger no longer lists as unseen are marked
        // seen first. Example: `_attention` has {a,b} and the ledger has {b,c}; a is marked seen,
        // then b and c are noted with their ledger values.
        _attention.MarkSeen(TransfersRoute, _attention.UnseenInformational(TransfersRoute).Except(unseen.Keys));
        foreach (var item in unseen)
            _attention.NoteInformational(TransfersRoute, item.Key, item.Value);
        // Invitations are replaced wholesale on the Contacts route, not merged.
        _attention.SetActionRequired(ContactsRoute, _attentionLedger.Invitations);
        // Warns once per scope when the journal could not be saved, because later saves may keep
        // failing on every call.
        if (!_attentionLedger.LastSaveSucceeded && !_attentionStorageWarningReported)
        {
            _attentionStorageWarningReported = true;
            AppendLog("[attention] local journal unavailable; in-memory counts retained, durable announcements suppressed");
            ShowInAppNotificationCard(NotificationCategory.Attention,
                Core.Localization.Loc.T("Notify_Label_Warning"),
                Core.Localization.Loc.T("Notify_AttentionStorageUnavailable"));
        }
    }
    private void ObserveVisibleTransferAttention()
    {
        if (!FeatureFlags.AttentionModel) return;
        var ledger = CurrentAttentionLedger();
        // A failed save is retried at most once every 5 seconds, even when the window is in the
        // background. Example: a failure at t=0 is retried at the first call at or after t=5 s.
        if (ledger != null && !ledger.LastSaveSucceeded && DateTimeOffset.UtcNow - _lastAttentionFlushAttempt >= TimeSpan.FromSeconds(5))
        {
            _lastAttentionFlushAttempt = DateTimeOffset.UtcNow;
            ledger.RetrySave();
        }
        // Rows are only marked seen when the window is foreground and the Transfers route is
        // showing.
        if (ledger == null || !IsWindowInForeground() || Shell.CurrentRoute != TransfersRoute) return;
        // A visible modal overlay covers the list, so rows behind it are not marked seen.
        if (HasVisibleModalOverlay()) return;
        // VirtualizingStackPanel intentionally keeps extra realized rows outside the timeline
        // viewport; those rows are not evidence that the user saw them.
        ledger.MarkSeen(_transfersView.ActuallyVisibleItemIds());
        SyncAttentionProjection();
    }
    /// <summary>
    /// Runs only in an isolated profile. It reads VELLATOR_QA_ATTENTION as comma-separated
    /// "route:count" entries.
    /// </summary>
    private void ApplyQaAttentionSeed()
    {
        if (!LauncherRuntimeOptions.IsIsolatedProfile) return;
        var spec = Environment.GetEnvironmentVariable("VELLATOR_QA_ATTENTION");
        if (string.IsNullOrWhiteSpace(spec)) return;
        foreach (var part in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var item = part.Split(':', 2);
            // Entries without a colon or with a non-integer count are skipped. Example:
            // "transfers:3" yields ids qa-transfers-0, qa-transfers-1 and qa-transfers-2.
            if (item.Length == 2 && int.TryParse(item[1], out var count))
            {
                // A negative count clamps to zero ids, but the seed flag is still set, which
                // disables the real ledger.
                var ids = Enumerable.Range(0, Math.Max(0, count)).Select(i => $"qa-{item[0]}-{i}");
                _qaAttentionSeedActive = true;
                _attention.SetActionRequired(item[0], ids);
            }
        }
    }
    private void RestoreAttentionFromDisk()
    {
        // Opening the ledger at startup projects the counts persisted in the journal.
        if (FeatureFlags.AttentionModel) CurrentAttentionLedger();
    }
    internal static IReadOnlyCollection<string> TransfersPresentIds(
        IEnumerable<string> sentIds, IEnumerable<string> incomingIds, IEnumerable<string> contactOfferIds, IEnumerable<string> receivedIds)
    {
        // Sent/contact-offer/received ids must never be counted as if they were inviter actions.
        return sentIds.Concat(incomingIds).Concat(contactOfferIds).Concat(receivedIds)
            .Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).ToList();
    }
    /// <summary>
    /// This and the similar helpers below are gated on the feature flag and tolerate a null ledger.
    /// SyncAttentionProjection still runs but returns early when no ledger is open.
    /// </summary>
    private void ApplyInvitationAttention(IEnumerable<string> unresolvedFolderIds)
    {
        if (!FeatureFlags.AttentionModel) return;
        CurrentAttentionLedger()?.SetInvitations(unresolvedFolderIds);
        SyncAttentionProjection();
    }
    /// <summary>
    /// Not gated on the feature flag. It returns false whenever no ledger can be opened, which
    /// suppresses the caller's card.
    /// </summary>
    private bool ClaimAttentionAnnouncement(string stage, string id)
    {
        var ledger = CurrentAttentionLedger();
        var claimed = ledger?.ClaimAnnouncement(stage, id) == true;
        SyncAttentionProjection();
        return claimed;
    }
    private void NoteTransferAttention(params string[] transferIds)
    {
        if (!FeatureFlags.AttentionModel) return;
        CurrentAttentionLedger()?.Note(transferIds, DateTimeOffset.UtcNow);
        SyncAttentionProjection();
    }
    private void RetireHandledTransferAttention(string transferId)
    {
        if (!FeatureFlags.AttentionModel) return;
        CurrentAttentionLedger()?.Retire(transferId);
        SyncAttentionProjection();
    }
    private void ReopenFailedTransferAttention(string transferId)
    {
        if (!FeatureFlags.AttentionModel) return;
        CurrentAttentionLedger()?.Reopen(transferId, DateTimeOffset.UtcNow);
        SyncAttentionProjection();
    }
    private void AnnounceTransferStage(string transferId, NotificationCategory stage, string title, string body)
    {
        NoteTransferAttention(transferId);
        // The transfer is noted before claiming. A card appears only when the ledger grants the
        // claim for this stage name and id.
        if (!ClaimAttentionAnnouncement(stage.ToString(), transferId)) return;
        ShowNotificationCard(stage, title, body);
    }
    internal static bool CanRetireTransferAttention(bool incomingComplete, params TransferSourceRefreshState[] sources)
        => incomingComplete && sources.All(s => s == TransferSourceRefreshState.Complete || s == TransferSourceRefreshState.NotSupported);
    private void RetireVanishedTransferAttention(IEnumerable<string> presentIds, DateTimeOffset snapshotStartedUtc)
    {
        if (!FeatureFlags.AttentionModel) return;
        // The snapshot start time is handed to the ledger together with the ids that were present.
        CurrentAttentionLedger()?.RetireVanished(presentIds, snapshotStartedUtc);
        SyncAttentionProjection();
    }
    private void ShowClipboardStatusToast(string title, string message, Func<bool> originalCurrent)
    {
        // Closing state and `originalCurrent` are checked when the toast actually runs, so a
        // posted toast is dropped if its condition changed in the meantime.
        void Show() { if (!_isClosing && originalCurrent()) ShowToast(title, message); }
        if (Dispatcher.UIThread.CheckAccess()) Show();
        else Dispatcher.UIThread.Post(Show);
    }

    private static string NotificationDisplayText(string value)
    {
        // Only rooted paths are shortened. Relative names and plain text pass through unchanged.
        if (!Path.IsPathRooted(value)) return value;
        // Trailing separators are trimmed first, so "/home/u/Docs/" becomes "Docs". A bare root
        // trims to an empty leaf, and the original value is returned.
        var leaf = Path.GetFileName(value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.IsNullOrWhiteSpace(leaf) ? value : leaf;
    }
    private void ShowNotificationCard(NotificationCategory category, string title, string body, int eventCount = 1, int priority = 0)
    {
        title = NotificationDisplayText(title);
        body = NotificationDisplayText(body);
        // Non-coalescing categories, and a card raised with a priority above the default, are
        // delivered at once and never enter a burst.
        if (!Coalesces(category) || priority > 0) { DeliverNotificationCard(category, title, body); return; }
        // A later event in the same category inside the settle window joins the pending burst
        // instead of scheduling another delivery.
        if (_notificationBursts.TryGetValue(category, out var burst)) { burst.Add(title, body, eventCount); return; }
        burst = new NotificationBurst(); burst.Add(title, body, eventCount);
        _notificationBursts.Add(category, burst);
        // The short network settle below is part of the same account-scoped work. A sign-out
        // must therefore discard a burst rather than showing another account's result later.
        _ = DeliverNotificationBurstAsync(category, burst, CaptureTransferContext());
    }
    private async Task DeliverNotificationBurstAsync(
        NotificationCategory category, NotificationBurst burst, TransferOperationContext context)
    {
        // Let the transfer list and media events settle so that a multi-file send does not
        // produce a card for every element.
        await Task.Delay(TimeSpan.FromMilliseconds(450));
        // The burst is discarded if the window is closing, the account context changed, or the
        // dictionary no longer holds this exact burst; ResetAccountAttention clears the dictionary
        // on a scope change.
        if (_isClosing || !IsCurrentTransferContext(context)
            || !_notificationBursts.TryGetValue(category, out var current) || !ReferenceEquals(current, burst))
            return;
        _notificationBursts.Remove(category);
        // A single event keeps its own body. Attention bursts build their own body, and other
        // categories use a count-formatted string.
        var body = burst.Count == 1 ? burst.Body
            : category == NotificationCategory.Attention ? burst.AttentionBody()
            : Core.Localization.Loc.TF(category switch
            {
                NotificationCategory.FolderInvitation => "Contacts_Invitations_Toast_Many",
                NotificationCategory.FileIncoming => "Notify_FileIncoming_Many",
                NotificationCategory.FileReceived => "Notify_FileReceived_Many",
                _ => "Notify_Events_Many"
            }, burst.Count);
        // The pattern `is A or B` applies to `category` only. Example: three FileReceived events
        // give a plural "Notify_FilesReceived" title for 3 and a "Notify_FileReceived_Many" body
        // for 3.
        var title = burst.Count > 1 && category is NotificationCategory.FileIncoming or NotificationCategory.FileReceived
            ? Core.Localization.Loc.TP("Notify_FilesReceived", burst.Count)
            : category == NotificationCategory.Attention ? burst.FirstTitle : burst.Title;
        DeliverNotificationCard(category, title, body);
    }
    private void DeliverNotificationCard(NotificationCategory category, string title, string body, bool userAction = false, Action<CancellationTokenSource>? onShown = null)
    {
        // The in-app card is used when the window is foreground, when the attention model is off,
        // or when the category may not leave the app.
        if (IsWindowInForeground() || !FeatureFlags.AttentionModel || !MayLeaveTheApp(category))
            ShowInAppNotificationCardFor(category, title, body, userAction, onShown);
        else if (!NativeNotifier.TryNotify(title, body, RouteFor(category), category == NotificationCategory.ShellActionWorking))
            AppendLog("[notify] native announcement unavailable; attention retained");
    }
    private void OnNativeNotificationActivated(string activationToken)
    {
        // Runs on the UI thread. Tokens that cannot be resolved are ignored; otherwise the window
        // is shown, restored from minimized, activated and navigated to the resolved route.
        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing || !NativeNotifier.TryResolveActivation(activationToken, out var route)) return;
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            Shell.NavigateTo(route);
        });
    }
    /// <summary>
    /// Counts as a modal any visible, hit-testable child of the root panel with ZIndex of 20 or
    /// more. The notification card and upload pill are excluded so they do not suppress themselves.
    /// Returns false when Content is not a Panel.
    /// </summary>
    private bool HasVisibleModalOverlay() => Content is Panel shell
        && shell.Children.Any(child => child.ZIndex >= 20 && child.IsVisible && child.IsHitTestVisible
            && child != InAppNotificationCard && child != UploadPill);
    private bool ShouldSuppressInAppNotificationCard()
    {
        var overlayPresent = HasVisibleModalOverlay();
        // A visible encryption recovery banner on the Send or Transfers route is treated like a
        // modal overlay.
        if (!overlayPresent && Shell.CurrentRoute is SendRoute or TransfersRoute
            && Shell.GetRouteView<Control>(Shell.CurrentRoute)?.FindControl<StateBannerView>("EncryptionRecoveryBanner") is { IsVisible: true })
            overlayPresent = true;
        return overlayPresent;
    }
    private void UpdateTransientOverlayVisibility()
    {
        if (ShouldSuppressInAppNotificationCard())
        {
            InAppNotificationCard.IsVisible = false;
        }
        else if (!_holdClipboardNoticeForNewAccount && _noticeDeferredPastModals.Drain() is var drained && drained != null)
        {
            ShowNotificationCard(NotificationCategory.Info, drained.Value.Item1, drained.Value.Item2);
        }
        UpdateUploadPillVisibility();
    }
    internal void ShowToastAfterModals(string title, string message, bool accountSpecific = true,
        string? key = null, string? ownerUserId = null)
    {
        // A modal may be opened before an asynchronous invite acceptance returns. The info
        // card is hidden while the modal is visible, so defer the plain toast instead of
        // letting that result disappear behind the modal.
        if (ShouldSuppressInAppNotificationCard())
        {
            DeferNotice(title, message, accountSpecific, key, ownerUserId);
            return;
        }
        ShowToast(title, message);
    }
    /// <summary>
    /// Writing to the user log first keeps the message even if the deferred notice is later
    /// dropped.
    /// </summary>
    private void DeferNotice(string title, string message, bool accountSpecific, string? key, string? ownerUserId)
    {
        // Durable disk log first, so the message is kept even if the UI card later drops the notice.
        AppendUserLog(message);
        // Stays null when the notice is not account-specific. Otherwise it checks the verified
        // user id or the captured account generation at delivery time.
        Func<bool>? current = null;
        if (accountSpecific)
        {
            if (!string.IsNullOrEmpty(ownerUserId))
                current = () => string.Equals(_verifiedUserId, ownerUserId, StringComparison.Ordinal);
            else
            {
                // Account-scoped notice captured by generation only (no verified owner) — still
                // never delivered to an unrelated account after sign-out/switch.
                var generation = _accountGeneration.Capture();
                current = () => _accountGeneration.IsCurrent(generation);
            }
        }
        _noticeDeferredPastModals.Add(title, message, current, key);
    }
    private void UpdateUploadPillVisibility()
    {
        // The pill shows while an upload is working or failed, or when it is done and advertises a
        // non-blank link id. It is hidden on the Send route and under overlays.
        var showCompleting = _uploadPillState is UploadPillState.Working or UploadPillState.Failed;
        var advertised = _uploadPillState == UploadPillState.Done
            && _uploadPillAdvertisesLink
            && !string.IsNullOrWhiteSpace(_uploadPillLinkId);
        UploadPill.IsVisible = (showCompleting || advertised) && Shell.CurrentRoute != SendRoute && !HasVisibleModalOverlay();
    }
    internal static TimeSpan InAppCardReplaceDelay(
        NotificationCategory? visibleCategory, bool visible,
        DateTime shownUtc, DateTime nowUtc, NotificationCategory incoming,
        bool incomingIsUserAction = false, bool visibleIsUserAction = false)
    {
        // No card is visible, or the incoming card is user-triggered: the new card replaces
        // immediately.
        if (!visible || incomingIsUserAction) return TimeSpan.Zero;
        // Without a user-action card on screen, a hold applies only when an Info card is visible
        // and a non-Info card arrives.
        if (!visibleIsUserAction && (visibleCategory != NotificationCategory.Info || incoming == NotificationCategory.Info))
            return TimeSpan.Zero;
        // The remaining minimum visibility time is never negative. Example: were the minimum 4 s
        // with 1 s elapsed, the delay would be 3 s.
        var remaining = InfoCardMinimumVisible - (nowUtc - shownUtc);
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
    // Categories whose hold-back task must not fire into a different account after teardown.
    internal static bool IsAccountScopedCard(NotificationCategory category)
        => category is not (NotificationCategory.Info
            or NotificationCategory.ShellActionWorking or NotificationCategory.ShellActionDone);
    private async Task ShowInAppNotificationCardLaterAsync(
        TimeSpan delay, NotificationCategory category, string title, string body, Action<CancellationTokenSource>? onShown = null)
    {
        long token;
        // Each hold takes a new sequence number under the lock, overwriting any earlier token for
        // the same category.
        lock (_heldCardTokens) _heldCardTokens[category] = token = ++_heldCardSeq;
        var generation = _accountGeneration.Capture();
        var accountScoped = IsAccountScopedCard(category);
        // Held cards pass userAction as false, and showing one may compute a further delay if the
        // visible card is still too new.
        await Task.Delay(delay);
        if (_isClosing) return;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Only the newest hold-back for this category may fire; a superseded one is dropped.
            lock (_heldCardTokens)
            {
                if (!_heldCardTokens.TryGetValue(category, out var current) || current != token) return;
                _heldCardTokens.Remove(category);
            }
            // The actual card: an account sign-out must not surface a transfer/invitation result
            // inside the next (or soon-to-be-shown) account. User-triggered cards carry no
            // account data and stay valid regardless of who is signed in.
            if (accountScoped && !_accountGeneration.IsCurrent(generation)) return;
            ShowInAppNotificationCardFor(category, title, body, false, onShown);
        });
    }
    private void ShowInAppNotificationCard(NotificationCategory category, string title, string body)
        => ShowInAppNotificationCardFor(category, title, body, false);

    private void ShowInAppNotificationCardFor(NotificationCategory category, string title, string body, bool userAction, Action<CancellationTokenSource>? onShown = null)
    {
        // Suppressed cards are dropped here, not deferred; only ShowToastAfterModals defers.
        if (ShouldSuppressInAppNotificationCard()) return;
        var delay = InAppCardReplaceDelay(_inAppCardCategory, InAppNotificationCard.IsVisible,
            _inAppCardShownUtc, DateTime.UtcNow, category, userAction, _inAppCardIsUserAction);
        if (delay > TimeSpan.Zero)
        {
            _ = ShowInAppNotificationCardLaterAsync(delay, category, title, body, onShown);
            return;
        }

        // This card supersedes any still-held one for the same category (latest-wins).
        lock (_heldCardTokens) _heldCardTokens.Remove(category);
        _inAppCardCategory = category;
        _inAppCardShownUtc = DateTime.UtcNow;
        _inAppCardIsUserAction = userAction;
        // The previous card's auto-dismiss timer is cancelled and disposed so it cannot hide this
        // card.
        _notificationDismissal?.Cancel();
        _notificationDismissal?.Dispose();
        var dismissal = _notificationDismissal = new CancellationTokenSource();
        title = NotificationDisplayText(title);
        body = NotificationDisplayText(body);
        var (accentResource, icon, labelKey, severity) = NotificationPresentation(category);
        // Dynamic theme lookups return object?; Background expects an IBrush, so the typed
        // `as` conversion is intentional (a non-brush resource falls back to "no accent").
        InAppNotificationAccent.Background = this.TryFindResource(accentResource, ActualThemeVariant, out var accent) ? accent as IBrush : null;
        InAppNotificationIcon.Text = icon;
        InAppNotificationTitle.Text = title;
        InAppNotificationBody.Text = body;
        // The accessible name combines the localized label, title and body for screen readers.
        AutomationProperties.SetName(InAppNotificationCard, $"{Core.Localization.Loc.T(labelKey)}: {title}. {body}");
        InAppNotificationCard.IsVisible = true;
        // `onShown` receives this card's dismissal source, so the caller can cancel the
        // auto-dismiss.
        onShown?.Invoke(dismissal);
        _ = DismissInAppNotificationCardAsync(dismissal);
    }
    private void InAppNotificationDismissClicked(object? sender, RoutedEventArgs e)
    {
        // Cancelling stops the pending auto-dismiss from acting on a card the user already closed.
        _notificationDismissal?.Cancel();
        InAppNotificationCard.IsVisible = false;
    }
    private async Task DismissInAppNotificationCardAsync(CancellationTokenSource dismissal)
    {
        try
        {
            // Cancellation ends the wait through OperationCanceledException, which is swallowed.
            await Task.Delay(CardDuration, dismissal.Token);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The card is hidden only if this source is still the current one and was not
                // cancelled, so a newer card stays visible.
                if (ReferenceEquals(_notificationDismissal, dismissal) && !dismissal.IsCancellationRequested)
                    InAppNotificationCard.IsVisible = false;
            });
        }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Maps a category to its accent brush resource, glyph, label key and severity. Categories not
    /// listed get the Information presentation.
    /// </summary>
    internal static (string AccentResource, string Icon, string LabelKey, NotificationType Severity)
        NotificationPresentation(NotificationCategory category) => category switch
    {
        NotificationCategory.Info or NotificationCategory.ClipboardReceived or NotificationCategory.ShellActionWorking =>
            ("SignalBrush", "ℹ", "Notify_Label_Information", NotificationType.Information),
        NotificationCategory.FolderInvitation => ("TetherBrush", "↗", "Notify_FolderInvitation_Title", NotificationType.Information),
        NotificationCategory.FileIncoming => ("SignalBrush", "↓", "Notify_Label_Information", NotificationType.Information),
        NotificationCategory.FileReceived or NotificationCategory.SyncDownload => ("TetherBrush", "✓", "Notify_Label_Success", NotificationType.Success),
        NotificationCategory.Attention or NotificationCategory.ShellActionFailed => ("WaitingBrush", "⚠", "Notify_Label_Warning", NotificationType.Warning),
        NotificationCategory.ShellActionDone => ("TetherBrush", "✓", "Notify_Label_Success", NotificationType.Success),
        _ => ("SignalBrush", "ℹ", "Notify_Label_Information", NotificationType.Information)
    };
    /// <summary>
    /// Attention, Info and SyncDownload, for example, never go to native notifications.
    /// </summary>
    internal static bool MayLeaveTheApp(NotificationCategory category) => category switch
    {
        NotificationCategory.FolderInvitation or NotificationCategory.FileIncoming
            or NotificationCategory.FileReceived or NotificationCategory.ClipboardReceived
            or NotificationCategory.ShellActionWorking or NotificationCategory.ShellActionDone
            or NotificationCategory.ShellActionFailed => true,
        _ => false
    };
    /// <summary>
    /// Gives the route opened when a native notification is activated; unlisted categories open
    /// Transfers.
    /// </summary>
    internal static string RouteFor(NotificationCategory category) => category switch
    {
        NotificationCategory.FolderInvitation => ContactsRoute,
        NotificationCategory.ClipboardReceived => HomeRoute,
        NotificationCategory.ShellActionWorking or NotificationCategory.ShellActionDone or NotificationCategory.ShellActionFailed => SendRoute,
        _ => TransfersRoute
    };
    /// <summary>
    /// Coalescing covers every category not listed, including FolderInvitation, FileIncoming,
    /// FileReceived and Attention.
    /// </summary>
    internal static bool Coalesces(NotificationCategory category) => category is not (
        NotificationCategory.Info or NotificationCategory.ClipboardReceived
        or NotificationCategory.ShellActionWorking or NotificationCategory.ShellActionDone
        or NotificationCategory.ShellActionFailed);
    /// <summary>
    /// Foreground means active, not minimized and visible; all three must hold.
    /// </summary>
    private bool IsWindowInForeground() => IsActive && WindowState != WindowState.Minimized && IsVisible;

    internal Func<string, TimeSpan, Task<ServerHealthCheckResult>> HealthCheckAsync { get; }
    private static void ReplaceAll<T>(ObservableCollection<T> target, IEnumerable<T> fresh)
    {
        // A non-list sequence is materialized before Clear, so a lazy query built over `target` is
        // not emptied before it is read.
        var items = fresh as IList<T> ?? fresh.ToList();
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }
    private void ApplyPlatformWindowIcon()
    {
        // Windows gets the Windows PNG; every other platform gets the macOS PNG.
        var icon = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "AppIcon-windows.png"
            : "AppIcon-macos.png";
        try
        {
            using var stream = AssetLoader.Open(new Uri($"avares://VellaTor.Launcher.Cross/Assets/Brand/{icon}"));
            Icon = new WindowIcon(new Bitmap(stream));
        }
        catch (Exception ex)
        {
            // On failure the error is written to stderr and the window keeps its default icon.
            Console.Error.WriteLine("[VellaTor] window icon load failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Binds Enter in each text box to its dialog's submit button.
    /// </summary>
    private void WireEnterSubmit()
    {
        // Join modal: Enter on either field or the button runs the same validated join.
        EnterSubmit.BindAll(JoinConfirmButton, JoinLinkTextBox, JoinFolderPathTextBox);
        // Rename device dialog: the dialog already leaves primary on Save; make the text box explicit too.
        EnterSubmit.Bind(RenameDeviceTextBox, RenameDeviceSaveButton);
        // Contacts rename-folder modal.
        EnterSubmit.Bind(RenameFolderTextBox, RenameFolderSaveButton);
        // Contacts invite modal: Enter in the email box creates the invite directly.
        EnterSubmit.Bind(InviteEmailTextBox, InviteCreateButton);
        // Share-link modal: Enter in the recipient email box creates the link.
        EnterSubmit.Bind(ShareLinkRecipientEmailTextBox, ShareLinkCreateButton);
        // Delete-account modal: Enter in the confirmation box requests the verification code.
        EnterSubmit.Bind(DeleteAccountEmailTextBox, DeleteAccountSendCodeButton);
    }
}

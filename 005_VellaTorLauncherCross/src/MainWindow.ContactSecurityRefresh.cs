// Held out of the build: an older contact security refresh; nothing calls it (RefreshContactClipboardSecurityAsync in MainWindow.ContactClipboardSecurity.cs does this job), it goes through _contactClipboard, a field nothing assigns, and needs ContactClipboardCoordinator.EvaluateSend(Proceed)AccountScopedAsync, the _sessionStore and _settingsStore fields, InviteService.RunAccountScopedAsync/ResolveRecipientIdentityVersionsAsync and DocumentKeyPlan, which exist nowhere.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using Sentry;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    private async Task RefreshContactSecurityAsync(
        string contactUserId,
        ContactSecurityReviewOrigin origin,
        bool openDialog,
        string? expectedInvalidatedVersion)
    {
        var progress = new ContactSecurityRefreshProgress();
        // The whole refresh, including waiting for confirmations, is capped at 15 seconds. The
        // later 10-second wait and every cancellation check share this one token.
        progress.TimeoutSource.CancelAfter(TimeSpan.FromSeconds(15));
        // Each call takes a new sequence number and publishes it as the latest. An older silent
        // contact-menu refresh that sees a different latest value stops touching the UI, so only
        // the most recent such request paints its result.
        var sequence = Interlocked.Increment(ref _contactSecurityRefreshSequence);
        progress.Id = sequence;
        Interlocked.Exchange(ref _contactSecurityRefreshLatest, sequence);
        // This overwrites any earlier entry for the same contact. The removals below use the key
        // and value pair, so an older refresh never removes the progress entry of a newer one.
        _contactSecurityProgress[contactUserId] = progress;

        // Only a silent contact-menu refresh can be superseded or timed out. Dialog-driven and
        // other origins always apply their result.
        bool IsCurrentRefresh() =>
            origin != ContactSecurityReviewOrigin.ContactMenu || openDialog ||
            !progress.TimedOut &&
            Interlocked.Read(in _contactSecurityRefreshLatest) == progress.Id;

        IReadOnlyList<RecipientIdentityVersion>? contactVersions = null;
        try
        {
            _accountSettingsService.EnsureReady("Contact security authentication");
            contactVersions =
                await _inviteService.ResolveRecipientIdentityVersionsAsync(
                    [contactUserId],
                    false,
                    TransferOperationThreadObserver.Current,
                    progress.TimeoutSource.Token);
        }
        catch
        {
            // Failures are swallowed here and only the silent contact-menu path reports
            // "unavailable". Execution then falls through with null versions and exits at the next
            // check.
            Dispatcher.UIThread.Post(() =>
            {
                if (origin == ContactSecurityReviewOrigin.ContactMenu &&
                    !openDialog &&
                    !_isClosing &&
                    !progress.TimedOut &&
                    Interlocked.Read(in _contactSecurityRefreshLatest) == progress.Id)
                    SetContactClipboardSecurity(contactUserId, Loc.T("ContactSecurity_Unavailable"), false);
            });
        }

        // Quarantined or recovery-required accounts, and an empty or failed resolution, end the
        // refresh without touching the UI.
        if (_contactSecurity.State is AccountSecurityState.Quarantined or AccountSecurityState.RecoveryRequired ||
            contactVersions is not { Count: > 0 })
        {
            _contactSecurityProgress.TryRemove(
                new KeyValuePair<string, ContactSecurityRefreshProgress>(contactUserId, progress));
            return;
        }

        try
        {
            var identityVersions = new List<RecipientIdentityVersion>();
            var stampable = new HashSet<string>(StringComparer.Ordinal);
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var resolveContext = CaptureTransferContext();
            foreach (var recipient in contactVersions)
            {
                progress.TimeoutSource.Token.ThrowIfCancellationRequested();
                RecipientIdentityReceipt? receipt = null;
                var saveReceipt = false;
                if (resolveContext.StackId is { } stackId &&
                    resolveContext.AccountId is { } accountId)
                {
                    // A cached proof is reused only when its state version is at least the
                    // server's commitment version. For example, cached 3 against server 4 forces a
                    // fresh resolve.
                    if (_sessionStore.TryGetRecipientIdentityProof(
                            stackId,
                            accountId,
                            recipient.UserId,
                            recipient.IdentityPublicKey,
                            out var cached,
                            nowMs) &&
                        cached.SecurityStateVersion >= recipient.SecurityCommitmentVersion)
                    {
                        receipt = cached;
                    }
                    else
                    {
                        receipt = await _sessionStore.ResolveRecipientIdentityReceiptAsync(
                            stackId,
                            accountId,
                            recipient.UserId,
                            recipient.IdentityPublicKey,
                            recipient.SecurityCommitmentVersion,
                            recipient.UserLastChangeUnixMs,
                            nowMs);
                        stampable.Add(recipient.UserId);
                        // The settings are saved when a new receipt arrived, or when the server
                        // moved past a cached proof that the resolve did not replace.
                        saveReceipt = receipt is not null ||
                            cached is not null && recipient.SecurityCommitmentVersion > cached.SecurityStateVersion;
                    }
                }
                if (receipt is not null)
                {
                    // This keeps one entry per recipient, so duplicate rows from the server do not
                    // raise the number of confirmations required.
                    if (!identityVersions.Any(item => item.RecipientUserId == receipt.RecipientUserId))
                        identityVersions.Add(new RecipientIdentityVersion(
                            receipt.RecipientUserId,
                            receipt.IdentityPublicKey,
                            receipt.SecurityStateVersion,
                            receipt.UserLastChangeUnixMs));
                }
                if (resolveContext.AccountId != null && saveReceipt)
                    SaveSettings();
            }
            foreach (var userId in stampable)
                MarkContactSecurityRequested(userId);

            // Confirmations are counted against this total. For example, two recipients need
            // Confirmations of at least 2.
            progress.RequestedOrMissingCount = identityVersions.Count;

            if (identityVersions.Count == 0 || _isClosing || !IsCurrentRefresh())
                return;

            var completionTask = progress.Completion.Task;
            // This waits up to 10 seconds for confirmations, or less if the 15-second timeout
            // cancels the delay first.
            var completed = await Task.WhenAny(
                Task.Delay(TimeSpan.FromSeconds(10), progress.TimeoutSource.Token),
                completionTask);
            if (_isClosing || !IsCurrentRefresh())
                return;

            var confirmed = progress.Confirmations >= identityVersions.Count;
            if (!confirmed)
            {
                // TimedOut is set before cancelling, so that IsCurrentRefresh already rejects this
                // run when the cancellation triggers its continuations.
                progress.TimedOut = true;
                await progress.TimeoutSource.CancelAsync();
                // A completion that won the race is still awaited, so any fault or cancellation it
                // carries is observed.
                if (ReferenceEquals(completed, completionTask))
                    await completionTask;
            }

            // Trusted key advances are recorded only for confirmed file-key changes. The server
            // save is skipped if the account changed while waiting.
            if (origin == ContactSecurityReviewOrigin.FileKeyChange && confirmed)
            {
                var generation = _accountGeneration.Capture();
                await _inviteService.RunAccountScopedAsync(
                    async () =>
                    {
                        var current = _appSettings;
                        SaveSettings();
                        await WaitForSettingsTransactionAsync().ConfigureAwait(false);
                        await RecordTrustedAdvancesForSettingsAsync(current).ConfigureAwait(false);
                        if (_accountGeneration.IsCurrent(generation))
                            await _settingsStore.ForceSaveServerAsync();
                    },
                    OperationCancellation.Current);
            }

            if (!_isClosing && IsCurrentRefresh())
            {
                // When the dialog is open from the contact menu, the proceed-level evaluation is
                // used. All other paths use the plain send evaluation.
                var snapshot = origin == ContactSecurityReviewOrigin.ContactMenu && openDialog
                    ? await _contactClipboard.EvaluateSendProceedAccountScopedAsync(
                        contactUserId,
                        Array.Empty<DocumentKeyPlan>())
                    : await _contactClipboard.EvaluateSendAccountScopedAsync(
                        contactUserId,
                        Array.Empty<DocumentKeyPlan>());
                Dispatcher.UIThread.Post(() =>
                {
                    // This check runs again on the UI thread because a newer refresh or a timeout
                    // may have happened after the snapshot was taken.
                    if (!IsCurrentRefresh()) return;
                    if (snapshot.State == ContactClipboardSecurityState.AuthenticationRequired)
                    {
                        EmailReminderBanner.IsVisible = false;
                        SetSessionExpiredBannerVisible(true);
                    }
                    _manualSendView.SetContactClipboardSecurity(
                        contactUserId,
                        ContactClipboardUiText.SecurityState(snapshot.State, ResolveContactDisplayName(contactUserId)),
                        snapshot.CanProceed);
                });
            }
        }
        finally
        {
            // Cancelling in finally releases the pending delay and any confirmation waiters on
            // every exit path, including early returns.
            await progress.TimeoutSource.CancelAsync();
            progress.Completion.TrySetCanceled();
            _contactSecurityProgress.TryRemove(
                new KeyValuePair<string, ContactSecurityRefreshProgress>(contactUserId, progress));
        }
    }
}

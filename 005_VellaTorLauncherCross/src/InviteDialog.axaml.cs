using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross
{
    public partial class InviteDialog : Window
    {
        private string _joinUrl = string.Empty;
        private string _shortCode = string.Empty;
        private string _inviteId = string.Empty;
        private string? _accessToken;
        private InviteService? _inviteService;
        private DispatcherTimer? _pollTimer;
        private CancellationTokenSource? _pollCts;
        private InviteDialogState _state;
        private bool _canRevoke;
        private bool _explicitCloseRequested;
        private bool _polling;
        private bool _emailDelivered;
        private bool _emailSent;
        private bool _emailPending;

        internal InviteDialogResult Result { get; private set; } = InviteDialogResult.DialogClosed;

        public InviteDialog()
        {
            InitializeComponent();
            // Retheme the e-mail pill when the system light/dark flips: its
            // brushes are resolved from the current variant, which a swap after
            // the window is up would otherwise leave frozen.
            ActualThemeVariantChanged += (_, _) =>
            {
                // Only a visible pill is rethemed; SetEmailStatus applies fresh brushes whenever
                // it shows the pill again.
                if (EmailStatusBorder?.IsVisible == true) ApplyEmailPillBrushes();
            };
            // Esc dismisses this invite dialog through its Close button.
            Helpers.EscapeDismiss.Bind(this, CloseButton);
        }

        protected override void OnOpened(EventArgs e)
        {
            // Only applied when the owner is a Window; without an owner the XAML heights stand.
            if (Owner is Window owner)
                ConstrainToOwnerHeight(owner.ClientSize.Height);
            base.OnOpened(e);
        }

        internal void ConstrainToOwnerHeight(double ownerHeight)
        {
            if (!double.IsFinite(ownerHeight) || ownerHeight <= 0)
                return;
            // Floor of 240 px, otherwise 48 px under the owner. Owner 600 gives 552, so only
            // MaxHeight drops from 760. Owner 280 gives 240, so MinHeight drops from 320 to 240.
            var safetyMargin = Math.Max(240, ownerHeight - 48);
            // The complete dialog must fit the owner before its scroll area is
            // entered; MinHeight prevents a later state transition from
            // restoring the 320 px floor on a small laptop window.
            MinHeight = Math.Min(MinHeight, safetyMargin);
            MaxHeight = Math.Min(MaxHeight, safetyMargin);
            // Shrinks the current height into the new cap so an already-open window never sits
            // taller than MaxHeight.
            Height = Math.Min(Height, MaxHeight);
        }

        /// <summary>
        /// Names the folder role this link will grant a new member. A
        /// Member-role link carries no line — its naming would be noise — so
        /// the line stays hidden.
        /// </summary>
        public void SetGrantedRole(FolderRole role)
        {
            if (GrantedRoleText == null) return;
            // Member and any other role leave the line hidden.
            var visible = role is FolderRole.Reader or FolderRole.Contributor;
            GrantedRoleText.IsVisible = visible;
            if (!visible) return;
            GrantedRoleText.Text = Loc.TF(
                "Invite_LinkGrantsRole",
                Loc.T(ContactFolderVocabulary.RoleResourceKey(role)));
        }

        public void SetEmailStatus(string email, bool emailSent, bool emailPending)
        {
            if (EmailStatusText == null) return;
            // Computed before the empty-text check. A blank or whitespace address therefore clears
            // the flag, and the pill is hidden.
            _emailDelivered = !string.IsNullOrWhiteSpace(email)
                && (emailSent || emailPending);
            var text = FormatEmailStatus(email, emailSent, emailPending);
            if (text == null)
            {
                EmailStatusBorder.IsVisible = false;
                return;
            }
            EmailStatusText.Text = text;
            // Stored only when the pill is shown, because ApplyEmailPillBrushes reads these and is
            // also re-run on a theme change.
            _emailSent = emailSent;
            _emailPending = emailPending;
            ApplyEmailPillBrushes();
            EmailStatusBorder.IsVisible = true;
        }

        /// <summary>Applies the e-mail pill colours for the current theme. Sent=green, Pending=amber, else red.</summary>
        private void ApplyEmailPillBrushes()
        {
            // A missing resource yields a null brush rather than an exception.
            EmailStatusBorder.Background = ResourceBrush(_emailSent ? "DeliveredSurfaceBrush"
                                              : _emailPending ? "WaitingSurfaceBrush"
                                                            : "DangerSurfaceBrush");
            EmailStatusText.Foreground = ResourceBrush(_emailSent ? "DeliveredDeepBrush"
                                             : _emailPending ? "WaitingDeepBrush"
                                                           : "DangerTextBrush");
        }

        /// <summary>Resolves a named resource against the window's current theme variant, or null if absent.</summary>
        private IBrush? ResourceBrush(string key)
        {
            return this.TryFindResource(key, ActualThemeVariant, out var value)
                ? value as IBrush
                : null;
        }

        internal static string? FormatEmailStatus(string? email, bool emailSent, bool emailPending)
        {
            var trimmed = (email ?? string.Empty).Trim();
            if (trimmed.Length == 0) return null;
            return Loc.TF(emailSent ? "Invite_EmailSentFmt"
                       : emailPending ? "Invite_EmailPendingFmt"
                                    : "Invite_EmailFailedFmt", trimmed);
        }

        internal static InviteDialogState ResolvePreviewState(string? status)
        {
            // Matching ignores case and surrounding whitespace, so " Consumed " maps to Consumed
            // and null falls to the default arm.
            return status?.Trim().ToLowerInvariant() switch
            {
                "consumed" => InviteDialogState.Consumed,
                "expired" => InviteDialogState.Expired,
                "revoked" => InviteDialogState.Revoked,
                // A pending invite is still live.
                "pending" => InviteDialogState.Ready,
                // Missing/unknown preview status keeps the directly-created
                // invite dialog visible rather than inventing a terminal state.
                _ => InviteDialogState.Ready
            };
        }

        public void SetInviteData(Bitmap qrBitmap, string joinUrl, DateTimeOffset expiresAtUtc,
            string inviteId, string serverUrl, string? apiToken, string? shortCode = null, string? accessToken = null)
        {
            _joinUrl = joinUrl;
            _shortCode = shortCode ?? string.Empty;
            _inviteId = inviteId;
            _accessToken = accessToken;
            // Progress callback discarded; the dialog surfaces nothing from it.
            _inviteService = new InviteService(serverUrl, apiToken, _ => { });
            // Revoke is offered when either the invite's access token or the API token is present.
            // Both blank hides the button in every state.
            _canRevoke = !string.IsNullOrWhiteSpace(_accessToken) || !string.IsNullOrWhiteSpace(apiToken);

            QrCodeImage.Source = qrBitmap;
            JoinUrlTextBox.Text = joinUrl;
            ShortCodePanel.IsVisible = false;

            var remaining = expiresAtUtc - DateTimeOffset.UtcNow;
            // A remaining time of one minute or less, including an already-past expiry, shows the
            // "expires soon" text. For example, 90 minutes left gives the duration wording.
            ExpiryTextBlock.Text = remaining.TotalMinutes > 1
                ? Loc.TF("Invite_ExpiresIn", LauncherHelpers.FormatDurationWords(remaining))
                : Loc.T("Invite_ExpiresSoon");
            CopyLinkButton.Content = Loc.T("Invite_CopyLink");

            // State must be Ready before polling starts, or the first tick would stop the poll at
            // once.
            SetState(InviteDialogState.Ready);
            StartPolling();
        }

        private void SetState(InviteDialogState state)
        {
            _state = state;
            GeneratingPanel.IsVisible = state == InviteDialogState.Generating;
            ReadyPanel.IsVisible = state == InviteDialogState.Ready;
            // The link Copy button lives in the footer stack and is
            // state-dependent (it is meaningless for a dead invite). Leaving
            // state clears the last action's footer status with it, so
            // nothing is rendered stale.
            CopyLinkButton.IsVisible = state == InviteDialogState.Ready;
            // Leaving Ready hides the copy error text together with the button it belongs to.
            if (state != InviteDialogState.Ready) ClearCopyStatus();
            ConsumedPanel.IsVisible = state == InviteDialogState.Consumed;
            ExpiredPanel.IsVisible = state == InviteDialogState.Expired;
            RevokedPanel.IsVisible = state == InviteDialogState.Revoked;
            if (RevokeButton != null)
            {
                RevokeButton.IsVisible = _canRevoke && state == InviteDialogState.Ready;
            }
            // Only hidden on leaving Ready; a failed-revoke message stays while the invite is
            // still live.
            if (RevokeStatusTextBlock != null && state != InviteDialogState.Ready)
            {
                RevokeStatusTextBlock.IsVisible = false;
            }
        }

        private void StartPolling()
        {
            _pollCts = new CancellationTokenSource();

            _pollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(10)
            };
            // Each tick runs on the UI thread, so the state fields read in the poll need no
            // locking.
            _pollTimer.Tick += async (_, _) => await PollInviteStatusAsync();
            _pollTimer.Start();
        }

        /// <summary>Stops the status poll and cancels any in-flight poll.</summary>
        private void StopPolling()
        {
            _pollTimer?.Stop();
            _pollTimer = null;
            _pollCts?.Cancel();
            _pollCts?.Dispose();
            _pollCts = null;
        }

        private async Task PollInviteStatusAsync()
        {
            // Ticks before SetInviteData has supplied a service and id do nothing.
            if (_inviteService == null || string.IsNullOrEmpty(_inviteId)) return;
            // Catches a state reached outside the poll, such as after a revoke, on the next tick.
            if (_state != InviteDialogState.Ready)
            {
                StopPolling();
                return;
            }
            // The Tick handler is async, so the timer keeps firing while a preview request is
            // awaited. This flag drops the overlapping ticks, so there is at most one request in
            // flight.
            if (_polling) return;

            _polling = true;
            try
            {
                // Captured once per tick. StopPolling cancels this source, which aborts a request
                // still awaiting when the dialog closes or a terminal state lands.
                var ct = _pollCts?.Token ?? CancellationToken.None;
                if (ct.IsCancellationRequested) return;

                var result = await _inviteService.GetInvitePreviewAsync(_inviteId, ct);
                // A failed or empty preview is treated as transient. The state is left alone and
                // the next tick tries again.
                if (!result.IsSuccess || result.Value == null) return;

                var newState = ResolvePreviewState(result.Value.Status);
                // Ready to Ready is the usual outcome, and polling continues. Only a change
                // reaches the terminal handling below.
                if (newState == _state) return;

                ApplyPreviewState(newState, result.Value);
                // Every non-Ready state ends polling. If ApplyPreviewState closed the window,
                // OnClosing already stopped it; the repeat is harmless because StopPolling checks
                // each field for null.
                StopPolling();
            }
            finally
            {
                // Reset in finally so an early return or a thrown request cannot leave polling
                // locked out for good.
                _polling = false;
            }
        }

        /// <summary>
        /// Applies a polled invite state while the dialog is open.
        /// A consumed link is a terminal outcome for the owner, so the body names
        /// what came of it instead of silently leaving the QR up as if the link
        /// still worked: with a folder preview the recipient has been onboarded
        /// into it; without one the link was simply used.
        /// When the invite was also delivered or queued by e-mail, a consumed
        /// link closes the dialog instead.
        /// </summary>
        internal void ApplyPreviewState(InviteDialogState state, InvitePreviewResponse preview)
        {
            // Only consumption of an e-mailed or queued invite closes the dialog. Expired and
            // revoked states always stay on screen.
            if (state == InviteDialogState.Consumed && _emailDelivered)
            {
                // Closing stops the poll through OnClosing.
                Close();
                return;
            }
            if (state == InviteDialogState.Consumed)
                ConsumedTextBlock.Text = FormatConsumedStatus(preview);
            SetState(state);
        }

        internal static string FormatConsumedStatus(InvitePreviewResponse? preview)
        {
            // A whitespace-only folder name counts as absent and falls back to the plain "link
            // used" text.
            var folderName = (preview?.FolderDisplayName ?? string.Empty).Trim();
            return folderName.Length > 0
                ? Loc.TF("Invite_LinkUsedFolder", folderName)
                : Loc.T("Invite_LinkUsed");
        }

        private void NewLinkClicked(object? sender, RoutedEventArgs e)
        {
            // Set before CloseClicked, which passes it through the explicit-close policy.
            Result = InviteDialogResult.NewLinkRequested;
            // A share link was spent before the owner finished sharing it,
            // who then asked for a replacement. Value-free: only a
            // categorical tag is recorded.
            Telemetry.CaptureNotice(
                "The invite window's link was spent before the owner finished sharing it, so they asked for a replacement.",
                "invite",
                new[] { "invite-link-spent-replacement-requested" });
            CloseClicked(sender, e);
        }

        private async void RevokeClicked(object? sender, RoutedEventArgs e)
        {
            if (_inviteService == null || string.IsNullOrEmpty(_inviteId))
                return;

            // The fixed owner-revoked reason is not user-facing.
            if (RevokeButton != null)
            {
                // Disabled during the request so a second click cannot send a duplicate revoke.
                RevokeButton.IsEnabled = false;
                RevokeButton.Content = Loc.T("Invite_Revoking");
            }
            if (RevokeStatusTextBlock != null)
            {
                RevokeStatusTextBlock.IsVisible = false;
            }

            // _accessToken may be null here, for example when revoke is allowed only by the API
            // token.
            var result = await _inviteService.RevokeInviteAsync(
                _inviteId, "owner_revoked", _accessToken);

            if (result.IsSuccess)
            {
                // Revoked hides the Revoke button and clears the revoke status through SetState.
                SetState(InviteDialogState.Revoked);
                Result = InviteDialogResult.InviteRevoked;
                StopPolling();
            }
            else if (RevokeButton != null && RevokeStatusTextBlock != null)
            {
                RevokeStatusTextBlock.Text = Loc.TF(
                    "Invite_RevokeFailed", result.ErrorMessage ?? result.FailureReason.ToString());
                RevokeStatusTextBlock.IsVisible = true;
                RevokeButton.IsEnabled = true;
                RevokeButton.Content = Loc.T("Invite_Revoke");
            }
        }

        /// <summary>
        /// Raised after the invite link is genuinely on the clipboard;
        /// a failed write never raises it.
        /// </summary>
        internal event Action? LinkCopySucceeded;

        private async void CopyLinkClicked(object? sender, RoutedEventArgs e)
        {
            ClearCopyStatus();
            // An empty link must never surface as "Copied".
            if (string.IsNullOrEmpty(_joinUrl))
            {
                // Recorded as a write failure so the result and message match a real clipboard
                // failure.
                RecordCopyFailure(ClipboardCopyVerificationResult.WriteFailed);
                return;
            }
            var result = await ClipboardCopy.TrySetTextWithVerificationAsync(Clipboard, _joinUrl);
            // Anything short of a verified read-back counts as failure. LinkCopied and the event
            // are reserved for a confirmed copy.
            if (result != ClipboardCopyVerificationResult.Copied)
            {
                RecordCopyFailure(result);
                return;
            }
            Result = InviteDialogResult.LinkCopied;
            LinkCopySucceeded?.Invoke();
            if (CopyLinkButton != null)
                CopyLinkButton.Content = Loc.T("Invite_Copied");
        }

        private void RecordCopyFailure(ClipboardCopyVerificationResult result)
        {
            // Overwrites any earlier LinkCopied, so the result reflects the latest attempt.
            Result = InviteDialogResult.LinkCopyFailed;
            if (CopyLinkButton != null)
                CopyLinkButton.Content = Loc.T("Invite_CopyLink");
            // A write whose read-back could not be checked gets its own message, separate from an
            // outright failure.
            var key = result == ClipboardCopyVerificationResult.ReadbackUnavailable
                ? "Invite_CopyLinkVerificationFailed"
                : "Invite_CopyLinkFailed";
            ShowCopyStatus(Loc.T(key));
        }

        private void ShowCopyStatus(string message)
        {
            if (CopyStatusText == null) return;
            CopyStatusText.Text = message;
            CopyStatusText.IsVisible = true;
        }

        private void ClearCopyStatus()
        {
            if (CopyStatusText == null) return;
            CopyStatusText.Text = string.Empty;
            CopyStatusText.IsVisible = false;
        }

        private async void CopyCodeClicked(object? sender, RoutedEventArgs e)
        {
            // With no short code the click does nothing.
            if (!string.IsNullOrEmpty(_shortCode))
            {
                ClearCopyStatus();
                // The short code is copied without read-back verification and never changes
                // Result.
                var copied = await ClipboardCopy.TrySetTextAsync(Clipboard, _shortCode);
                if (CopyCodeButton != null)
                    CopyCodeButton.Content = Loc.T(copied ? "Invite_CodeCopied" : "Invite_CopyCode");
                if (!copied) ShowCopyStatus(Loc.T("Invite_CopyCodeFailed"));
            }
        }

        private void CloseClicked(object? sender, RoutedEventArgs e)
        {
            // The policy maps the current result for an explicit close. The flag stops OnClosing
            // from applying the window-close mapping on top.
            Result = InviteDialogResultPolicy.CompleteExplicitClose(Result);
            _explicitCloseRequested = true;
            Close();
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // Runs for every close path, so no timer or request outlives the window.
            StopPolling();
            // Title-bar, Esc-less or programmatic closes, including the consumed auto-close, take
            // the window-close mapping instead.
            if (!_explicitCloseRequested)
                Result = InviteDialogResultPolicy.CompleteWindowClose(Result);
            base.OnClosing(e);
        }
    }
}

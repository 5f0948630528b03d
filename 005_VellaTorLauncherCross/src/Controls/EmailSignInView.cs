using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Core.Auth;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

public partial class EmailSignInView : UserControl
{
    public string ServerUrl { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string PlatformName { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
    public event EventHandler<EmailVerifyOutcome>? SignedIn;
    public event EventHandler? SeePlansRequested;
    public event EventHandler<string>? InviteLinkPasted;

    // Cancels the running resend countdown; the countdown task owns and disposes its source.
    private CancellationTokenSource? _resendCooldownCts;
    // Cancelled when the flow is reset while the request is pending.
    private CancellationTokenSource? _sendCodeRequestCts;
    private bool _sendCodeInFlight;
    // Verification latch: one request at a time, and none after a success.
    private bool _verifyInFlight;
    private bool _verifyCompleted;
    // Set while the link box holds a link that arrived from outside; it is signed in only after
    // explicit confirmation. The shown text, and for an auth link its id and secret, identify it.
    private bool _unsolicitedPrefill;
    private string? _unsolicitedPrefillText;
    private string? _unsolicitedAuthId;
    private string? _unsolicitedSecret;
    private bool _unsolicitedPreviewInFlight;
    private bool _unsolicitedConfirmShown;
    // Account email from the link preview, else null (neutral confirmation wording).
    private string? _unsolicitedConfirmEmail;
    // Advanced by every Reset(); a request that finishes under an older version leaves the form alone.
    private int _flowVersion;
    // Resource key of the current status so it can be re-translated on culture change.
    // SetStatus() clears it.
    private string? _statusResource;
    // The culture-change refresh runs only while the control is on the visual tree.
    private bool _localizedStatusAttached;
    private bool _localizedStatusVisible;

    private bool _showLinkShortcut;
    public bool ShowLinkShortcut
    {
        get => _showLinkShortcut;
        set
        {
            _showLinkShortcut = value;
            // Null during InitializeComponent, before the named controls exist.
            if (HaveLinkButton != null)
                HaveLinkButton.IsVisible = value && !LinkPanel.IsVisible;
        }
    }

    // Set once a code was requested for the email in the box.
    private bool _codeStageHasRequestedEmail;
    // The link and code texts put in by PrefillLinkOrCode, to tell whether the user changed them.
    private string? _prefillSnapshotLink;
    private string? _prefillSnapshotCode;

    public EmailSignInView()
    {
        InitializeComponent();
        AttachedToVisualTree += (_, _) =>
        {
            _localizedStatusAttached = true;
            // Unsubscribed first so repeated attaches never leave a double subscription.
            Loc.Instance.CultureChanged -= RefreshLocalizedStatus;
            Loc.Instance.CultureChanged += RefreshLocalizedStatus;
            RefreshLocalizedStatus();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _localizedStatusAttached = false;
            Loc.Instance.CultureChanged -= RefreshLocalizedStatus;
        };
        // A prior owner bearer, when one is available, is sent along with the verification.
        VerifyCodeRequestAsync = async (serverUrl, email, code, device, timeout) =>
        {
            var client = new EmailAuthClient(serverUrl);
            // A failing provider yields no bearer rather than failing the verification.
            var prior = await ResolvePriorOwnerBearerAsync(serverUrl, device.DeviceId);
            // Read at verify time, not at construction.
            var proofFactory = KeyProofFactory;
            return await client.VerifyAsync(email, code, device, timeout, default, prior, proofFactory);
        };
        VerifyLinkRequestAsync = async (serverUrl, authId, secret, device, timeout) =>
        {
            var client = new EmailAuthClient(serverUrl);
            var prior = await ResolvePriorOwnerBearerAsync(serverUrl, device.DeviceId);
            // Read at verify time, not at construction.
            var proofFactory = KeyProofFactory;
            return await client.VerifyByLinkAsync(authId, secret, device, timeout, default, prior, proofFactory);
        };
        Helpers.EnterSubmit.Bind(EmailTextBox, SendCodeButton);
        Helpers.EnterSubmit.Bind(CodeTextBox, VerifyButton);
        // While an unsolicited link is on offer, Enter in the link box must not sign in.
        LinkTextBox.AddHandler(
            InputElement.KeyDownEvent,
            (_, e) =>
            {
                // The tunnel handler runs before the EnterSubmit binding below, so marking Enter
                // handled here stops the bubbling submit.
                if (_unsolicitedPrefill && e.Key == Key.Enter) e.Handled = true;
            },
            RoutingStrategies.Tunnel);
        // Bound after the tunnel handler above; the order of registration keeps the guard ahead of
        // the submit.
        Helpers.EnterSubmit.Bind(LinkTextBox, LinkSignInButton);
    }

    /// <summary>
    /// Replaceable so the request can be swapped; the default creates a new client per call.
    /// </summary>
    internal Func<string, string, TimeSpan, CancellationToken, Task<(EmailAuthOutcome Outcome, string? Email, int ResendAfterSeconds)>>
        StartCodeRequestAsync { get; set; } = static (serverUrl, email, timeout, ct) =>
            new EmailAuthClient(serverUrl).StartAsync(email, timeout, ct);

    internal Func<string, string, string, EmailVerifyDeviceInfo, TimeSpan, Task<(EmailAuthOutcome Outcome, EmailVerifyOutcome? Value)>>
        VerifyCodeRequestAsync { get; set; } = null!;

    internal Func<string, string, string, EmailVerifyDeviceInfo, TimeSpan, Task<(EmailAuthOutcome Outcome, EmailVerifyOutcome? Value)>>
        VerifyLinkRequestAsync { get; set; } = null!;

    /// <summary>Optional: returns a bearer of the device's current owner, sent with
    /// verification requests.</summary>
    internal Func<string, string, Task<string?>>? PriorOwnerBearerProvider { get; set; }

    /// <summary>Looks up the account a link belongs to; used only to word the unsolicited-link
    /// confirmation.</summary>
    internal Func<string, string, string, TimeSpan, Task<AuthLinkPreview>> PreviewLinkRequestAsync { get; set; } = static (serverUrl, authId, secret, timeout) =>
        new EmailAuthClient(serverUrl).PreviewLinkAsync(authId, secret, timeout);

    /// <summary>Optional proof factory attached to verification requests.</summary>
    internal DeviceKeyProofClient.ProofFactory? KeyProofFactory { get; set; }

    internal Func<string?>? AccountSwitchDeviceIdProvider { get; set; }

    internal Func<IReadOnlyList<string>>? AccountSwitchPriorDeviceIdsProvider { get; set; }

    internal Func<IReadOnlyList<string>>? RebindableEmptyFolderIdsProvider { get; set; }

    internal bool AddsEmailToSignedInAccount { get; set; }

    internal static string CodeSentStatusKey(bool addsEmailToSignedInAccount) =>
        addsEmailToSignedInAccount ? "SignIn_Status_CodeSentAddEmail" : "SignIn_Status_CodeSent";

    private async Task<string?> ResolvePriorOwnerBearerAsync(string serverUrl, string deviceId)
    {
        if (PriorOwnerBearerProvider is null) return null;
        // Any exception from the provider is swallowed and treated as no bearer.
        try { return await PriorOwnerBearerProvider(serverUrl, deviceId); }
        catch { return null; }
    }

    // ---- Reset / focus ---------------------------------------------------

    /// <summary>
    /// Moves focus to the first usable field. An unsolicited link offer leaves focus alone.
    /// </summary>
    internal void FocusInitialControl()
    {
        // An unsolicited offer keeps focus out of the form so Enter or typing cannot act on it.
        if (_unsolicitedPrefill) return;
        if (LinkTextBox.IsEffectivelyVisible && LinkTextBox.IsEffectivelyEnabled)
        {
            LinkTextBox.Focus();
            return;
        }
        // The code field gets focus only when a code was requested for a valid email still in the
        // box.
        if (_codeStageHasRequestedEmail
            && EmailAuthValidation.IsValidEmail(EmailTextBox.Text ?? string.Empty)
            && CodeTextBox.IsEffectivelyVisible && CodeTextBox.IsEffectivelyEnabled)
        {
            CodeTextBox.Focus();
            return;
        }
        if (EmailTextBox.IsEffectivelyVisible && EmailTextBox.IsEffectivelyEnabled)
            EmailTextBox.Focus();
    }

    /// <summary>
    /// Clears the flow back to its first facet, so a new session never starts mid-flow.
    /// </summary>
    /// <param name="linkFirst">Show the link panel instead of the email panel.</param>
    public void Reset(bool linkFirst = false)
    {
        _prefillSnapshotLink = null;
        _unsolicitedPrefill = false;
        _unsolicitedPrefillText = null;
        _unsolicitedAuthId = _unsolicitedSecret = null;
        _unsolicitedPreviewInFlight = false;
        HideUnsolicitedConfirm();
        _codeStageHasRequestedEmail = false;
        // Advancing the version makes every pending send, preview and verify finish without
        // touching the form.
        _flowVersion++;
        // Cancelled here but disposed by the send handler, which owns the source.
        _sendCodeRequestCts?.Cancel();
        _sendCodeRequestCts = null;
        _sendCodeInFlight = false;
        // The latch is opened directly, because EndVerification from the superseded request will
        // skip it.
        _verifyInFlight = false;
        _verifyCompleted = false;
        _resendCooldownCts?.Cancel();
        _resendCooldownCts = null;
        EmailTextBox.Text = string.Empty;
        CodeTextBox.Text = string.Empty;
        CodePanel.IsVisible = false;
        LinkTextBox.Text = string.Empty;
        LinkKindTextBlock.Text = string.Empty;
        LinkKindTextBlock.IsVisible = false;
        SetStatus(string.Empty, false);
        SeePlansButton.IsVisible = false;
        SendCodeButton.IsEnabled = true;
        SendCodeButton.Content = Loc.T("SignIn_SendCode");
        VerifyButton.IsEnabled = true;
        VerifyButton.Content = Loc.T("SignIn_VerifyAndContinue");
        LinkSignInButton.IsEnabled = true;
        LinkSignInButton.Content = Loc.T("SignIn_SignInWithLinkOrCode");
        ShowFlow(linkFirst);
    }

    /// <summary>
    /// Puts a link or a bare one-time code into the form. A bare code opens the code field and
    /// asks for the email it was sent to.
    /// </summary>
    public void PrefillLinkOrCode(string raw)
    {
        // Cleared first so IsUntouchedPrefill is false while the boxes are being filled.
        _codeStageHasRequestedEmail = false;
        _prefillSnapshotLink = null;
        LinkTextBox.Text = raw;
        if (AuthLinkParser.Classify(raw, out _, out _, out var code) == PastedAuthInputKind.Code)
        {
            ShowFlow(false);
            // Classify returned Code, so code is set here.
            CodeTextBox.Text = code!;
            CodePanel.IsVisible = true;
            SetStatus(Loc.T("SignIn_Status_CodeNeedsEmail"), true);
            EmailTextBox.Focus();
        }
        else
        {
            ShowFlow(true);
            UpdateLinkKind(raw);
            // An unsolicited link is an offer; focus stays out of it.
            if (!_unsolicitedPrefill) LinkTextBox.Focus();
        }
        // Snapshots are taken last, after the code box may have been filled, so both compare
        // against the final prefill.
        _prefillSnapshotLink = LinkTextBox.Text ?? string.Empty;
        _prefillSnapshotCode = CodeTextBox.Text ?? string.Empty;
    }

    /// <summary>
    /// True while the prefilled link and code are unchanged and no email was typed.
    /// </summary>
    internal bool IsUntouchedPrefill =>
        _prefillSnapshotLink is not null
        && string.Equals(LinkTextBox.Text ?? string.Empty, _prefillSnapshotLink, StringComparison.Ordinal)
        && string.Equals(
            CodeTextBox.Text ?? string.Empty, _prefillSnapshotCode, StringComparison.Ordinal)
        && string.IsNullOrWhiteSpace(EmailTextBox.Text);

    /// <summary>Resets and prefills with a link that arrived from outside, marking it as an offer
    /// that is signed in only after confirmation. Returns false when a sign-in was already in
    /// progress and the link was not shown.</summary>
    internal bool ShowUnsolicitedLink(string url)
    {
        // Only an untouched form may be replaced.
        var showable = !IsUserInFlowForClose;
        if (showable)
        {
            // Reset() advances the flow version, so any pending request from the previous session
            // leaves this offer alone.
            Reset(linkFirst: true);
            // Set before PrefillLinkOrCode so ShowFlow and the prefill leave focus off the link
            // box.
            _unsolicitedPrefill = true;
            PrefillLinkOrCode(url);
            // Recorded after the prefill so the stored text is exactly what the box shows.
            _unsolicitedPrefillText = LinkTextBox.Text;
            // An auth link is identified by its id and secret; anything else by its text.
            if (AuthLinkParser.Classify(LinkTextBox.Text?.Trim() ?? string.Empty, out var authId, out var secret, out _)
                == PastedAuthInputKind.AuthLink)
            {
                _unsolicitedAuthId = authId;
                _unsolicitedSecret = secret;
            }
            // Focus can still sit in the link box from before; clearing it keeps Enter and typing
            // away from the offer.
            if (LinkTextBox.IsFocused)
                TopLevel.GetTopLevel(this)?.FocusManager?.ClearFocus();
        }
        // Shown even when the form was busy and the link was not shown, so the user learns a link
        // arrived.
        SetLocalizedStatus("SignIn_Status_LinkFromOutside", true);
        return showable;
    }

    private EmailVerifyDeviceInfo DeviceInfo()
    {
        return new EmailVerifyDeviceInfo(
            DeviceId,
            DeviceName,
            PlatformName.ToLowerInvariant(),
            PublicKey,
            RebindableEmptyFolderIdsProvider?.Invoke());
    }

    private async void SendCodeClicked(object? sender, RoutedEventArgs e)
    {
        if (_sendCodeInFlight || !SendCodeButton.IsEnabled)
            return;

        var email = EmailTextBox.Text?.Trim() ?? string.Empty;
        if (!EmailAuthValidation.IsValidEmail(email))
        {
            SetStatus(Loc.T("SignIn_Status_InvalidEmail"), true);
            return;
        }

        var serverUrl = ServerUrl.Trim();
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            SetStatus(Loc.T("SignIn_Status_InvalidServer"), true);
            return;
        }

        _sendCodeInFlight = true;
        var requestFlowVersion = _flowVersion;
        var requestCts = new CancellationTokenSource();
        _sendCodeRequestCts = requestCts;
        SendCodeButton.IsEnabled = false;
        SendCodeButton.Content = Loc.T("SignIn_Status_SendingCode");
        var shouldRestoreSendButton = true;
        Funnel.Event("email_start_submitted");

        try
        {
            var (outcome, echoedEmail, cooldown) = await StartCodeRequestAsync(
                serverUrl, email, TimeSpan.FromSeconds(15), requestCts.Token);
            // A reply for an older flow leaves the form alone; the finally block still disposes
            // its source.
            if (requestFlowVersion != _flowVersion) return;

            switch (outcome)
            {
                case EmailAuthOutcome.CodeSent:
                    _codeStageHasRequestedEmail = true;
                    // The echoed email is passed as the server returned it, which may be null.
                    SolicitedAuthLinkTracker.Default.Record(echoedEmail);
                    CodePanel.IsVisible = true;
                    CodeTextBox.Focus();
                    SetStatus(Loc.TF(CodeSentStatusKey(AddsEmailToSignedInAccount), email), true);
                    // The countdown now owns the button, so the finally block must not re-enable
                    // it.
                    shouldRestoreSendButton = false;
                    // Not awaited; the countdown runs on the UI thread and cancels any previous
                    // one.
                    _ = RunResendCooldownAsync(cooldown);
                    break;

                // The send button is restored in this case, so the user can request again.
                case EmailAuthOutcome.TimedOut:
                    // The server may have accepted the request even though its answer never arrived,
                    // so the code field opens.
                    _codeStageHasRequestedEmail = true;
                    CodePanel.IsVisible = true;
                    SetStatus(Loc.T("SignIn_Status_RequestTimedOutCodeMayArrive"), true);
                    break;

                default:
                {
                    var text = outcome switch
                    {
                        EmailAuthOutcome.ServerBusy => Loc.T("Main_ServerBusyTryAgain"),
                        EmailAuthOutcome.EmailDeliveryFailed => Loc.T("SignIn_Status_EmailDeliveryFailed"),
                        EmailAuthOutcome.ServerUnreachable => Loc.T("SignIn_Status_ServerUnreachable"),
                        EmailAuthOutcome.ServerError => Loc.T("SignIn_Status_ServerError"),
                        EmailAuthOutcome.InvalidResponse => Loc.T("SignIn_Status_InvalidResponse"),
                        _ => Loc.T("SignIn_Status_SendCodeFailed"),
                    };
                    SetStatus(text, true);
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (requestCts.IsCancellationRequested)
        {
            // The flow was reset while the request was pending.
        }
        finally
        {
            // Only the request that still owns the field clears the in-flight state; a Reset()
            // already cleared it and a newer request may have replaced it.
            if (ReferenceEquals(_sendCodeRequestCts, requestCts))
            {
                _sendCodeRequestCts = null;
                _sendCodeInFlight = false;
                if (requestFlowVersion == _flowVersion && shouldRestoreSendButton)
                {
                    SendCodeButton.Content = Loc.T("SignIn_SendCode");
                    SendCodeButton.IsEnabled = true;
                }
            }
            // Disposed by this method in every path; Reset() only cancels it.
            requestCts.Dispose();
        }
    }

    /// <summary>
    /// Disables the Send code button for the server's cooldown window, counting down, so a
    /// too-soon re-send can't even be attempted. A newer countdown cancels the previous one.
    /// </summary>
    private async Task RunResendCooldownAsync(int seconds)
    {
        // Cancelling the old source before replacing the field makes the old loop exit without
        // re-enabling the button.
        _resendCooldownCts?.Cancel();
        var cts = new CancellationTokenSource();
        _resendCooldownCts = cts;
        try
        {
            // At least one second, so a zero or negative cooldown still shows a single tick, e.g.
            // 0 gives "(1s)" once before re-enabling.
            var remaining = Math.Max(1, seconds);
            while (remaining > 0)
            {
                SendCodeButton.IsEnabled = false;
                SendCodeButton.Content = $"{Loc.T("SignIn_SendCode")} ({remaining}s)";
                await Task.Delay(TimeSpan.FromSeconds(1), cts.Token);
                remaining--;
            }

            SendCodeButton.Content = Loc.T("SignIn_SendCode");
            SendCodeButton.IsEnabled = true;
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer cooldown or a reset; that one now owns the button.
        }
        finally
        {
            // Clears the field only if no newer countdown replaced it.
            if (ReferenceEquals(_resendCooldownCts, cts))
                _resendCooldownCts = null;
            cts.Dispose();
        }
    }

    private async void VerifyClicked(object? sender, RoutedEventArgs e)
    {
        if (!TryBeginVerification()) return;
        var requestFlowVersion = _flowVersion;
        var succeeded = false;
        var email = (EmailTextBox.Text ?? string.Empty).Trim();
        var code = (CodeTextBox.Text ?? string.Empty).Trim();
        // The latch is already taken, so this early exit must release it through EndVerification.
        if (string.IsNullOrWhiteSpace(code))
        {
            SetStatus(Loc.T("SignIn_Status_EnterCode"), true);
            EndVerification(succeeded, requestFlowVersion);
            return;
        }

        var serverUrl = ServerUrl.Trim();
        VerifyButton.IsEnabled = false;
        SetVerificationActivity("SignIn_Status_Verifying");
        try
        {
            var (outcome, value) = await VerifyWithAccountSwitchAsync(
                device => VerifyCodeRequestAsync(
                    serverUrl, email, code, device, TimeSpan.FromSeconds(15)),
                requestFlowVersion);
            // A verify that finished after a Reset() shows nothing and raises no SignedIn.
            if (requestFlowVersion == _flowVersion)
                succeeded = HandleVerifyResult(outcome, value, "code");
        }
        finally
        {
            EndVerification(succeeded, requestFlowVersion);
        }
    }

    private void HaveLinkClicked(object? sender, RoutedEventArgs e)
    {
        ShowFlow(true);
    }

    private void EmailFallbackClicked(object? sender, RoutedEventArgs e)
    {
        ShowFlow(false);
    }

    private void SeePlansClicked(object? sender, RoutedEventArgs e)
    {
        SeePlansRequested?.Invoke(this, EventArgs.Empty);
    }

    private void LinkTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Editing the box away from the unsolicited link withdraws the offer; restoring it re-arms it.
        if (_unsolicitedPrefillText is not null)
        {
            var holdsUnsolicited = BoxHoldsUnsolicitedLink((LinkTextBox.Text ?? string.Empty).Trim());
            // Restoring the exact offered link re-arms the offer but does not reopen the
            // confirmation; the next click asks again.
            if (holdsUnsolicited && !_unsolicitedPrefill)
            {
                _unsolicitedPrefill = true;
            }
            else if (!holdsUnsolicited && _unsolicitedPrefill)
            {
                _unsolicitedPrefill = false;
                HideUnsolicitedConfirm();
            }
        }
        UpdateLinkKind((LinkTextBox.Text ?? string.Empty).Trim());
    }

    private void ShowFlow(bool linkFirst)
    {
        EmailPanel.IsVisible = !linkFirst;
        HaveLinkButton.IsVisible = !linkFirst && ShowLinkShortcut;
        LinkPanel.IsVisible = linkFirst;
        EmailFallbackButton.IsVisible = linkFirst;
        if (linkFirst && !_unsolicitedPrefill)
            LinkTextBox.Focus();
    }

    private void UpdateLinkKind(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            LinkKindTextBlock.Text = string.Empty;
            LinkKindTextBlock.IsVisible = false;
            return;
        }

        var text = AuthLinkParser.Classify(raw, out _, out _, out _) switch
        {
            PastedAuthInputKind.AuthLink => Loc.T("SignIn_InputDeviceLink"),
            PastedAuthInputKind.Code => Loc.T("SignIn_InputEmailCode"),
            _ => InviteService.TryParseInviteLink(raw, out _)
                ? Loc.T("SignIn_InputFolderInvite")
                : string.Empty,
        };
        LinkKindTextBlock.Text = text;
        LinkKindTextBlock.IsVisible = !string.IsNullOrEmpty(text);
    }

    private async void LinkSignInClicked(object? sender, RoutedEventArgs e)
    {
        await SubmitLinkInputAsync(false);
    }

    private async void UnsolicitedConfirmYesClicked(object? sender, RoutedEventArgs e)
    {
        if (!_unsolicitedConfirmShown) return;
        HideUnsolicitedConfirm();
        await SubmitLinkInputAsync(true);
    }

    private void UnsolicitedConfirmCancelClicked(object? sender, RoutedEventArgs e)
    {
        HideUnsolicitedConfirm();
        DiagLog.Step("AUTH", "unsolicited link: user declined the account confirmation");
    }

    /// <summary>
    /// A bare code never needs confirmation; only an auth link or an invite link that is still the
    /// offered one does.
    /// </summary>
    private bool NeedsUnsolicitedConfirm(string raw, PastedAuthInputKind kind) =>
        _unsolicitedPrefill
        && _unsolicitedPrefillText is not null
        && BoxHoldsUnsolicitedLink(raw)
        && (kind == PastedAuthInputKind.AuthLink
            || kind == PastedAuthInputKind.Unknown && InviteService.TryParseInviteLink(raw, out _));

    private bool BoxHoldsUnsolicitedLink(string raw)
    {
        // With an id and secret on record, any text that parses to the same pair counts as the
        // offered link, so reformatting the URL keeps the offer armed.
        if (_unsolicitedAuthId is not null && _unsolicitedSecret is not null)
        {
            return AuthLinkParser.Classify(raw, out var authId, out var secret, out _) == PastedAuthInputKind.AuthLink
                && string.Equals(authId, _unsolicitedAuthId, StringComparison.Ordinal)
                && string.Equals(secret, _unsolicitedSecret, StringComparison.Ordinal);
        }
        // Without a parsed pair the comparison is on trimmed text, ordinal, so only the exact
        // prefilled text matches.
        return _unsolicitedPrefillText is not null
            && string.Equals(raw, _unsolicitedPrefillText.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Shows the confirmation for an unsolicited link. For an auth link the server is asked which
    /// account it signs in to; without an answer the wording stays neutral.
    /// </summary>
    private async Task ShowUnsolicitedConfirmAsync(PastedAuthInputKind kind, string? authId, string? secret)
    {
        // Only one preview at a time, and none while a verification runs or after one succeeded,
        // so repeated clicks cannot stack confirmations.
        if (_unsolicitedPreviewInFlight || _verifyInFlight || _verifyCompleted) return;
        var requestFlowVersion = _flowVersion;
        // Stays null for invite links and for a missing or bad server URL, giving the neutral
        // wording.
        string? email = null;
        if (kind == PastedAuthInputKind.AuthLink)
        {
            var serverUrl = ServerUrl.Trim();
            if (!string.IsNullOrWhiteSpace(serverUrl) && Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            {
                _unsolicitedPreviewInFlight = true;
                LinkSignInButton.IsEnabled = false;
                LinkSignInButton.Content = Loc.T("SignIn_Status_CheckingLink");
                AuthLinkPreview preview;
                try
                {
                    preview = await PreviewLinkRequestAsync(serverUrl, authId!, secret!, TimeSpan.FromSeconds(10));
                }
                catch (Exception ex)
                {
                    preview = new AuthLinkPreview(EmailAuthOutcome.Error, null, null);
                    DiagLog.Warn("AUTH", "link-preview threw type=" + ex.GetType().Name);
                }
                // A Reset() during the preview owns the button again, so a stale reply must not
                // re-enable or relabel it; the in-flight flag was already cleared by that Reset().
                if (requestFlowVersion != _flowVersion) return;
                _unsolicitedPreviewInFlight = false;
                LinkSignInButton.IsEnabled = true;
                LinkSignInButton.Content = Loc.T("SignIn_SignInWithLinkOrCode");
                if (preview.Outcome == EmailAuthOutcome.Verified)
                    email = preview.Email;
                else
                    ReportUnexpectedPreviewFailure(preview);
            }
        }

        if (!_unsolicitedPrefill) return;
        // Blank email from the preview is treated as no answer.
        _unsolicitedConfirmEmail = string.IsNullOrWhiteSpace(email) ? null : email;
        _unsolicitedConfirmShown = true;
        // The preview reply can land after the user edited the box away from the offer; the
        // confirmation is then dropped.
        RenderUnsolicitedConfirm();
        UnsolicitedConfirmPanel.IsVisible = true;
        LinkSignInButton.IsVisible = false;
        // Posted at background priority so layout of the newly visible panel is done before
        // scrolling to it.
        Dispatcher.UIThread.Post(() => UnsolicitedConfirmPanel.BringIntoView(), DispatcherPriority.Background);
        DiagLog.Step("AUTH", _unsolicitedConfirmEmail is null
            ? "unsolicited link: asking for confirmation without an account name"
            : "unsolicited link: asking the user to confirm the named account");
    }

    internal static bool IsExpectedPreviewFailure(AuthLinkPreview preview) =>
        preview.HttpStatus is not >= 500
        && (preview.Outcome is EmailAuthOutcome.TooManyAttempts
                or EmailAuthOutcome.LinkExpired
                or EmailAuthOutcome.ServerUnreachable
                or EmailAuthOutcome.TimedOut
                or EmailAuthOutcome.ServerBusy
            || preview.HttpStatus is 404 or 405 or 429);

    private static void ReportUnexpectedPreviewFailure(AuthLinkPreview preview)
    {
        var expected = IsExpectedPreviewFailure(preview);
        DiagLog.Warn("AUTH", $"link-preview failed outcome={preview.Outcome} status={preview.HttpStatus?.ToString() ?? "none"}");
        // Expected failures are only logged; others also go to telemetry.
        if (expected) return;
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            $"Auth link preview failed unexpectedly (outcome={preview.Outcome}, status={preview.HttpStatus?.ToString() ?? "none"}); "
            + "the unsolicited-link confirmation fell back to the neutral wording.",
            "auth-link-preview",
            new[] { "auth-link-preview-failed", preview.Outcome.ToString() });
    }

    private void RenderUnsolicitedConfirm()
    {
        UnsolicitedConfirmTextBlock.Text = _unsolicitedConfirmEmail is null
            ? Loc.T("SignIn_UnsolicitedConfirm_Neutral")
            : Loc.Instance.Format("SignIn_UnsolicitedConfirm_Account", _unsolicitedConfirmEmail);
    }

    private void HideUnsolicitedConfirm()
    {
        _unsolicitedConfirmShown = false;
        _unsolicitedConfirmEmail = null;
        UnsolicitedConfirmPanel.IsVisible = false;
        UnsolicitedConfirmTextBlock.Text = string.Empty;
        LinkSignInButton.IsVisible = true;
    }

    private async Task SubmitLinkInputAsync(bool confirmedUnsolicited)
    {
        var raw = (LinkTextBox.Text ?? string.Empty).Trim();
        var kind = AuthLinkParser.Classify(raw, out var authId, out var secret, out var code);
        // An unsolicited auth link or invite is never submitted on the first click; the click only
        // opens the confirmation.
        if (!confirmedUnsolicited && NeedsUnsolicitedConfirm(raw, kind))
        {
            await ShowUnsolicitedConfirmAsync(kind, authId, secret);
            return;
        }
        if (confirmedUnsolicited)
        {
            // The box may have changed while the confirmation was showing.
            if (!NeedsUnsolicitedConfirm(raw, kind)) return;
            DiagLog.Step("AUTH", "unsolicited link: user confirmed the account, signing in");
        }

        if (kind == PastedAuthInputKind.Unknown)
        {
            if (InviteService.TryParseInviteLink(raw, out _))
            {
                SetStatus(Loc.T("SignIn_Status_LinkingDevice"), true);
                InviteLinkPasted?.Invoke(this, raw);
                return;
            }
            SetStatus(Loc.T("SignIn_Status_NotASignInLink"), true);
            return;
        }

        // Invite links and unknown input return above without taking the latch, so they never
        // block a later verification.
        if (!TryBeginVerification()) return;
        var requestFlowVersion = _flowVersion;
        var succeeded = false;
        try
        {
            if (kind == PastedAuthInputKind.AuthLink)
            {
                var result = await CompleteWithLinkCoreAsync(authId!, secret!, "paste", requestFlowVersion);
                // A null result means the flow was reset; it counts as not succeeded, and
                // EndVerification ignores it by version anyway.
                succeeded = result == true;
                return;
            }

            var email = (EmailTextBox.Text ?? string.Empty).Trim();
            if (!EmailAuthValidation.IsValidEmail(email))
            {
                // A pasted bare code without an email moves to the email panel with the code kept,
                // rather than failing.
                ShowFlow(false);
                CodeTextBox.Text = code;
                CodePanel.IsVisible = true;
                SetStatus(Loc.T("SignIn_Status_EnterEmailThenCode"), true);
                return;
            }

            var serverUrl = ServerUrl.Trim();
            if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            {
                SetStatus(Loc.T("SignIn_Status_InvalidServer"), true);
                return;
            }

            SetVerificationActivity("SignIn_Status_Verifying");
            var (outcome, value) = await VerifyWithAccountSwitchAsync(
                device => VerifyCodeRequestAsync(serverUrl, email, code!, device, TimeSpan.FromSeconds(15)),
                requestFlowVersion);
            if (requestFlowVersion == _flowVersion)
                succeeded = HandleVerifyResult(outcome, value, "paste_code");
        }
        finally
        {
            EndVerification(succeeded, requestFlowVersion);
        }
    }

    /// <summary>
    /// Completes sign-in with an already-parsed email-auth link, under the same verification
    /// latch as the other entry points.
    /// </summary>
    public async Task<bool?> CompleteWithLinkAsync(string authId, string secret, string method = "link")
    {
        // Null when another verification is running or already succeeded.
        if (!TryBeginVerification()) return null;
        var requestFlowVersion = _flowVersion;
        var succeeded = false;
        try
        {
            var result = await CompleteWithLinkCoreAsync(authId, secret, method, requestFlowVersion);
            succeeded = result == true;
            return result;
        }
        finally
        {
            EndVerification(succeeded, requestFlowVersion);
        }
    }

    // Core of the link sign-in; the caller holds the verification latch.
    private async Task<bool?> CompleteWithLinkCoreAsync(string authId, string secret, string method, int requestFlowVersion)
    {
        var serverUrl = ServerUrl.Trim();
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            SetStatus(Loc.T("SignIn_Status_InvalidServer"), true);
            return false;
        }

        SetVerificationActivity("SignIn_Status_SigningInWithLink");
        var (outcome, value) = await VerifyWithAccountSwitchAsync(
            device => VerifyLinkRequestAsync(serverUrl, authId, secret, device, TimeSpan.FromSeconds(15)),
            requestFlowVersion);
        // Null tells callers the result belongs to an older flow and was not shown.
        if (requestFlowVersion != _flowVersion) return null;
        return HandleVerifyResult(outcome, value, method);
    }

    /// <summary>
    /// When the server reports that this device id belongs to another account, retries under
    /// device ids this profile held before, then under a fresh one.
    /// </summary>
    internal async Task<(EmailAuthOutcome outcome, EmailVerifyOutcome? value)> VerifyWithAccountSwitchAsync(
        Func<EmailVerifyDeviceInfo, Task<(EmailAuthOutcome outcome, EmailVerifyOutcome? value)>> verify,
        int requestFlowVersion)
    {
        // The first attempt always uses the current DeviceId; retries happen only when the server
        // answers ExistingDevice.
        var first = await verify(DeviceInfo());
        if (first.outcome != EmailAuthOutcome.ExistingDevice || requestFlowVersion != _flowVersion)
            return first;

        var fresh = AccountSwitchDeviceIdProvider?.Invoke();
        // Without a distinct fresh id there is nothing to switch to, so even prior ids are not
        // tried and the first refusal is returned.
        if (string.IsNullOrWhiteSpace(fresh) || string.Equals(fresh, DeviceId, StringComparison.Ordinal))
            return first;

        foreach (var prior in PriorDeviceIdHistory.RetryCandidates(
            AccountSwitchPriorDeviceIdsProvider?.Invoke(), DeviceId))
        {
            // Checked before every retry so a Reset() stops the chain; the first outcome is
            // returned and the caller discards it by version.
            if (requestFlowVersion != _flowVersion) return first;
            DiagLog.Step("AUTH", "email-verify refused this device as owned by another account; retrying under a device id this profile held before");
            var (outcome, value) = await verify(DeviceInfo() with { DeviceId = prior });
            // A refusal tied to this candidate moves on to the next one; anything else is final.
            var tryNext = outcome is EmailAuthOutcome.DeviceLimit
                or EmailAuthOutcome.PlanDeviceLimit
                or EmailAuthOutcome.BadRequest
                or EmailAuthOutcome.InvalidResponse
                or EmailAuthOutcome.ExistingDevice;
            if (!tryNext)
            {
                var success = outcome == EmailAuthOutcome.Verified;
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "Signed-out device was refused by another account's sign-in (device owned "
                    + "elsewhere); retried under a device id this profile held before: "
                    + (success ? "signed in" : outcome.ToString()) + ".",
                    "auth",
                    new[] { success ? "signin-account-switch-prior-device" : "signin-account-switch-prior-device-failed" });
                // DeviceId changes only on success and only while the same flow is current, so a
                // superseded sign-in never rebinds the device.
                if (success && requestFlowVersion == _flowVersion) DeviceId = prior;
                return (outcome, value);
            }
        }

        // Reached when every prior id was refused for candidate-specific reasons, or there were
        // none.
        if (requestFlowVersion != _flowVersion) return first;
        DiagLog.Step("AUTH", "email-verify refused this device as owned by another account; retrying under a new device id");
        var retried = await verify(DeviceInfo() with { DeviceId = fresh });
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            "Signed-out device was refused by another account's sign-in (device owned elsewhere); retried "
            + "under a new device id: " + (retried.outcome == EmailAuthOutcome.Verified
                ? "signed in" : "still refused") + ".",
            "auth",
            new[] { retried.outcome == EmailAuthOutcome.Verified
                ? "signin-account-switch-new-device" : "signin-account-switch-new-device-failed" });
        // Same rule as for prior ids: the fresh id is adopted only after a success in the current
        // flow.
        if (retried.outcome == EmailAuthOutcome.Verified && requestFlowVersion == _flowVersion)
            DeviceId = fresh;
        return retried;
    }

    /// <summary>
    /// Closed while a verify request is pending and latched once a verification has succeeded.
    /// Returns false when verification must not start.
    /// </summary>
    private bool TryBeginVerification()
    {
        // Sets the in-flight flag synchronously before any await, so two clicks in one UI turn
        // cannot both pass.
        if (_verifyInFlight || _verifyCompleted)
            return false;
        _verifyInFlight = true;
        VerifyButton.IsEnabled = false;
        LinkSignInButton.IsEnabled = false;
        SeePlansButton.IsVisible = false;
        return true;
    }

    /// <summary>
    /// Called from every verification path. On success the buttons stay disabled. A Reset() in
    /// between supersedes the request, which then leaves the latch alone.
    /// </summary>
    private void EndVerification(bool succeeded, int requestFlowVersion)
    {
        // A superseded request returns without touching the latch, because Reset() already cleared
        // it and a newer request may hold it.
        if (requestFlowVersion != _flowVersion) return;
        _verifyInFlight = false;
        // After a success the latch stays closed until ReleaseVerificationLatch or Reset(), so a
        // second sign-in cannot start.
        _verifyCompleted = succeeded;
        VerifyButton.IsEnabled = !succeeded;
        LinkSignInButton.IsEnabled = !succeeded;
        // On success the buttons keep the progress text set by HandleVerifyResult.
        if (!succeeded) RestoreVerificationButtonContent();
    }

    /// <summary>True after a successful verification until the latch is released.</summary>
    internal bool IsAwaitingSignInFinish => _verifyCompleted;

    /// <summary>
    /// Reopens the verify buttons after a completed verification and clears the status.
    /// </summary>
    public void ReleaseVerificationLatch()
    {
        _verifyInFlight = false;
        _verifyCompleted = false;
        VerifyButton.IsEnabled = true;
        LinkSignInButton.IsEnabled = true;
        RestoreVerificationButtonContent();
        SetStatus(string.Empty, false);
    }

    public void ReleaseSuccessLatchForRetry()
    {
        ReleaseVerificationLatch();
    }

    /// <summary>
    /// Returns true when sign-in succeeded and the caller may close the dialog.
    /// </summary>
    private bool HandleVerifyResult(EmailAuthOutcome outcome, EmailVerifyOutcome? value, string method)
    {
        // The plans button shows only for a plan device limit and is hidden for every other
        // result, including success.
        SeePlansButton.IsVisible = outcome == EmailAuthOutcome.PlanDeviceLimit;

        if (outcome == EmailAuthOutcome.Verified && value is not null)
        {
            DiagLog.Ok("AUTH", $"email-verify ok user={value.UserId} method={method}");
            Funnel.Event("email_verified", $"method={method}");
            // The progress text stays on the buttons while the SignedIn handler finishes sign-in.
            SetVerificationActivity("SignIn_Status_CompletingSignIn");
            SignedIn?.Invoke(this, value);
            return true;
        }

        var reason = outcome switch
        {
            EmailAuthOutcome.InvalidCode => "invalid_code",
            EmailAuthOutcome.CodeExpired => "expired",
            EmailAuthOutcome.TooManyAttempts => "too_many_attempts",
            EmailAuthOutcome.DeviceLimit => "device_limit",
            EmailAuthOutcome.PlanDeviceLimit => "plan_device_limit",
            EmailAuthOutcome.LinkExpired => "link_expired",
            EmailAuthOutcome.ServerBusy => "server_busy",
            EmailAuthOutcome.EmailDeliveryFailed => "email_delivery_failed",
            EmailAuthOutcome.GuestWorkspaceAttachFailed => "guest_workspace_attach_failed",
            EmailAuthOutcome.ExistingDevice => "existing_device",
            EmailAuthOutcome.ServerUnreachable => "transport",
            EmailAuthOutcome.ServerError => "server_error",
            EmailAuthOutcome.InvalidResponse => "invalid_response",
            EmailAuthOutcome.TimedOut => "timed_out",
            _ => "unknown",
        };
        Funnel.Event("email_verify_failed", $"reason={reason} method={method}");

        var text = outcome switch
        {
            EmailAuthOutcome.InvalidCode => Loc.T("SignIn_Error_InvalidCode"),
            EmailAuthOutcome.CodeExpired => Loc.T("SignIn_Error_CodeExpired"),
            EmailAuthOutcome.TooManyAttempts => Loc.T("SignIn_Error_TooManyAttempts"),
            EmailAuthOutcome.DeviceLimit => Loc.T("SignIn_Error_DeviceLimit"),
            EmailAuthOutcome.PlanDeviceLimit => Loc.T("SignIn_Error_PlanDeviceLimit"),
            EmailAuthOutcome.LinkExpired => Loc.T("SignIn_Error_LinkExpired"),
            EmailAuthOutcome.ServerBusy => Loc.T("Main_ServerBusyTryAgain"),
            EmailAuthOutcome.EmailDeliveryFailed => Loc.T("SignIn_Status_EmailDeliveryFailed"),
            EmailAuthOutcome.GuestWorkspaceAttachFailed => Loc.T("SignIn_Error_GuestWorkspaceAttach"),
            EmailAuthOutcome.ExistingDevice => Loc.T("Main_JoinDeviceOwnedElsewhere"),
            EmailAuthOutcome.ServerUnreachable => Loc.T("SignIn_Status_ServerUnreachable"),
            EmailAuthOutcome.ServerError => Loc.T("SignIn_Status_ServerError"),
            EmailAuthOutcome.InvalidResponse => Loc.T("SignIn_Status_InvalidResponse"),
            EmailAuthOutcome.TimedOut => Loc.T("SignIn_Status_RequestTimedOut"),
            _ => Loc.T("SignIn_Error_VerificationFailed"),
        };
        SetStatus(text, true);
        return false;
    }

    /// <summary>
    /// Shows the progress text in the status and on both sign-in buttons.
    /// </summary>
    private void SetVerificationActivity(string statusKey)
    {
        var text = Loc.T(statusKey);
        SetStatus(text, true);
        VerifyButton.Content = text;
        LinkSignInButton.Content = text;
    }

    private void RestoreVerificationButtonContent()
    {
        VerifyButton.Content = Loc.T("SignIn_VerifyAndContinue");
        LinkSignInButton.Content = Loc.T("SignIn_SignInWithLinkOrCode");
    }

    internal bool IsVerifyInFlight => _verifyInFlight;

    /// <summary>True when a request is running or the form holds anything the user started.</summary>
    internal bool IsUserInFlow =>
        _sendCodeInFlight
        || _verifyInFlight
        || _verifyCompleted
        || CodePanel.IsVisible
        || !string.IsNullOrWhiteSpace(EmailTextBox.Text)
        || !string.IsNullOrWhiteSpace(LinkTextBox.Text);

    /// <summary>Like IsUserInFlow, but an untouched prefill does not count.</summary>
    internal bool IsUserInFlowForClose =>
        _sendCodeInFlight
        || _verifyInFlight
        || _verifyCompleted
        || (!IsUntouchedPrefill && (CodePanel.IsVisible
        || !string.IsNullOrWhiteSpace(EmailTextBox.Text)
        || !string.IsNullOrWhiteSpace(LinkTextBox.Text)));

    /// <summary>
    /// Clears the status only if it still shows the given resource.
    /// </summary>
    internal void ClearLocalizedStatus(string resource)
    {
        // Guards against clearing a newer status that replaced the one the caller set.
        if (string.Equals(_statusResource, resource, StringComparison.Ordinal))
            SetStatus(string.Empty, false);
    }

    /// <summary>Shows a localized status and keeps its key for culture changes.</summary>
    /// <param name="isFailure">A failure status is shown in the danger tone; any other status clears it.</param>
    internal void SetLocalizedStatus(string resource, bool visible = true, bool isFailure = false)
    {
        SetStatus(Loc.T(resource), visible);
        StatusTextBlock.Classes.Set("danger", isFailure);
        // Stored after SetStatus, which clears the key.
        _statusResource = resource;
        _localizedStatusVisible = visible;
    }

    /// <summary>
    /// Re-translates the status and the confirmation text. Culture changes may arrive off the UI
    /// thread; the refresh is then posted to it.
    /// </summary>
    private void RefreshLocalizedStatus()
    {
        if (!_localizedStatusAttached)
            return;
        // Posts itself back, so the attached check is repeated on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // The attached flag is re-checked when the post runs, so a detach in between skips the
            // refresh.
            Dispatcher.UIThread.Post(RefreshLocalizedStatus);
            return;
        }
        if (_unsolicitedConfirmShown)
            RenderUnsolicitedConfirm();
        if (_statusResource is null)
            return;
        // Visibility follows the flag saved with the key, hidden if the translation is empty.
        StatusTextBlock.Text = Loc.T(_statusResource);
        StatusTextBlock.IsVisible = _localizedStatusVisible && !string.IsNullOrEmpty(StatusTextBlock.Text);
    }

    internal void SetStatus(string text, bool visible = true, bool isError = false)
    {
        // Direct text replaces any localized status.
        _statusResource = null;
        StatusTextBlock.Text = text;
        StatusTextBlock.IsVisible = visible && !string.IsNullOrEmpty(text);
        // An error status takes the error tone.
        StatusTextBlock.Classes.Set("error", isError);
    }

    /// <summary>Puts an address into the e-mail field.</summary>
    internal void SetEmail(string email) => EmailTextBox.Text = email;

    /// <summary>
    /// Sets the form's sign-in secret; in this passwordless form that is the one-time code field.
    /// </summary>
    internal void SetPassword(string password) => CodeTextBox.Text = password;

    /// <summary>The repeated secret of a form that asks for one; kept with the form's state.</summary>
    internal string PasswordConfirm { get; private set; } = string.Empty;

    internal void SetPasswordConfirm(string passwordConfirm) => PasswordConfirm = passwordConfirm;

    /// <summary>Whether the terms were accepted on this form.</summary>
    internal bool TermsAccepted { get; private set; }

    internal void SetTermsAccepted(bool accepted) => TermsAccepted = accepted;
}

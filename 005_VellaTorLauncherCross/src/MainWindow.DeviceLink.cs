/*
 * Opens the add-device modal with a link that lets another device join the signed-in account. It
 * checks the server URL and gets an account bearer, and sends the user to sign-in when none
 * exists. It then picks the first case that applies: a notice when the plan is at its device cap,
 * a cached device-link mint the relay still previews, a cached account-link invite that still
 * verifies, or a fresh mint. A fresh mint that fails with email-required falls back to an
 * account-link invite. A generation counter makes sure only the latest open shows the overlay.
 */
using Avalonia.Automation;
using System;
using System.Threading.Tasks;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // ----- "Add device to VellaTor" modal -----
    private async Task MintAndShowAddDeviceLinkAsync()
    {
        // Unchecked so the increment wraps at int.MaxValue instead of throwing; only equality with
        // the field is ever tested.
        int generation = unchecked(_addDeviceOpenGeneration + 1);
        _addDeviceOpenGeneration = generation;
        var relayBase = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(relayBase)
            || !Uri.TryCreate(relayBase, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_AddDevice"), Loc.T("Main_ServerUrlInvalidCheckSettings"));
            return;
        }
        // Device-link mint requires an ACCOUNT Bearer; when signed out, ask the user to sign in first.
        var apiKey = await ResolveAccountBearerAsync(RelayEndpointResolver.ResolveApiBaseUrl(relayBase));
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            // The pending action reopens this overlay once sign-in finishes, so the user comes
            // back to this flow.
            _pendingAfterSignIn = () => OpenAddDeviceOverlayAsync();
            OpenSignInDialog(useDeviceLinkLayout: true);
            return;
        }

        // At the cap, every code, link and QR field is blanked and the code and link rows are
        // hidden, so nothing from an earlier mint stays next to the subtitle.
        if (IsAtDeviceCap(_planState))
        {
            // Dropping both caches makes any later open, after the cap is lifted, mint afresh
            // instead of reusing.
            _lastDeviceLinkMint = null;
            _lastAccountLinkInvite = null;
            ResetAddDeviceCopyFeedback();
            _deviceLinkUrl = string.Empty;
            AddDeviceQrImage.Source = null;
            AddDeviceCodeText.Text = string.Empty;
            AddDeviceCodeTtlText.Text = string.Empty;
            AddDeviceLinkTextBox.Text = string.Empty;
            AutomationProperties.SetName(AddDeviceLinkTextBox, string.Empty);
            AddDeviceCopyLinkButton.IsEnabled = false;
            AddDeviceCodeSection.IsVisible = false;
            AddDeviceLinkRow.IsVisible = false;
            ShowAddDeviceSubtitle(visible: true);
            AddDeviceFootnoteText.IsVisible = false;
            AddDeviceLinkOnlyFootnoteText.IsVisible = false;
            SetAddDeviceStatus(string.Empty, warn: false);
            ShowAddDeviceMoment();
            // An open that started during the earlier await has already bumped the generation, so
            // this stale call must not show the overlay.
            if (generation != _addDeviceOpenGeneration) return;
            AddDeviceOverlay.IsVisible = true;
            return;
        }

        // Reuse a fresh device-link mint instead of minting two conflicting device links, while the
        // relay still previews it (a device that signed in with it has consumed it).
        if (_lastDeviceLinkMint is { } cachedMint
            && DeviceLinkMintPolicy.CanReuse(cachedMint, DateTimeOffset.UtcNow)
            && (await new EmailAuthClient(relayBase).PreviewLinkAsync(cachedMint.AuthId, cachedMint.Secret, TimeSpan.FromSeconds(10))).Outcome == EmailAuthOutcome.Ok)
        {
            // Reached only when policy allows reuse now and the relay preview, limited to 10
            // seconds, answered Ok; any other preview outcome falls through to the invite or a new
            // mint.
            PublishAddDeviceMint(cachedMint, fromCache: true);
            ShowAddDeviceMoment();
            if (generation != _addDeviceOpenGeneration) return;
            AddDeviceOverlay.IsVisible = true;
            return;
        }

        var fallbackAfterInviteFailure = false;
        if (_lastAccountLinkInvite is { } cachedInvite
            && DeviceLinkMintPolicy.CanReuseLink(cachedInvite.ShareUrl, cachedInvite.ExpiresAtUtc, DateTimeOffset.UtcNow))
        {
            // Reused republishes the cached invite, and HandledFailure ends this open because the
            // verifier already handled it. Any other result sets the flag and falls through to a
            // fresh mint.
            var reuse = await VerifyCachedAccountLinkInviteAsync(relayBase, cachedInvite);
            if (reuse == AccountLinkInviteReuseResult.Reused)
            {
                PublishAccountLinkInvite(cachedInvite.ShareUrl, cachedInvite.ExpiresAtUtc, fromCache: true);
                ShowAddDeviceMoment();
                if (generation != _addDeviceOpenGeneration) return;
                AddDeviceOverlay.IsVisible = true;
                return;
            }
            if (reuse == AccountLinkInviteReuseResult.HandledFailure) return;
            fallbackAfterInviteFailure = true;
        }

        ResetAddDeviceCopyFeedback();
        _deviceLinkUrl = string.Empty;
        AddDeviceCodeHeaderText.IsVisible = true;
        AddDeviceCodeText.IsVisible = true;
        AddDeviceNoCodeText.IsVisible = false;
        // Dashes act as a placeholder code, and the overlay opens before the request so the
        // loading text is visible during the mint.
        AddDeviceCodeText.Text = "------";
        AddDeviceCodeTtlText.Text = string.Empty;
        AddDeviceCopyLinkButton.IsEnabled = false;
        AddDeviceLinkTextBox.Text = string.Empty;
        AutomationProperties.SetName(AddDeviceLinkTextBox, string.Empty);
        AddDeviceQrImage.Source = null;
        AddDeviceQrLoadingText.IsVisible = true;
        SetAddDeviceStatus(string.Empty, warn: true);
        ShowAddDeviceMoment();
        if (generation != _addDeviceOpenGeneration) return;
        AddDeviceOverlay.IsVisible = true;

        var client = new DeviceLinkClient(relayBase);
        DeviceLinkOutcome outcome = DeviceLinkOutcome.ServerBusy;
        DeviceLinkValue? result = null;

        // RU-120: retry transient 503 server_busy before giving up.
        const int busyAttempts = 3;
        // Only ServerBusy is retried, with waits of 800 ms and then 1600 ms and no wait after the
        // third try. The worst case is three 15-second requests plus 2.4 seconds of delay.
        for (var attempt = 1; attempt <= busyAttempts; attempt++)
        {
            (outcome, result) = await client.CreateAsync(apiKey!, TimeSpan.FromSeconds(15));
            if (outcome != DeviceLinkOutcome.ServerBusy) break;
            if (attempt < busyAttempts)
            {
                SetAddDeviceStatus(Loc.T("Main_ServerBusyRetrying"), warn: true);
                await Task.Delay(TimeSpan.FromMilliseconds(800 * attempt));
            }
        }

        // An Ok outcome with a null result is also treated as failure and gets the default
        // message.
        if (outcome != DeviceLinkOutcome.Ok || result is null)
        {
            if (outcome == DeviceLinkOutcome.EmailRequired)
            {
                // Ready or HandledFailure means the invite path has taken over the overlay; any
                // other result falls through to the email-required message.
                var invite = await TryPopulateAccountLinkInviteAsync(relayBase, apiKey!);
                if (invite is AccountLinkInviteFallbackResult.Ready
                    or AccountLinkInviteFallbackResult.HandledFailure)
                    return;
            }

            // This point is reached only after all three attempts came back busy, so the log and
            // telemetry notice mark a final give-up.
            if (outcome == DeviceLinkOutcome.ServerBusy)
            {
                DiagLog.Warn("AUTH", "device-link mint gave up after 503 server_busy retries");
                Telemetry.CaptureNotice("device-link mint failed: server busy (503) after retries", "auth", "device-link-server-busy");
            }
            var failureMessage = outcome switch
            {
                DeviceLinkOutcome.EmailRequired => Loc.T("Main_AddEmailFirstLink"),
                DeviceLinkOutcome.Unauthorized => Loc.T("Main_DeviceNotSignedIn"),
                DeviceLinkOutcome.ServerBusy => Loc.T("Main_ServerBusyTryAgain"),
                DeviceLinkOutcome.ServerUnreachable => Loc.T("Main_CannotReachServer"),
                DeviceLinkOutcome.NotSupported => Loc.T("Main_ServerNoDeviceLinks"),
                _ => Loc.T("Main_CouldNotCreateDeviceLink"),
            };
            FailAddDeviceMint(failureMessage);
            return;
        }

        // Caching the result lets the reuse check at the top serve later opens without minting
        // again.
        _lastDeviceLinkMint = result;
        PublishAddDeviceMint(result, fromCache: false);
        // The flag means a cached invite was found unusable, so the toast explains why a new link
        // appeared.
        if (fallbackAfterInviteFailure)
            ShowToast(Loc.T("Main_ToastTitle_AddDevice"), Loc.T("Main_InviteConsumed"));
        Funnel.Event("device_link_created");
    }
}

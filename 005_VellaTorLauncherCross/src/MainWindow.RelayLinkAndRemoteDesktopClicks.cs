/*
 * Handles three main-window clicks: revoking a relay share link, opening a managed remote desktop
 * session, and completing remote desktop setup. The revoke handler captures a transfer context
 * before its first await and rechecks it, along with the closing flag, after each await. Results
 * that arrive after the window closes or the context changes are therefore dropped without a
 * toast. The remote desktop handlers disable their button while awaiting and set it again in a
 * finally block.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Microsoft.Win32;
using QRCoder;
using SkiaSharp;
using VellaTor.Core.Localization;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    private async void OnManageRelayLinkRevokeClick(object? sender, RoutedEventArgs e)
    {
        // Clicks from anything other than a Button bound to a ShareLinkItemViewModel are ignored.
        if (sender is not Button { DataContext: ShareLinkItemViewModel item }) return;
        // Trailing slashes are trimmed, so a server URL typed with or without a final '/' resolves
        // the same way. Blank text aborts before any confirmation is shown.
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl)) return;
        var linkId = item.Id;
        // Captured before the confirmation dialog, so switching context while the dialog is open
        // cancels the revoke.
        var context = CaptureTransferContext();
        if (!await ConfirmShareLinkRevokeAsync(item.FileName) || _isClosing || !IsCurrentTransferContext(context))
            return;
        try
        {
            var apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
            var bearer = await ResolveAccountBearerAsync(apiBaseUrl);
            if (_isClosing || !IsCurrentTransferContext(context)) return;
            var outcome = await _shareLinkCoordinator.RevokeAsync(serverUrl, linkId, bearer);
            // A lifecycle-ended outcome returns silently, with no toast.
            if (_isClosing || !IsCurrentTransferContext(context) || outcome.LifecycleEnded) return;
            if (outcome.NoSession)
            {
                ShowToast(Loc.T("Main_ToastTitle_Relay"), Loc.T("Main_SignInToRevoke"));
                return;
            }
            if (!outcome.Ok)
            {
                // The status is cast to int so the toast shows the numeric HTTP code.
                ShowToast(Loc.T("Main_ToastTitle_Relay"), Loc.TF("Main_RevokeFailedHttp", (int)outcome.Status));
                return;
            }
            // Local state is updated from the item before any refresh, so the card, the
            // confirmed-revocation state and the list reflect the revoke right away.
            ApplyShareLinkRevokedToRelayCard(item.SizeBytes);
            ApplyConfirmedShareLinkRevocation(linkId);
            _manageRelayLinks.Remove(item);
            SyncManageRelayLinkChrome();
            AppendUserLog("[sharelink] revoked id=" + linkId + " (manage relay)");
            // Usage is refreshed first, and the context is checked again before the share link
            // list is reloaded.
            await RefreshRelayUsageAsync();
            if (_isClosing || !IsCurrentTransferContext(context)) return;
            await RefreshShareLinksAsync(null, true, null);
        }
        catch (Exception ex)
        {
            // The failure is logged even when the context is gone; only the toast depends on the
            // context still being current.
            DiagLog.Fail("SHARELINK", "revoke", "exception", ex);
            if (_isClosing || !IsCurrentTransferContext(context)) return;
            ShowToast(Loc.T("Main_ToastTitle_Relay"), Loc.TF("Main_RevokeError", SendFailureText.PlainCause(ex)));
        }
    }

    /// <summary>
    /// Async void click handler: OpenAsync runs with no cancellation; the button is disabled while
    /// it runs and afterwards enabled only for a terminal session, as the status handler does.
    /// </summary>
    private async void OnManagedRemoteDesktopOpenClick(object? sender, RoutedEventArgs e)
    {
        // Copied into locals so the call and the finally block use the same session, even if the
        // fields change during the await.
        var session = _managedRemoteDesktopSession;
        var targetDeviceId = _managedRemoteDesktopTargetDeviceId;
        if (session == null || string.IsNullOrWhiteSpace(targetDeviceId)) return;
        ManagedRemoteDesktopOpenButton.IsEnabled = false;
        try
        {
            var viewer = RemoteDesktopBridgeCommand.GetDefaultViewer(OperatingSystem.IsMacOS());
            await session.OpenAsync(targetDeviceId, viewer, CancellationToken.None);
        }
        catch (Exception ex)
        {
            DiagLog.Fail("REMOTEDESKTOP", "open", "exception", ex);
        }
        finally
        {
            // The capability field is read after the await, so this reflects its current value.
            // The button comes back only when the session is terminal and that capability allows
            // opening.
            ManagedRemoteDesktopOpenButton.IsEnabled = session.Status.IsTerminal
                && RemoteDesktopSessionService.CanOpen(_managedRemoteDesktopTargetCapability);
        }
    }

    private async void OnManagedRemoteDesktopSetupClick(object? sender, RoutedEventArgs e)
    {
        var setup = _managedRemoteDesktopSetup;
        var scope = BuildManagedRemoteDesktopScope();
        // A missing setup service or scope is reported as signed out.
        if (setup == null || scope is null)
        {
            ManagedRemoteDesktopSetupStatusText.Text = DescribeReason("signed_out");
            return;
        }
        var password = ManagedRemoteDesktopSetupPasswordBox.Text ?? string.Empty;
        // The port must parse and lie in 1–65535. For example, "0" or "70000" reports
        // offer_malformed without disabling the button.
        if (!int.TryParse(ManagedRemoteDesktopSetupPortBox.Text, out var port) || port is < 1 or > 65535)
        {
            ManagedRemoteDesktopSetupStatusText.Text = DescribeReason("offer_malformed");
            return;
        }
        ManagedRemoteDesktopSetupButton.IsEnabled = false;
        ManagedRemoteDesktopSetupStatusText.Text = Loc.T("Main_ManagedRemoteDesktopStateAuthenticatingBackend");
        try
        {
            // The 'with' expression copies the current config and replaces only the backend port.
            var config = setup.Current with { BackendPort = port };
            var result = await setup.CompleteSetupAsync(
                scope.Value,
                config,
                password,
                CancellationToken.None);
            // The password box is cleared once the call returns, whether or not setup is ready.
            ManagedRemoteDesktopSetupPasswordBox.Text = string.Empty;
            ManagedRemoteDesktopSetupStatusText.Text = result.IsReady
                ? Loc.T("Main_ManagedRemoteDesktopSetupReady")
                : DescribeReason(result.ReasonCode);
            // A ready result starts the target; any other result stops an existing target.
            if (result.IsReady)
                _managedRemoteDesktopTarget?.Start();
            else if (_managedRemoteDesktopTarget != null)
                await _managedRemoteDesktopTarget.StopAsync();
        }
        finally
        {
            // Unlike the open button, the setup button is always re-enabled.
            ManagedRemoteDesktopSetupButton.IsEnabled = true;
        }
    }

}

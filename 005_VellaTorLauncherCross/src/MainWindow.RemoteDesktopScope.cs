/*
 * Handles the click that opens an external remote desktop viewer. It validates the remote-access
 * command surface, refreshes the bridge fields from it, launches the selected viewer at the
 * address in the text box, and shows either success or the failure message.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using System;
using VellaTor.Core;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // ----- RU-090/RU-177 Remote Desktop Bridge -----

    private async void OpenRemoteDesktopViewer_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var surface = await GetValidatedRemoteAccessCommandSurfaceAsync();
        if (surface is null)
            return;

        // The refresh runs first so the address text box holds the validated surface's value
        // before it is read.
        RefreshRemoteDesktopBridgeFrom(surface);
        var viewerAddress = RemoteDesktopViewerAddressTextBox.Text ?? string.Empty;
        // The button stays disabled during the launch so repeated clicks cannot start a second
        // one, and it is re-enabled whatever the outcome.
        RemoteDesktopOpenViewerButton.IsEnabled = false;
        var opener = await RemoteDesktopViewerLauncher.TryOpenAsync(GetSelectedRemoteDesktopViewer(), viewerAddress);
        RemoteDesktopOpenViewerButton.IsEnabled = true;
        if (opener.Ok)
        {
            RemoteDesktopViewerActionStatusText.Text = Loc.T("Main_RemoteDesktopViewerOpened");
            RemoteDesktopViewerActionStatusText.IsVisible = true;
        }
        else
        {
            RemoteDesktopViewerActionStatusText.Text = Loc.TF(
                "Main_RemoteDesktopViewerOpenFailed",
                opener.Message ?? Loc.T("Main_RemoteDesktopViewerUnavailable"));
            RemoteDesktopViewerActionStatusText.IsVisible = true;
        }
    }
}

/*
 * Keeps keyboard focus in an approval dialog on its close button rather than its default button.
 * Focus activates the dialog and focuses close, but only while the dialog is visible. It runs on
 * the window's and the dialog's Opened, and once right after wiring. Changes to the window's
 * activity and the dialog's visibility post it to the dispatcher instead of calling it directly.
 * When the default button gets focus, focus goes to close. A pointer press off close, or Tab,
 * Enter or Space from any other control, focuses the default button.
 */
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
    private void WireOverlayFocusApprovalDialog(
        Window dialog,
        Button defaultButton,
        Button close)
    {
        void Focus()
        {
            if (!dialog.IsVisible) return;
            dialog.Activate();
            close.Focus();
        }

        void OnOpened(object? sender, EventArgs e) => Focus();

        dialog.GotFocus += (_, e) =>
        {
            if (e.Source == defaultButton) close.Focus();
        };
        dialog.PointerPressed += (_, e) =>
        {
            if (!ReferenceEquals(e.Source, close)) defaultButton.Focus();
        };
        // Tunnel routing sees the key before the focused control handles it.
        dialog.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key is not (Key.Tab or Key.Enter or Key.Space)) return;
            if (!ReferenceEquals(e.Source, close) && !ReferenceEquals(e.Source, defaultButton))
                defaultButton.Focus();
        }, RoutingStrategies.Tunnel);
        this.GetObservable(IsActiveProperty).Subscribe(_ => Dispatcher.UIThread.Post(Focus, DispatcherPriority.Input));
        dialog.GetObservable(Visual.IsVisibleProperty).Subscribe(_ => Dispatcher.UIThread.Post(Focus, DispatcherPriority.Render));
        Opened += OnOpened;
        dialog.Opened += OnOpened;
        // Closing the dialog detaches both Opened handlers, so later openings of the window no
        // longer refocus it.
        dialog.Closed += (_, _) =>
        {
            Opened -= OnOpened;
            dialog.Opened -= OnOpened;
        };
        Dispatcher.UIThread.Post(Focus, DispatcherPriority.Render);
    }
}

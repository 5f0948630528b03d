/*
 * Keeps the shell's navigation labels in step with the current culture while it is in the visual
 * tree, and redraws theme-dependent parts when the theme changes.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Core;
using VellaTor.Core.Localization;
namespace VellaTor.Launcher.Cross.Controls;
public partial class AppShell : UserControl
{
    public static readonly StyledProperty<string> CurrentRouteProperty = AvaloniaProperty.Register<AppShell, string>(nameof(CurrentRoute), defaultValue: "home");
    public static readonly StyledProperty<bool> IsCollapsedProperty = AvaloniaProperty.Register<AppShell, bool>(nameof(IsCollapsed));
    /// <summary>
    /// Maps each route name to the localization key for its navigation label; "people" uses the
    /// contacts key.
    /// </summary>
    private static readonly Dictionary<string, string> NavLabelKeys = new()
    {
        ["home"] = "Shell_NavHome",
        ["send"] = "Shell_NavSend",
        ["transfers"] = "Shell_NavTransfers",
        ["folders"] = "Shell_NavFolders",
        ["people"] = "Shell_NavContacts",
        ["devices"] = "Shell_NavDevices",
        ["settings"] = "Shell_NavSettings",
    };
    private void InitializeNavigation(object sender, VisualTreeAttachmentEventArgs e)
    {
        // Removing the handler first stops a re-attach from subscribing twice, and the immediate
        // call picks up a culture chosen before attach.
        Loc.Instance.CultureChanged -= RelocalizeNavigation;
        Loc.Instance.CultureChanged += RelocalizeNavigation;
        RelocalizeNavigation();
    }
    private void ShellDetached(object sender, VisualTreeAttachmentEventArgs e)
    {
        // Unsubscribing on detach stops the static Loc.Instance from calling into a shell that is
        // no longer shown.
        Loc.Instance.CultureChanged -= RelocalizeNavigation;
    }
    private void OnThemeChanged(object? sender, EventArgs e)
    {
        UpdateThemeIcon();
        // Reapplies the stored relay health values so the status is drawn again after a theme
        // switch.
        SetRelayHealthStatus(_relayHealthy, _relayDetail);
    }
}

/*
 * Adds to the partial AppShell control a private record that groups related Avalonia elements.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Services;
using Avalonia.Markup.Xaml;

namespace VellaTor.Launcher.Cross.Controls;

public partial class AppShell : UserControl
{
    /// <summary>
    /// Bundles a pill and a corner, each a Border with its TextBlock, plus a label and its LabelKey
    /// string.
    /// </summary>
    private sealed record AttentionRow(
        Border Pill, TextBlock PillText,
        Border Corner, TextBlock CornerText,
        TextBlock Label, string LabelKey);
}

using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Non-modal educational upgrade moment banner. The surface caller
/// decides whether to show it. Closing just hides it for the current
/// surface.
/// </summary>
public partial class UpgradeMomentBanner : UserControl
{
    public string Moment { get => _moment; }
    private string _moment = string.Empty;
    private string _surface = string.Empty;

    /// <summary>
    /// Host-raised control events. Subscribers MUST unsubscribe in their
    /// own DetachedFromVisualTree to avoid leaking UI references.
    /// </summary>
    public event System.EventHandler<UpgradeMomentCtaEventArgs>? SeePlansRequested;
    public event System.EventHandler? Dismissed;

    public UpgradeMomentBanner()
    {
        InitializeComponent();
        AttachedToVisualTree += (_, _) =>
        {
            // Removing before adding keeps one subscription if the control is attached again
            // without being detached in between.
            Core.Localization.Loc.Instance.CultureChanged -= RelocalizeCopy;
            Core.Localization.Loc.Instance.CultureChanged += RelocalizeCopy;
        };
        DetachedFromVisualTree += (_, _) => Core.Localization.Loc.Instance.CultureChanged -= RelocalizeCopy;
    }

    /// <summary>
    /// Show the banner for an upgrade moment with the given copy. The copy
    /// is not retranslated when the culture changes.
    /// </summary>
    public void Show(string moment, string surface, string copy)
    {
        // Clearing the key stops a later culture change from overwriting plain copy with text from
        // an earlier ShowLocalized call.
        _copyLocalizationKey = null;
        _copyLocalizationArgs = null;
        ShowCore(moment, surface, copy);
    }

    private string? _copyLocalizationKey;
    private object[]? _copyLocalizationArgs;

    /// <summary>
    /// Culture-subscribed overload. Remembers the localization key and
    /// formatting arguments so the copy retranslates when the user
    /// switches languages while the banner is still visible.
    /// </summary>
    public void ShowLocalized(string moment, string surface, string localizationKey, params object[] args)
    {
        _copyLocalizationKey = localizationKey;
        // An empty args array is stored as null so ResolveCopy uses Loc.T, not Loc.TF.
        _copyLocalizationArgs = args is { Length: > 0 } ? args : null;
        ShowCore(moment, surface, ResolveCopy(localizationKey, _copyLocalizationArgs));
    }

    private static string ResolveCopy(string key, object[]? args)
        => args is { Length: > 0 }
            ? Core.Localization.Loc.TF(key, args)
            : Core.Localization.Loc.T(key);

    private void ShowCore(string moment, string surface, string copy)
    {
        // Counts as already shown only when visible for the same moment and surface, so re-showing
        // an unchanged banner (e.g. to refresh its copy) does not record a second "shown" event.
        var wasVisible = IsVisible &&
                         string.Equals(_moment, moment, System.StringComparison.Ordinal) &&
                         string.Equals(_surface, surface, System.StringComparison.Ordinal);
        _moment = moment;
        _surface = surface;
        CopyTextBlock.Text = copy;
        IsVisible = true;
        if (!wasVisible)
        {
            ProductAnalytics.Capture("upgrade_moment_shown", new Dictionary<string, object?>
            {
                ["moment"] = moment,
                ["surface"] = surface,
            });
        }
    }

    /// <summary>
    /// Localization hook: raised on Loc.CultureChanged. Re-resolves the key
    /// captured earlier via <see cref="ShowLocalized"/> and reassigns the
    /// copy text on the UI thread. No-op when <see cref="Show"/> was used
    /// since there is no localization key for those strings.
    /// </summary>
    private void RelocalizeCopy()
    {
        var key = _copyLocalizationKey;
        if (string.IsNullOrEmpty(key))
            return;
        var args = _copyLocalizationArgs;
        // Captures key and args in locals so the posted update uses the values current at culture
        // change, even if a later Show clears the fields before it runs.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => CopyTextBlock.Text = ResolveCopy(key, args));
    }

    public void Hide()
    {
        // Hides silently, without raising Dismissed; the moment and surface are kept for a later
        // Show.
        IsVisible = false;
    }

    private void SeePlansClicked(object? sender, RoutedEventArgs e)
    {
        // The dedupe key joins moment and surface with ":", e.g. moment "a" on surface "b" gives
        // "a:b"; only the moment is sent as a property.
        ProductAnalytics.CaptureDeduplicated(
            "upgrade_moment_clicked",
            _moment + ":" + _surface,
            new Dictionary<string, object?> { ["moment"] = _moment });
        // Do not hide here; the host decides what happens next.
        SeePlansRequested?.Invoke(this, new UpgradeMomentCtaEventArgs(_moment, _surface));
    }

    private void DismissClicked(object? sender, RoutedEventArgs e)
    {
        // Unlike Hide, this also raises Dismissed so the host learns the user closed it.
        IsVisible = false;
        Dismissed?.Invoke(this, System.EventArgs.Empty);
    }
}

/// <summary>Carrier for the moment + surface the SeePlans button intended to drive.</summary>
public sealed class UpgradeMomentCtaEventArgs : System.EventArgs
{
    public UpgradeMomentCtaEventArgs(string moment, string surface)
    {
        Moment = moment;
        Surface = surface;
    }
    public string Moment { get; }
    public string Surface { get; }
}

/*
 * Shows an update notice built from an UpdateChecker's state, offering a direct download button, a
 * Microsoft Store button or both, and hiding itself when neither route applies or the user
 * dismissed that version. BindToChecker re-applies the checker's full state on the UI thread
 * whenever a relevant property changes. ApplyState stores the URLs, version and mandatory flag
 * that the click handlers later read, and raises MandatoryChanged only when that flag flips.
 * Dismiss records the shown version so later refreshes for the same version stay hidden, unless
 * the update is mandatory.
 */
using Avalonia.Controls;
using VellaTor.Core.Localization;
using Avalonia.Interactivity;
using VellaTor.Launcher.Cross.Services;
using System;

namespace VellaTor.Launcher.Cross.Controls;

public partial class UpdateBanner : UserControl
{
    private string _downloadUrl = string.Empty;
    private string _releasePageUrl = string.Empty;
    private string _latestVersion = string.Empty;
    /// <summary>
    /// Starts null, and a null never equals a non-null version, so nothing is suppressed until
    /// Dismiss runs.
    /// </summary>
    private string _dismissedVersion;
    private string _microsoftStoreUrl = string.Empty;
    private bool _mandatory;

    internal bool Mandatory => _mandatory;

    internal event Action MandatoryChanged;

    public UpdateBanner()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Binds this banner to an UpdateChecker. When the checker
    /// reports that an update is available (or arrives late), the
    /// banner shows itself with the version number and notes.
    /// </summary>
    public void BindToChecker(UpdateChecker checker)
    {
        checker.PropertyChanged += (_, args) =>
        {
            switch (args.PropertyName)
            {
                case nameof(UpdateChecker.UpdateAvailable):
                case nameof(UpdateChecker.DirectUpdateAvailable):
                case nameof(UpdateChecker.MicrosoftStoreVersion):
                case nameof(UpdateChecker.LatestVersion):
                case nameof(UpdateChecker.Mandatory):
                case nameof(UpdateChecker.DownloadUrl):
                case nameof(UpdateChecker.ReleasePageUrl):
                case nameof(UpdateChecker.ReleaseNotes):
                case nameof(UpdateChecker.MicrosoftStoreAvailable):
                case nameof(UpdateChecker.MicrosoftStorePreferred):
                case nameof(UpdateChecker.MicrosoftStoreUrl):
                    // Posting keeps all control updates on the UI thread whichever thread raised
                    // PropertyChanged; each listed change queues its own full refresh.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyState(checker));
                    break;
            }
        };

        // Applies the current state at once, so values set before binding are shown without
        // waiting for a change.
        ApplyState(checker);
    }

    private void ApplyState(UpdateChecker checker)
    {
        ApplyState(
            checker.UpdateAvailable,
            checker.LatestVersion,
            checker.DownloadUrl,
            checker.Mandatory,
            checker.ReleaseNotes,
            checker.MicrosoftStoreAvailable,
            checker.MicrosoftStoreVersion,
            checker.MicrosoftStoreUrl,
            checker.MicrosoftStorePreferred,
            checker.DirectUpdateAvailable,
            checker.ReleasePageUrl);
    }

    internal void ApplyState(
        bool updateAvailable,
        string latestVersion,
        string downloadUrl,
        bool mandatory,
        string releaseNotes,
        bool microsoftStoreAvailable = false,
        string microsoftStoreVersion = "",
        string microsoftStoreUrl = "",
        bool microsoftStorePreferred = false,
        bool directUpdateAvailable = true,
        string releasePageUrl = "")
    {
        var microsoftStoreHref = UpdateDownloadUrlResolver.ForMicrosoftStore(microsoftStoreUrl);
        // Example: a mandatory update with the Store not preferred hides the Store button even
        // when the Store has the release; a blank resolved link hides it too.
        var microsoftStoreShown = microsoftStoreAvailable
            && (!mandatory || microsoftStorePreferred)
            && !string.IsNullOrWhiteSpace(microsoftStoreHref);

        // This early return leaves the stored fields and mandatory flag unchanged, so
        // MandatoryChanged is not raised on this path.
        if (!updateAvailable || (!directUpdateAvailable && !microsoftStoreShown))
        {
            IsVisible = false;
            return;
        }

        _downloadUrl = downloadUrl;
        _releasePageUrl = releasePageUrl;
        // The Store version is shown only when the Store route is both visible and preferred;
        // otherwise the checker's latest version is used.
        _latestVersion = microsoftStoreShown && microsoftStorePreferred
            ? microsoftStoreVersion
            : latestVersion;
        // Taken before the assignment so a flip in either direction is detected.
        var mandatoryChanged = _mandatory != mandatory;
        _mandatory = mandatory;
        _microsoftStoreUrl = microsoftStoreHref;

        // Example: after dismissing "2.1", a later non-mandatory "2.1" stays hidden, while "2.2"
        // or a mandatory "2.1" shows again.
        if (!_mandatory
            && string.Equals(_dismissedVersion, _latestVersion, StringComparison.OrdinalIgnoreCase))
        {
            IsVisible = false;
            return;
        }

        BannerTextBlock.Text = _mandatory
            ? Loc.TF("Update_RequiredMessage", _latestVersion)
            : (Loc.TF("Update_AvailableMessage", _latestVersion, string.IsNullOrWhiteSpace(releaseNotes) ? string.Empty : releaseNotes)).TrimEnd();
        DownloadButton.Content = _mandatory ? Loc.T("Update_DownloadNow") : Loc.T("Update_Download");
        MicrosoftStoreButton.IsVisible = microsoftStoreShown;
        // When the Store is preferred the version already appears in the message, so the button
        // omits it.
        MicrosoftStoreButton.Content = microsoftStorePreferred || string.IsNullOrWhiteSpace(microsoftStoreVersion)
            ? "Microsoft Store"
            : "Microsoft Store v" + microsoftStoreVersion;
        MicrosoftStoreButton.Classes.Set("primary", microsoftStoreShown && microsoftStorePreferred);
        MicrosoftStoreButton.Classes.Set("ghost", microsoftStoreShown && !microsoftStorePreferred);
        DownloadButton.IsVisible = directUpdateAvailable;
        // Together with the Store button's classes, only one visible button gets "primary": the
        // Store button when shown and preferred, otherwise the download button.
        DownloadButton.Classes.Set(
            "primary",
            directUpdateAvailable && (!microsoftStoreShown || !microsoftStorePreferred));
        DownloadButton.Classes.Set(
            "ghost",
            directUpdateAvailable && microsoftStoreShown && microsoftStorePreferred);
        // Mandatory updates cannot be dismissed, matching the guard in Dismiss.
        DismissButton.IsVisible = !_mandatory;
        IsVisible = true;

        if (mandatoryChanged)
        {
            // Raised after the banner's content and visibility are updated.
            MandatoryChanged?.Invoke();
        }
    }

    private void MicrosoftStoreClicked(object sender, RoutedEventArgs e)
    {
        // The stored link is resolved again; a blank result makes the click do nothing.
        var href = UpdateDownloadUrlResolver.ForMicrosoftStore(_microsoftStoreUrl);
        if (string.IsNullOrWhiteSpace(href))
        {
            return;
        }

        try
        {
            // Shell execution hands the link to the system's default handler; any failure is
            // swallowed, so the click simply has no effect.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(href)
            {
                UseShellExecute = true,
            });
        }
        catch
        {
        }
    }

    private void DownloadClicked(object sender, RoutedEventArgs e)
    {
        // The resolver chooses between the release page and the direct download link.
        var href = UpdateDownloadUrlResolver.ForUpdateButton(_releasePageUrl, _downloadUrl);
        if (string.IsNullOrWhiteSpace(href))
        {
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(href)
            {
                UseShellExecute = true,
            });
        }
        catch
        {
        }
    }

    private void DismissClicked(object sender, RoutedEventArgs e)
    {
        Dismiss();
    }

    internal void Dismiss()
    {
        // Dismiss can be called from outside the button, so it enforces the mandatory rule itself.
        if (_mandatory)
        {
            return;
        }

        _dismissedVersion = _latestVersion;
        IsVisible = false;
    }
}

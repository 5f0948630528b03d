using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Picker for "Restore folders from another device": lets the user choose
/// one of their other devices to pull folder mappings from.
///
/// When the caller passes an apply callback, the dialog stays open while the
/// caller applies using the selected source device, then closes with an
/// outcome. Without one, choosing a device closes the dialog with the
/// chosen device id.
/// </summary>
public partial class DeviceFolderProfileDialog : Window
{
    private readonly Func<string, Task<FolderProfileApplyDialogOutcome>>? _applyAsync;
    private bool _applying;

    /// <summary>
    /// The device_id whose folder profile the user chose.
    /// </summary>
    public string? SelectedSourceDeviceId { get; private set; }

    /// <summary>
    /// Parameterless form for the XAML designer and loader; it shows an empty list with Apply
    /// disabled.
    /// </summary>
    public DeviceFolderProfileDialog()
        : this(Array.Empty<DeviceFolderProfileItem>()) { }

    public DeviceFolderProfileDialog(
        IReadOnlyList<DeviceFolderProfileItem> profiles,
        Func<string, Task<FolderProfileApplyDialogOutcome>>? applyAsync = null)
    {
        InitializeComponent();
        _applyAsync = applyAsync;
        ProfilesList.ItemsSource = profiles.Select(profile => new ProfileRow(
                profile.DeviceId,
                profile.DeviceName,
                profile.Platform,
                Loc.TPF("RestoreFolders_FolderCount", profile.EnabledFolderCount)))
            .ToList();

        ApplyButton.IsEnabled = ProfilesList.SelectedItem is not null;
        // While an apply is in flight, any close request (title bar, Alt+F4, or Close from code)
        // is cancelled; the flag is cleared in the finally block, so closing works again once the
        // callback returns.
        Closing += (_, e) => e.Cancel |= _applying;
    }

    private sealed record ProfileRow(
        string DeviceId,
        string DeviceName,
        string Platform,
        string FolderCountText);

    /// <summary>
    /// Maps a server apply failure to a localization key. Unknown or absent
    /// failures use the generic apply failure.
    /// </summary>
    internal static string RefusalKey(DeviceFolderProfileApplyResponse response)
    {
        return response.FailureCode switch
        {
            "source_device_not_found" => "RestoreFolders_RefusedSourceGone",
            "target_device_ineligible" => "RestoreFolders_RefusedTargetIneligible",
            "source_device_is_target" => "RestoreFolders_RefusedSameDevice",
            _ when response.FailureStatusCode is 401 or 403 => "RestoreFolders_RefusedSignedOut",
            _ => "RestoreFolders_Failed",
        };
    }

    internal string? ShownError => ApplyErrorPanel.IsVisible ? ApplyErrorText.Text : null;

    /// <summary>
    /// Applies the currently highlighted profile when an apply callback is
    /// set and closes on success. Without a callback it closes immediately
    /// with the chosen device id. Errors stay in the open dialog so the user
    /// can retry.
    /// </summary>
    internal async Task ApplySelectedAsync()
    {
        // The _applying check stops a second apply from starting, for example through IsDefault
        // Enter while the button is already disabled.
        if (ProfilesList.SelectedItem is not ProfileRow row || _applying)
            return;

        SelectedSourceDeviceId = row.DeviceId;
        if (_applyAsync is null)
        {
            Close(true);
            return;
        }

        _applying = true;
        ApplyButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        ProfilesList.IsEnabled = false;
        ApplyErrorPanel.IsVisible = false;
        try
        {
            var outcome = await _applyAsync(row.DeviceId);
            // Close false means the dialog stays open; the callback's Error text, if any, is shown
            // for a retry.
            if (outcome.Close)
            {
                _applying = false;
                Close(outcome.Applied);
                return;
            }

            ApplyErrorText.Text = outcome.Error;
            // A blank or null Error leaves the panel hidden, so a failed apply can return with no
            // visible message.
            ApplyErrorPanel.IsVisible = !string.IsNullOrWhiteSpace(outcome.Error);
        }
        finally
        {
            // Runs on every exit, including after Close, so a thrown callback exception still
            // re-enables the controls before ApplyClicked shows the generic error.
            _applying = false;
            CancelButton.IsEnabled = true;
            ProfilesList.IsEnabled = true;
            // Follows the current selection rather than simply re-enabling, since the list can
            // have no selected row at this point.
            ApplyButton.IsEnabled = ProfilesList.SelectedItem is not null;
        }
    }

    private async void ApplyClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            await ApplySelectedAsync();
        }
        catch (Exception exception)
        {
            // Unexpected apply/mapping failures must not surface as an
            // unobserved async void apply-button escape.
            Telemetry.CaptureError("Folder selection apply handler failed", exception);
            ApplyErrorText.Text = Loc.T("RestoreFolders_Failed");
            ApplyErrorPanel.IsVisible = true;
        }
    }

    private void CancelClicked(object? sender, RoutedEventArgs e) => Close(false);

    private void ProfileSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        ApplyButton.IsEnabled = !_applying && ProfilesList.SelectedItem is not null;
    }
}

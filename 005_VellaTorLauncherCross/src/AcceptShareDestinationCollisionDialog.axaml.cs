/*
 * Shows a window telling the user that a share's destination is already taken by a file or folder,
 * and records which way forward they pick. The data constructor fills in localized text and both
 * paths, and shows the merge button only for directories. Each choice button sets Choice before
 * closing. Callers read Choice after the window closes; Cancel, or any close that skips the choice
 * buttons, leaves it at NotNow.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class AcceptShareDestinationCollisionDialog : Window
{
    /// <summary>
    /// Defaults to NotNow so closes that bypass the choice buttons report no decision.
    /// </summary>
    internal AcceptShareDestinationCollisionChoice Choice { get; private set; } =
        AcceptShareDestinationCollisionChoice.NotNow;

    public AcceptShareDestinationCollisionDialog()
    {
        InitializeComponent();
    }

    internal static string OccupiedName(string? existingPath, string fallback)
    {
        // Trimming the trailing separator first makes "/data/Photos/" yield "Photos" instead of an
        // empty name; null or a path with no final segment falls back.
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(existingPath ?? string.Empty));
        return string.IsNullOrWhiteSpace(name) ? fallback : name;
    }

    /// <summary>
    /// Chains to the parameterless constructor so the named controls exist before they are filled.
    /// </summary>
    internal AcceptShareDestinationCollisionDialog(
        string displayName,
        string existingPath,
        AcceptShareDestinationCollisionKind kind,
        string freshSiblingPath)
        : this()
    {
        var safeName = string.IsNullOrWhiteSpace(displayName)
            ? Loc.T("Main_SharedFolderDefault")
            : displayName.Trim();
        var kindText = kind == AcceptShareDestinationCollisionKind.File
            ? Loc.T("AcceptShare_CollisionFile")
            : Loc.T("AcceptShare_CollisionDirectory");
        Title = Loc.T("AcceptShare_CollisionTitle");
        TitleText.Text = Loc.T("AcceptShare_CollisionTitle");
        BodyText.Text = Loc.TF(
            "AcceptShare_CollisionBody",
            kindText,
            OccupiedName(existingPath, safeName));
        ExistingPathText.Text = existingPath;
        FreshPathText.Text = freshSiblingPath;
        HintText.Text = kind == AcceptShareDestinationCollisionKind.File
            ? Loc.T("AcceptShare_CollisionFileHint")
            : Loc.T("AcceptShare_CollisionMergeHint");
        ToolTip.SetTip(ExistingPathText, existingPath);
        ToolTip.SetTip(FreshPathText, freshSiblingPath);
        // Merging applies only when a directory is in the way; a file cannot take merged contents.
        MergeButton.IsVisible = kind == AcceptShareDestinationCollisionKind.Directory;

        // Leaves Choice untouched, so the result stays NotNow.
        CancelButton.Click += (_, _) => Close();
        EscapeDismiss.Bind(this, CancelButton);
        ChooseButton.Click += (_, _) =>
        {
            Choice = AcceptShareDestinationCollisionChoice.ChooseDifferentLocation;
            Close();
        };
        MergeButton.Click += (_, _) =>
        {
            Choice = AcceptShareDestinationCollisionChoice.UseExistingDirectory;
            Close();
        };
        KeepBothButton.Click += (_, _) =>
        {
            Choice = AcceptShareDestinationCollisionChoice.KeepBoth;
            Close();
        };
    }
}

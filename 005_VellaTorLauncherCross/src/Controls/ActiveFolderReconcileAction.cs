/*
 * Names four exclusive outcomes; a value of this enum holds exactly one.
 */
using Avalonia.Controls;

namespace VellaTor.Launcher.Cross.Controls;

public enum ActiveFolderReconcileAction
{
    KeepCurrent,
    SwitchToLiveFolder,
    NoLiveFolders,
    ParkNoAccess
}

/*
 * Defines two enums numbered from zero, so a default dialog result is None and a default tone is
 * Neutral.
 */
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace VellaTor.Launcher.Cross.Controls;

internal enum ContactSecurityDialogResult
{
    None,
    Dismissed,
    Verified,
    ReplaceUnverified,
    RepairLocal,
    Mismatch
}

public enum AccountStatusTone
{
    Neutral,
    Ok,
    Warning
}

using System;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Classifies how the launcher exits on a startup failure.
//
// A missing Avalonia platform library is an incomplete extraction or install, not a crash in
// VellaTor, so the user gets one plain line and exit code 70 instead of a stack trace.
//
// The user-facing line is deliberately import-neutral. It says what is wrong in ordinary
// language — the install is missing part of itself — never what feature the user reached for.
internal static class StartupFailureExit
{
    internal const int IncompleteInstall = 70;
    internal const string IncompleteInstallMessage =
        "VellaTor could not start because part of the app is missing. "
        + "Please download and install VellaTor again.";

    internal static bool TryHandle(Exception ex, Action<string> showAlert, Action markExpectedExit, out int exitCode)
    {
        // Set even when not handled. Callers must check the return value before using it.
        exitCode = 0;

        // Any other exception returns false untouched, so it keeps its usual handling.
        if (!LauncherDependencySelfCheck.IsMissingBundledUiLibrary(ex))
            return false;

        // The alert comes first. When windowed, it can block for up to the dialog budget before
        // the exit is marked as expected.
        showAlert(IncompleteInstallMessage);
        markExpectedExit();
        exitCode = IncompleteInstall;
        return true;
    }
}

/*
 * Carries a shell-menu request from a new process to the running launcher and back out on the
 * running side. TryForward turns the request into its pipe line and passes it, with the mutex
 * name, to the supplied forward delegate. A false result or a thrown exception both lead to a
 * telemetry notice and a failure alert. Deliver is the receiving end: it parses the line and
 * raises it through App, dropping malformed lines with a log entry and a notice.
 */
using System.Diagnostics.CodeAnalysis;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>
/// Shell-menu actions have to reach the already-running launcher. A failed
/// forward tells the user and leaves a telemetry trace.
/// </summary>
internal static class ShellActionForwarder
{
    internal const string ForwardFailedFingerprint = "launcher-shell-action-forward-failed";
    internal const string MalformedFingerprint = "launcher-shell-action-malformed";

    /// <summary>
    /// Injectable for tests: <paramref name="forward"/> is
    /// <c>AppInstance.ForwardToRunning</c> in production.
    /// </summary>
    internal static bool TryForward(
        ShellActionRequest request,
        string mutexName,
        Func<string, string, bool> forward,
        Action? showFailure = null)
    {
        bool ok;
        // The catch treats a throwing delegate the same as one returning false, so either way the
        // code reaches the notice and the alert.
        try { ok = forward(request.ToPipeLine(), mutexName); }
        catch { ok = false; }

        if (ok)
        {
            DiagLog.Ok("SHELL", $"forwarded {request.Verb} ({request.Paths.Count} item(s)) to the running instance");
            return true;
        }

        Telemetry.CaptureNotice(
            "A right-click menu action could not reach the running VellaTor instance",
            "shell-action",
            [ForwardFailedFingerprint]);
        (showFailure ?? ShowForwardFailure)();
        return false;
    }

    /// <summary>Second-instance side: parse a pipe line and dispatch it.</summary>
    internal static void Deliver(string line)
    {
        // FromPipeLine returns null for any of these: a wrong prefix, an unknown verb, invalid
        // Base64, a relative path, or too many paths.
        var request = ShellActionRequest.FromPipeLine(line);
        if (request is null)
        {
            DiagLog.Fail("SHELL", "pipe", "malformed shell action message dropped");
            Telemetry.CaptureNotice(
                "A right-click menu action message was malformed and dropped",
                "shell-action",
                [MalformedFingerprint]);
            return;
        }

        App.RaiseShellAction(request);
    }

    [SuppressMessage("Trimming", "IL2026", Justification = "Loc.T looks up a string key; nothing is reflected over.")]
    private static void ShowForwardFailure()
    {
        try
        {
            // Loc is initialized before the lookup; if initialization throws, the error is logged
            // and the alert is still shown with whatever Loc.T returns.
            Loc.Instance.Initialize(
                LauncherRuntimeOptions.GetAppDataFolder(),
                Helpers.LauncherHelpers.GetSystemPreferredLanguages());
        }
        catch (Exception ex)
        {
            DiagLog.Fail("SHELL", "forward-failure localization", "using fallback", ex);
        }

        StartupAlert.Show(Loc.T("Shell_ForwardFailed"));
    }
}

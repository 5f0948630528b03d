using System.Runtime.Versioning;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>
/// Writes the file manager menu entries for the current user and keeps them
/// current while VellaTor runs: a Thunar custom actions file on Linux, a
/// single share-link entry on Windows and macOS.
/// </summary>
internal static class ShellMenuInstaller
{
    internal const string QaOptInVariable = "VELLATOR_SHELL_MENU";
    internal const string MenuName = "VellaTor";

    /// <summary>
    /// 0 or 1, flipped by Interlocked.Exchange in Write so the unreadable-file notice is sent once
    /// per process.
    /// </summary>
    private static int _unreadableReported;

    /// <summary>
    /// The path to embed as the menu command, or <see langword="null"/> when
    /// no entry should exist: only supported OSes, and only for an isolated
    /// QA profile or an installed user build (a debug checkout, temp copy or
    /// downloaded translocation/attention copy must not own the menu).
    /// </summary>
    internal static string? MenuExecutable(
        bool supportedOs,
        bool isolatedProfile,
        string? qaOptIn,
        string? processPath)
    {
        // "0" always blocks writing; RemovesMenu decides separately whether existing entries are
        // deleted.
        if (!supportedOs || qaOptIn == "0")
            return null;
        // An isolated profile writes entries only with an explicit "1", so test runs leave the
        // real menu alone by default.
        if (isolatedProfile && qaOptIn != "1")
            return null;
        // The executable name must start with "VellaTor" (any case), keeping other hosts such as a
        // test runner from embedding themselves as the menu command.
        if (string.IsNullOrWhiteSpace(processPath) ||
            !Path.IsPathRooted(processPath) ||
            !Path.GetFileNameWithoutExtension(processPath).StartsWith(MenuName, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Isolated QA profiles may run from build folders; only user builds are held to install
        // locations.
        if (!isolatedProfile && IsDevOrTempBuild(processPath))
            return null;
        return processPath;
    }

    internal static bool RemovesMenu(
        bool supportedOs,
        bool isolatedProfile,
        string? qaOptIn,
        string? processPath) =>
        supportedOs && !isolatedProfile && qaOptIn == "0" &&
        Path.GetFileNameWithoutExtension(processPath ?? "")
            .StartsWith(MenuName, StringComparison.OrdinalIgnoreCase);

    private static bool IsDevOrTempBuild(string processPath)
    {
        // Backslashes become slashes, so one set of patterns covers Windows and Unix paths.
        var normalized = processPath.Replace('\\', '/');
        return normalized.Contains("/bin/Debug/", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/bin/Release/", StringComparison.OrdinalIgnoreCase)
            // macOS transient paths before install/launch: the
            // drag-to-Applications mount, and the copy macOS runs from while
            // still on the disk image (App Translocation). Both change with
            // every start, so neither may touch the user's Services.
            || normalized.StartsWith("/tmp/", StringComparison.Ordinal)
            || normalized.StartsWith("/Volumes/", StringComparison.Ordinal)
            || normalized.Contains("/AppTranslocation/", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/AppData/Local/Temp/", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/vellator-builds/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The menu as Thunar reads it: one entry per target.
    /// </summary>
    internal static IReadOnlyList<ShellMenuItem> BuildItems(
        string executable,
        string? profileDirectory,
        ShellMenuModel model)
    {
        string Command(string verb, string? target = null) =>
            ThunarMenuWriter.Command(executable, profileDirectory, verb, target);

        // Signed out, the only entry is sign-in, shown for both files and folders.
        if (!model.SignedIn)
        {
            return
            [
                new ShellMenuItem(
                    "signin",
                    Loc.T("Shell_Menu_SignIn"),
                    MenuName,
                    Command(ShellActionRequest.SignInVerb),
                    AnyFile: true, Directories: true),
            ];
        }

        var items = new List<ShellMenuItem>
        {
            new("link", Loc.T("Shell_Menu_ShareViaLink"), MenuName, Command(ShellActionRequest.ShareLinkVerb), AnyFile: true),
        };

        if (model.SendTargets.Count == 0)
        {
            // Without send targets a single entry opens the picker.
            items.Add(new ShellMenuItem(
                "send", Loc.T("Shell_Menu_SendToPick"), MenuName,
                Command(ShellActionRequest.SendVerb), AnyFile: true));
        }
        else
        {
            var submenu = $"{MenuName}/{SubmenuName(Loc.T("Shell_Menu_SendTo"))}";
            // Ids come from the list position, e.g. "send-0", "send-1", so they stay unique within
            // this write even when display names repeat.
            items.AddRange(model.SendTargets.Select((target, index) => new ShellMenuItem(
                $"send-{index}",
                target.DisplayName,
                submenu,
                Command(ShellActionRequest.SendVerb, ShellTarget.Token(target)),
                AnyFile: true)));
            // "Other" opens the picker with no target, for recipients not in the submenu.
            items.Add(new ShellMenuItem(
                "send-other",
                Loc.T("Shell_Menu_Other"),
                submenu,
                Command(ShellActionRequest.SendVerb),
                AnyFile: true));
        }

        if (model.ClipboardTargets.Count == 0)
        {
            items.Add(new ShellMenuItem(
                "clip", Loc.T("Shell_Menu_SendClipboardPick"), MenuName,
                Command(ShellActionRequest.SendClipboardVerb), AnyFile: true));
        }
        else
        {
            // The clipboard submenu has no "Other" entry.
            var submenu = $"{MenuName}/{SubmenuName(Loc.T("Shell_Menu_SendClipboard"))}";
            items.AddRange(model.ClipboardTargets.Select((target, index) => new ShellMenuItem(
                $"clip-{index}",
                target.DisplayName,
                submenu,
                Command(ShellActionRequest.SendClipboardVerb, ShellTarget.Token(target)),
                AnyFile: true)));
        }

        // Directories only, since sharing a folder makes no sense for a plain file.
        items.Add(new ShellMenuItem(
            "folder", Loc.T("Shell_Menu_ShareFolder"), MenuName,
            Command(ShellActionRequest.ShareFolderVerb), AnyFile: false, Directories: true));
        return items;
    }

    // A "/" inside a GTK submenu name would nest another level.
    private static string SubmenuName(string name) => name.Replace('/', '∕');

    // Refreshes can overlap; menu writes run one at a time.
    private static readonly SemaphoreSlim WriteGate = new(1, 1);

    /// <summary>
    /// Brings the menu entries in line with the running state: writes them
    /// when allowed, removes them when the QA opt-in variable is "0".
    /// Best-effort — a failure is logged and leaves the last entries.
    /// </summary>
    internal static Task RefreshAsync(ShellMenuModel? model)
    {
        var qa = Environment.GetEnvironmentVariable(QaOptInVariable);
        var supported = OperatingSystem.IsLinux() || OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

        // Removal is checked before MenuExecutable, which returns null for "0" and would otherwise
        // return before anything is removed.
        if (RemovesMenu(supported, LauncherRuntimeOptions.IsIsolatedProfile, qa, Environment.ProcessPath))
        {
            // Linux: writing no items removes ours from the Thunar file.
            // Windows and macOS remove the single link entry.
            return Task.Run(OperatingSystem.IsLinux()
                ? () => Write(ThunarMenuWriter.DefaultPath(), Array.Empty<ShellMenuItem>())
                : () => ApplySingleLink(null, null, remove: true));
        }

        var executable = MenuExecutable(supported, LauncherRuntimeOptions.IsIsolatedProfile, qa, Environment.ProcessPath);
        if (executable is null)
            return Task.CompletedTask;

        // Only isolated profiles embed their data folder in the command, so clicks reach that
        // profile's instance; user builds use the default.
        var profile = LauncherRuntimeOptions.IsIsolatedProfile
            ? LauncherRuntimeOptions.GetAppDataFolder()
            : null;

        if (!OperatingSystem.IsLinux())
        {
            // Windows and macOS get a single share-link entry, written off
            // the UI thread.
            var singleText = "VellaTor: " + Loc.T("Shell_Menu_ShareViaLink");
            return Task.Run(() => ApplySingleLink(executable, profile, false, singleText));
        }

        // Thunar entries depend on sign-in state and targets; with no model yet, the current file
        // is left alone.
        if (model is null)
            return Task.CompletedTask;

        var items = BuildItems(executable, profile, model);
        return Task.Run(() => Write(ThunarMenuWriter.DefaultPath(), items));
    }

    private static async Task ApplySingleLink(
        string? executable, string? profile, bool remove, string text = "")
    {
        // Taken inside the task so that overlapping refreshes queue up rather than interleave
        // registry or Services writes.
        await WriteGate.WaitAsync().ConfigureAwait(false);
        try
        {
            bool changed;
            if (OperatingSystem.IsWindows())
            {
                var registry = new CurrentUserShellRegistry();
                // On removal Apply is skipped, so executable is null only on that path.
                changed = !remove
                    && WindowsShellMenuWriter.Apply(registry, executable!, profile, text);
                if (remove)
                    WindowsShellMenuWriter.Remove(registry);
            }
            else
            {
                var directory = MacShellMenuWriter.DefaultServicesDirectory();
                changed = !remove
                    && MacShellMenuWriter.Apply(directory, executable!, profile, text);
                if (remove)
                    MacShellMenuWriter.Remove(directory);
            }

            DiagLog.Step("SHELL", remove ? "menu removed" : changed ? "menu written (1 item)" : "menu already current");
        }
        catch (Exception ex)
        {
            DiagLog.Fail("SHELL", "menu", "could not write the file menu entry", ex);
            Core.Diagnostics.Telemetry.CaptureNotice(
                "Could not write the file menu entry: " + ex.GetType().Name,
                "shell-action",
                ["shell-menu-single-write-failed"]);
        }
        finally
        {
            // Released in finally so a failed write cannot block every later refresh.
            WriteGate.Release();
        }
    }

    private static async Task Write(string path, IReadOnlyList<ShellMenuItem> items)
    {
        await WriteGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A false verdict means the file could not be updated safely:
            // nothing is written.
            if (!ThunarMenuWriter.Apply(path, items, out var changed, ThunarMenuWriter.SystemPaths()))
            {
                DiagLog.Fail("SHELL", "menu",
                    "Thunar custom actions file could not be updated safely; left untouched");
                // Only once per process: a hand-edited file must not mint an
                // event per refresh.
                if (Interlocked.Exchange(ref _unreadableReported, 1) == 0)
                {
                    Core.Diagnostics.Telemetry.CaptureNotice(
                        "Thunar custom actions file could not be updated safely "
                        + "(invalid XML, dangling link or odd layout); the VellaTor menu was not written",
                        "shell-action",
                        ["shell-menu-thunar-unreadable"]);
                }

                return;
            }

            DiagLog.Step("SHELL", changed ? $"menu written ({items.Count} item(s))" : "menu already current");
        }
        catch (Exception ex)
        {
            DiagLog.Fail("SHELL", "menu", "could not write the Thunar custom actions file", ex);
            Core.Diagnostics.Telemetry.CaptureNotice(
                "Could not write the Thunar custom actions file: " + ex.GetType().Name,
                "shell-action",
                ["shell-menu-thunar-write-failed"]);
        }
        finally
        {
            WriteGate.Release();
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Reads the error-reporting preference straight from the settings file, before the settings
/// service exists. A file that cannot be read or understood counts as opted out; a missing file
/// falls back to the previous copy, and to enabled when that is missing too.
/// </summary>
internal static class StartupPrivacyPreference
{
    internal static bool ReadErrorReportingEnabled()
        => ReadErrorReportingEnabled(LauncherRuntimeOptions.GetVellaTorPath("launcher-settings.json"));

    internal static bool ReadErrorReportingEnabled(string settingsPath)
    {
        // Read failures other than a missing file or folder count as opted out, so an unreadable
        // file never turns reporting on.
        string json;
        try
        {
            json = File.ReadAllText(settingsPath);
        }
        catch (FileNotFoundException)
        {
            // A missing current file defers to the previous copy, and to enabled when that copy is
            // missing too.
            return ReadPreviousPreference(settingsPath, missingDefault: true);
        }
        catch (DirectoryNotFoundException)
        {
            return ReadPreviousPreference(settingsPath, missingDefault: true);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (NotSupportedException)
        {
            return false;
        }
        catch (SecurityException)
        {
            return false;
        }

        // The flag is read loosely first; the strict settings parse then decides whether the
        // current file alone can be trusted.
        bool enabled = ReadErrorReportingEnabledFromJson(json);
        if (CanDeserializeSettings(json))
        {
            return enabled;
        }

        // A damaged current file may only keep reporting on when the previous copy agrees.
        return enabled && ReadPreviousPreference(settingsPath, missingDefault: false);
    }

    /// <summary>
    /// Enabled only when the root is an object and every property matching "ErrorReportingEnabled"
    /// in any case is literal true. An absent property counts as enabled; null, malformed JSON, a
    /// non-object root, false, strings and numbers count as disabled.
    /// </summary>
    internal static bool ReadErrorReportingEnabledFromJson(string? json)
    {
        if (json is null)
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                // Every duplicate spelling is checked, so one false copy disables reporting even
                // when another copy says true.
                if (property.Name.Equals("ErrorReportingEnabled", StringComparison.OrdinalIgnoreCase)
                    && property.Value.ValueKind != JsonValueKind.True)
                {
                    return false;
                }
            }

            // Reached with no matching property at all, which leaves reporting enabled.
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// True only when the text deserializes into a non-null settings object with case-insensitive
    /// names; a literal "null" document counts as unreadable.
    /// </summary>
    private static bool CanDeserializeSettings(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<LauncherSettings>(
                json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// missingDefault applies only when the previous copy is absent; any other read failure, or a
    /// copy that fails the strict parse, means disabled.
    /// </summary>
    private static bool ReadPreviousPreference(string settingsPath, bool missingDefault)
    {
        string json;
        try
        {
            // The previous copy is the settings path with ".previous" appended, next to the
            // current file.
            json = File.ReadAllText(settingsPath + ".previous");
        }
        catch (FileNotFoundException)
        {
            return missingDefault;
        }
        catch (DirectoryNotFoundException)
        {
            return missingDefault;
        }
        catch
        {
            return false;
        }

        return CanDeserializeSettings(json) && ReadErrorReportingEnabledFromJson(json);
    }
}

/// <summary>
/// Applies and verifies the operating system's login item (the cross-platform <c>Startup</c>
/// preference). Re-run whenever the user enables it, and once when the preference is on, so a
/// moved or updated launcher keeps its own login registration rather than leaving a dead entry.
/// </summary>
internal static class StartupRegistration
{
    private const string StartupInstallRoot = "/Applications";
    private const string LauncherStartupRunKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string LauncherStartupValueName = "VellaTor";

    /// <summary>
    /// Ensures the login-item state matches <paramref name="userEnabled"/> on the current device.
    /// Isolated profiles and environment suppression leave it untouched (<c>LoginItemPolicy</c>).
    /// Returns the supervisor give-up marker when one was found, otherwise <c>null</c>.
    /// </summary>
    public static string? Apply(bool userEnabled)
    {
        // This check runs before platform detection, so a Store-managed Windows build never builds
        // a login-item manager here.
        if (OperatingSystem.IsWindows() && LauncherRuntimeOptions.UsesStoreManagedUpdates)
        {
            // Store-managed builds do not write a login registration here.
            DiagLog.Step("STARTUP", "Microsoft Store startup task is available only in a Store build");
            return null;
        }

        VellaTor.Core.Startup.LoginItemPlatform platform = VellaTor.Core.Startup.LoginItemManager.DetectPlatform();
        string target = VellaTor.Core.Startup.LoginItemManager.ResolveLaunchTarget(
            platform, Environment.ProcessPath) ?? string.Empty;
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return ApplyLoginItem(
            userEnabled,
            LauncherRuntimeOptions.IsIsolatedProfile,
            VellaTor.Core.Startup.LoginItemPolicy.IsSuppressedByEnvironment(),
            platform,
            home,
            target);
    }

    /// <summary>
    /// Never throws: any failure is logged and reported, and null is returned. Only paths past the
    /// stable-target check can return a give-up marker.
    /// </summary>
    internal static string? ApplyLoginItem(
        bool userEnabled,
        bool isolatedProfile,
        bool suppressedByEnvironment,
        VellaTor.Core.Startup.LoginItemPlatform platform,
        string home,
        string? launchTarget)
    {
        try
        {
            VellaTor.Core.Startup.LoginItemDecision decision = VellaTor.Core.Startup.LoginItemPolicy.Decide(
                userEnabled, isolatedProfile, suppressedByEnvironment);
            if (decision.Action == VellaTor.Core.Startup.LoginItemAction.NoOp)
            {
                // A disposable isolated-profile or suppressed launch must not touch the user's
                // real login registration.
                DiagLog.Step("STARTUP", "login item untouched: " + decision.Reason);
                return null;
            }

            // Only a stable installed-application path may be recorded as the login target.
            if (!VellaTor.Core.Startup.LoginItemManager.IsStableInstallTarget(platform, home, launchTarget, StartupInstallRoot))
            {
                DiagLog.Step("STARTUP", "login item untouched: '" + launchTarget + "' is not a stable installed application path");
                return null;
            }

            var manager = new VellaTor.Core.Startup.LoginItemManager(platform, home, launchTarget);
            // The marker is consumed before add or remove, so it is reported once whichever way
            // the decision goes.
            string? supervisorGiveUp = ReportSupervisorGiveUp(manager);
            if (decision.Action == VellaTor.Core.Startup.LoginItemAction.Remove)
            {
                bool removed = RemoveLoginItem(manager, platform);
                DiagLog.Step("STARTUP", removed ? "login item removed (" + manager.EntryPath + ")" : "login item already absent");
                return supervisorGiveUp;
            }

            // Inspect BEFORE Ensure: Ensure rewrites a stale entry, so a post-write inspection
            // could never report what the last login actually ran.
            VellaTor.Core.Startup.LoginItemStatus receipt = manager.Inspect();
            VellaTor.Core.Startup.LoginItemStatus outcome = EnsureLoginItem(manager, platform);
            switch (outcome.State)
            {
                case VellaTor.Core.Startup.LoginItemState.Unsupported:
                    // An unsupported result is reported only for the macOS launch agent; on other
                    // platforms it is logged as not applicable.
                    if (platform == VellaTor.Core.Startup.LoginItemPlatform.MacLaunchAgent)
                    {
                        DiagLog.Fail("STARTUP", "login item", outcome.Detail);
                        // A missing login entry does not stop today's sync session, but after the
                        // next reboot this device stays offline until someone notices.
                        Telemetry.CaptureNotice(
                            "Start-at-login could not be registered on macOS: " + outcome.Detail
                            + ". This device will not resume syncing after a reboot.",
                            "startup", "login-item-unsupported-macos");
                    }
                    else
                    {
                        DiagLog.Step("STARTUP", "login item not applicable: " + outcome.Detail);
                    }

                    break;
                case VellaTor.Core.Startup.LoginItemState.Present:
                    // Comparing the receipt read before Ensure with the outcome separates "already
                    // fine", "migrated", "repaired" and "newly registered".
                    if (receipt.State == VellaTor.Core.Startup.LoginItemState.Present)
                    {
                        DiagLog.Ok("STARTUP", "login item present (" + outcome.EntryPath + ")");
                    }
                    else if (receipt.State == VellaTor.Core.Startup.LoginItemState.Stale
                        && receipt.StaleKind == VellaTor.Core.Startup.LoginItemStaleKind.LegacyUnsupervisedExecutable)
                    {
                        // Converting a bare entry to the supervised form is a recovery event:
                        // until this start an unexpected exit was never restarted.
                        DiagLog.Step("STARTUP", "login item migrated to the supervised form: " + outcome.Detail);
                        Telemetry.CaptureNotice(
                            "Start-at-login was migrated to the supervised form. Until this launch an "
                            + "unexpected launcher exit was never restarted, so a crash stopped every folder syncing.",
                            "startup", "login-item-supervisor-migrated");
                    }
                    else if (receipt.State == VellaTor.Core.Startup.LoginItemState.Stale)
                    {
                        DiagLog.Step("STARTUP", "login item repaired: " + outcome.Detail);
                        Telemetry.CaptureNotice(
                            $"Start-at-login entry was stale and has been repaired (was: {receipt.RegisteredTarget}; {receipt.Detail}).",
                            "startup", "login-item-stale-repaired");
                    }
                    else
                    {
                        DiagLog.Ok("STARTUP", "login item registered (" + outcome.EntryPath + ")");
                    }

                    break;
                // Any state other than Unsupported or Present counts as a failed registration.
                default:
                    DiagLog.Fail("STARTUP", "login item", "could not register: " + outcome.Detail);
                    Telemetry.CaptureNotice(
                        $"Start-at-login could not be registered ({outcome.State}): {outcome.Detail}. "
                        + "This device will not resume syncing after a reboot.",
                        "startup", "login-item-register-failed");
                    break;
            }

            return supervisorGiveUp;
        }
        catch (Exception ex)
        {
            DiagLog.Fail("STARTUP", "login item", "unexpected failure", ex);
            Telemetry.CaptureError("Start-at-login registration failed unexpectedly", ex);
            return null;
        }
    }

    /// <summary>
    /// The retire hook can be replaced by a test; by default it runs launchctl.
    /// </summary>
    internal static VellaTor.Core.Startup.LoginItemStatus EnsureLoginItem(
        VellaTor.Core.Startup.LoginItemManager manager,
        VellaTor.Core.Startup.LoginItemPlatform platform,
        Func<bool>? retireMacRelaunchJob = null)
    {
        // The legacy relaunch job is retired first. If that fails, Ensure and Remove never run.
        RetireLegacyMacRelaunchJob(manager, platform, retireMacRelaunchJob);
        return manager.Ensure();
    }

    internal static bool RemoveLoginItem(
        VellaTor.Core.Startup.LoginItemManager manager,
        VellaTor.Core.Startup.LoginItemPlatform platform,
        Func<bool>? retireMacRelaunchJob = null)
    {
        RetireLegacyMacRelaunchJob(manager, platform, retireMacRelaunchJob);
        return manager.Remove();
    }

    private static void RetireLegacyMacRelaunchJob(
        VellaTor.Core.Startup.LoginItemManager manager,
        VellaTor.Core.Startup.LoginItemPlatform platform,
        Func<bool>? retireMacRelaunchJob)
    {
        // This runs only for a macOS launch agent whose current entry is the legacy helper kind;
        // every other case leaves it alone.
        if (platform != VellaTor.Core.Startup.LoginItemPlatform.MacLaunchAgent
            || manager.Inspect().StaleKind != VellaTor.Core.Startup.LoginItemStaleKind.LegacyLaunchAgentHelper)
        {
            return;
        }

        if (!(retireMacRelaunchJob ?? RetireMacRelaunchJob).Invoke())
        {
            // The throw stops the caller before the entry is rewritten or removed, and
            // ApplyLoginItem reports it as an unexpected failure.
            throw new IOException("The previous macOS relaunch job could not be retired.");
        }
    }

    /// <summary>
    /// Explicitly removes the previous macOS relaunch job from this user's launchd session.
    /// Only a legacy launch-agent helper entry triggers it. An exit status of 3 is accepted
    /// alongside success.
    /// </summary>
    private static bool RetireMacRelaunchJob()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return false;
        }

        try
        {
            ProcessStartInfo startInfo = new("/bin/launchctl");
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.ArgumentList.Add("remove");
            startInfo.ArgumentList.Add("com.vellator.launcher");
            using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(startInfo);
            if (process is null)
            {
                return false;
            }

            // Waits up to 5000 ms, then kills the process and waits up to 1000 ms more. A timeout
            // always counts as failure.
            if (!process.WaitForExit(5000))
            {
                process.Kill();
                process.WaitForExit(1000);
                return false;
            }

            return process.ExitCode is 0 or 3;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The per-user Windows Run registration. The entry value stays the exact quoted full path so
    /// names and spaces survive, while disabling removes only this value and always operates
    /// in the current user's registry profile.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool ApplyWindowsRunEntry(bool enabled)
    {
        string? executable = Environment.ProcessPath;
        // Only a real .exe other than dotnet.exe is registered; anything else returns false and
        // the registry is left alone.
        if (string.IsNullOrWhiteSpace(executable)
            || !string.Equals(Path.GetExtension(executable), ".exe", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFileName(executable), "dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            // Never register a non-executable path or a source checkout's dotnet.exe as a
            // start-up program.
            return false;
        }

        using Microsoft.Win32.RegistryKey? key =
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                LauncherStartupRunKeyPath,
                writable: true);
        if (key is null)
        {
            return false;
        }

        // Quoting keeps a path with spaces as one command; it is stored as REG_SZ and read back to
        // compare.
        string expected = "\"" + executable + "\"";
        if (enabled)
        {
            key.SetValue(LauncherStartupValueName, expected, Microsoft.Win32.RegistryValueKind.String);
        }
        else
        {
            key.DeleteValue(LauncherStartupValueName, throwOnMissingValue: false);
        }

        // Success is judged by reading the value back: an exact ordinal match when enabling, and
        // no value at all when disabling.
        return enabled
            ? string.Equals(key.GetValue(LauncherStartupValueName) as string, expected, StringComparison.Ordinal)
            : key.GetValue(LauncherStartupValueName) is null;
    }

    /// <summary>
    /// Applies startup from an async context (settings toggle) without blocking the UI: the
    /// registration involves launchctl / registry I/O that must never run on the dispatcher.
    /// </summary>
    internal static async Task<bool> TryApplyAsync(bool enabled)
    {
        // The NoOp check runs on the caller before any thread hop, so it returns true without
        // doing any I/O.
        if (VellaTor.Core.Startup.LoginItemPolicy.Decide(
            enabled,
            LauncherRuntimeOptions.IsIsolatedProfile,
            VellaTor.Core.Startup.LoginItemPolicy.IsSuppressedByEnvironment()).Action
            == VellaTor.Core.Startup.LoginItemAction.NoOp)
        {
            // Isolated or suppressed launches decline without touching the login item and
            // without reporting a failure.
            return true;
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                if (LauncherRuntimeOptions.UsesStoreManagedUpdates)
                {
                    // Store-managed Windows builds report false and write no Run entry.
                    return false;
                }

                // On Windows the settings toggle uses the registry Run value, not
                // LoginItemManager.
                return await Task.Run(() => OperatingSystem.IsWindows() && ApplyWindowsRunEntry(enabled));
            }

            return await Task.Run(() =>
            {
                VellaTor.Core.Startup.LoginItemPlatform platform = VellaTor.Core.Startup.LoginItemManager.DetectPlatform();
                string? target = VellaTor.Core.Startup.LoginItemManager.ResolveLaunchTarget(
                    platform, Environment.ProcessPath);
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (string.IsNullOrWhiteSpace(target)
                    || !VellaTor.Core.Startup.LoginItemManager.IsStableInstallTarget(
                        platform, home, target, StartupInstallRoot))
                {
                    return false;
                }

                VellaTor.Core.Startup.LoginItemManager manager = new(platform, home, target);
                if (!manager.IsSupported)
                {
                    return false;
                }

                if (enabled)
                {
                    // Enabling counts only when the entry is Present after Ensure.
                    return EnsureLoginItem(manager, platform).State
                        == VellaTor.Core.Startup.LoginItemState.Present;
                }

                // Remove's own result is ignored; success is checked by reading the state again
                // and finding it Absent.
                RemoveLoginItem(manager, platform);
                return manager.Inspect().State == VellaTor.Core.Startup.LoginItemState.Absent;
            });
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Consumes the marker a login-item supervisor leaves when it exhausts its restart budget, and
    /// reports (log + notice) that every folder on this device stopped syncing until this start.
    /// </summary>
    internal static string? ReportSupervisorGiveUp(VellaTor.Core.Startup.LoginItemManager manager)
    {
        // A null or empty marker means the supervisor never gave up.
        string marker = manager.ConsumeSupervisorGiveUp();
        if (string.IsNullOrEmpty(marker))
        {
            return null;
        }

        DiagLog.Fail("STARTUP", "login supervisor", "gave up restarting the launcher (" + marker + ")");
        Telemetry.CaptureNotice(
            "The login supervisor exhausted its restart budget and stopped relaunching VellaTor ("
            + marker + "). Every folder on this device stopped syncing until this start.",
            "startup", "login-supervisor-gave-up");
        return marker;
    }
}

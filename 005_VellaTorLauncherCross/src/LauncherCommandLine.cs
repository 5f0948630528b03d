using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VellaTor.Launcher.Cross;

public sealed record LauncherCommandLineOptions(
    string? ProfileDirectory,
    string? WindowTitle,
    string? DeviceName,
    string? Error)
{
    public bool HasError => Error is not null;
}

/// <summary>
/// Parses the launcher's own switches.
///
/// Unknown arguments are ignored rather than treated as an error, because the
/// launcher also receives VellaTor://callback and VellaTor://invite links as
/// its argument and must not fail on them.
/// </summary>
public static class LauncherCommandLine
{
    public const string ProfileFlag = "--profile";
    public const string MultiInstanceFlag = "--multi-instance";
    public const string WindowTitleFlag = "--window-title";
    public const string DeviceNameFlag = "--device-name";

    public static LauncherCommandLineOptions Parse(IReadOnlyList<string> args)
    {
        string? profileDirectory = null;
        string? windowTitle = null;
        string? deviceName = null;
        var multiInstance = false;

        for (var index = 0; index < args.Count; index++)
        {
            // A null entry is read as empty, so it matches no flag and is skipped.
            var arg = args[index] ?? string.Empty;

            // This flag takes no value and may appear anywhere; repeating it changes nothing.
            if (Matches(arg, MultiInstanceFlag))
            {
                multiInstance = true;
                continue;
            }

            string flag;
            // The flags are tried in a fixed order and the first that matches claims the argument,
            // advancing index past a separate value.
            if (TrySplit(args, ref index, ProfileFlag, out var value))
            {
                flag = ProfileFlag;
            }
            else if (TrySplit(args, ref index, WindowTitleFlag, out value))
            {
                flag = WindowTitleFlag;
            }
            else if (TrySplit(args, ref index, DeviceNameFlag, out value))
            {
                flag = DeviceNameFlag;
            }
            else
            {
                continue;
            }

            // A recognised flag without a value stops parsing at once and discards every option
            // read so far.
            if (value is null)
            {
                return new LauncherCommandLineOptions(null, null, null, flag + " needs a value.");
            }

            if (string.Equals(flag, ProfileFlag, StringComparison.Ordinal))
            {
                // A profile directory and a VellaTor link both arrive as the
                // launcher's only real argument. Refusing a link here keeps a
                // misplaced handoff from being treated as a path.
                if (value.TrimStart().StartsWith("vellator://", StringComparison.OrdinalIgnoreCase))
                {
                    return new LauncherCommandLineOptions(null, null, null,
                        "--profile must be a directory path; VellaTor links cannot be used as profiles.");
                }

                // A repeated flag overwrites the earlier value, so the last occurrence wins.
                profileDirectory = value;
            }
            else if (string.Equals(flag, WindowTitleFlag, StringComparison.Ordinal))
            {
                windowTitle = value;
            }
            else
            {
                deviceName = value;
            }
        }

        // Checked after the loop so the flags may come in either order, for example
        // "--multi-instance --profile dir".
        if (multiInstance && string.IsNullOrWhiteSpace(profileDirectory))
        {
            // Two instances pointed at the same profile directory share one
            // settings store, so the last writer silently wins. VellaTor
            // refuses to start that way.
            return new LauncherCommandLineOptions(null, null, null,
                "--multi-instance needs --profile <directory>. Two instances " +
                "sharing one profile directory would overwrite each other's " +
                "settings, so VellaTor will not do it.");
        }

        if (profileDirectory is not null)
        {
            // Relative profile paths resolve against the working directory,
            // which an agent's launcher may not pin. An absolute path keeps
            // two instances honestly apart.
            try
            {
                // For example "p1" run from /home/u becomes /home/u/p1. GetFullPath throws on
                // malformed input, which becomes an error result rather than a crash.
                profileDirectory = Path.GetFullPath(profileDirectory);
            }
            catch (Exception ex)
            {
                return new LauncherCommandLineOptions(null, null, null,
                    "--profile is not a usable path: " + ex.Message);
            }
        }

        return new LauncherCommandLineOptions(profileDirectory, windowTitle, deviceName, null);
    }

    /// <summary>
    /// Publishes the options as environment variables, where the rest of the
    /// launcher reads them. Only values not set by the environment are written.
    /// </summary>
    public static void Apply(LauncherCommandLineOptions options)
    {
        SetIfAbsent("VELLATOR_APPDATA_DIR", options.ProfileDirectory);
        SetIfAbsent("VELLATOR_WINDOW_TITLE", options.WindowTitle);
        SetIfAbsent("VELLATOR_DEVICE_NAME", options.DeviceName);
    }

    /// <summary>
    /// Empty or whitespace-only values are never written, so an absent option leaves any variable
    /// as it was.
    /// </summary>
    private static void SetIfAbsent(string name, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // An explicit environment value is the stronger signal and is not
        // overridden.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name)))
        {
            return;
        }

        Environment.SetEnvironmentVariable(name, value);
    }

    private static bool Matches(string arg, string flag) =>
        string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts both "--flag value" and "--flag=value". Only the first "="
    /// splits, so a value containing "=" survives intact.
    /// </summary>
    private static bool TrySplit(IReadOnlyList<string> args, ref int index, string flag, out string? value)
    {
        var arg = args[index] ?? string.Empty;
        value = null;

        // Matched case-insensitively, so "--PROFILE=x" is accepted. "--profile=a=b" yields "a=b",
        // and "--profile=" or "--profile=  " yields a null value.
        if (arg.StartsWith(flag + "=", StringComparison.OrdinalIgnoreCase))
        {
            var raw = arg[(flag.Length + 1)..];
            value = string.IsNullOrWhiteSpace(raw) ? null : raw;
            return true;
        }

        // A longer flag sharing this prefix, such as "--profilex", fails here and is left for the
        // other flags or ignored.
        if (!Matches(arg, flag))
        {
            return false;
        }

        // A following "--..." argument is another flag, not a value, so "--profile --window-title
        // x" reports the missing profile and leaves index unchanged.
        if (index + 1 >= args.Count || string.IsNullOrWhiteSpace(args[index + 1]) || args[index + 1].StartsWith("--", StringComparison.Ordinal))
        {
            // "--profile" with nothing after it: report it as missing a value
            // rather than silently running with the default profile.
            return true;
        }

        // Consumes the value so the loop does not read it again as an argument.
        value = args[++index];
        return true;
    }
}

internal static class LauncherRuntimeOptions
{
    public static bool UsesStoreManagedUpdates =>
        IsStoreManagedDistribution(ResolveDistributionChannel());

    internal static bool IsStoreManagedDistribution(string? channel) =>
        string.Equals(channel, "MicrosoftStore", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only "1" or a case-insensitive "true" turns the mode on; any other value leaves it off.
    /// </summary>
    public static bool UiAutomationMode =>
        string.Equals(Environment.GetEnvironmentVariable("VELLATOR_UI_AUTOMATION"), "1", StringComparison.Ordinal)
        || string.Equals(Environment.GetEnvironmentVariable("VELLATOR_UI_AUTOMATION"), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The loopback port the local QA control socket listens on. Empty, absent
    /// or an invalid/out-of-range value keeps the control channel disabled.
    /// </summary>
    public static int? QaControlPort
    {
        get
        {
            var raw = Environment.GetEnvironmentVariable("VELLATOR_QA_CONTROL_PORT");

            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // Non-numeric values and ports outside 1 to 65535 give null, so "0" and "65536" both
            // disable the channel.
            return int.TryParse(raw, out var port) && port is > 0 and < 65536 ? port : null;
        }
    }

    /// <summary>
    /// The native tester identity channel: on only for a disposable QA profile (a safe
    /// VELLATOR_APPDATA_DIR), with a loopback port in VELLATOR_NATIVE_TESTER_PORT and a shared key of
    /// at least 32 bytes, base64, in VELLATOR_NATIVE_TESTER_KEY. Read anew on every call, so a changed
    /// or removed setting ends the channel for the next request.
    /// </summary>
    public static bool TryGetNativeTesterIdentityConfiguration(
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? profilePath,
        out int port,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out byte[]? key)
    {
        profilePath = null;
        port = 0;
        key = null;
        var profile = ResolveSafeQaStorageProfile(
            Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR"),
            GetDefaultAppDataFolder());
        if (profile is null) return false;
        if (!int.TryParse(Environment.GetEnvironmentVariable("VELLATOR_NATIVE_TESTER_PORT"), out var configuredPort)
            || configuredPort is <= 0 or >= 65536)
            return false;
        var rawKey = Environment.GetEnvironmentVariable("VELLATOR_NATIVE_TESTER_KEY");
        if (string.IsNullOrWhiteSpace(rawKey)) return false;
        byte[] decoded;
        try
        {
            decoded = Convert.FromBase64String(rawKey.Trim());
        }
        catch (FormatException)
        {
            return false;
        }
        if (decoded.Length < 32) return false;
        profilePath = profile;
        port = configuredPort;
        key = decoded;
        return true;
    }

    /// <summary>
    /// Whether the disposable clipboard marker is accepted. Defaults to on;
    /// setting VELLATOR_CLIPBOARD_E2E_ENABLED=0 or false turns it off.
    /// </summary>
    public static bool ClipboardE2eEnabled
    {
        get
        {
            var raw = Environment.GetEnvironmentVariable("VELLATOR_CLIPBOARD_E2E_ENABLED");

            // An absent variable counts as on; only exactly "0" or a case-insensitive "false"
            // turns it off.
            return !string.Equals(raw, "0", StringComparison.Ordinal)
                && !string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Automation mode counts as isolated even without a profile override.
    /// </summary>
    public static bool IsIsolatedProfile =>
        UiAutomationMode || !string.IsNullOrWhiteSpace(
            Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR"));

    internal static bool HasIsolatedQaStorage =>
        ResolveSafeQaStorageProfile(
            Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR"),
            GetDefaultAppDataFolder()) is not null;

    // QA automation may receive a disposable profile path from an untrusted
    // unsigned launcher. Accept only a fully qualified path that is neither the
    // OS app data root nor inside the shared VellaTor tree.
    internal static string? ResolveSafeQaStorageProfile(string? configured, string defaultAppData)
    {
        // A relative path is refused before anything is resolved, so the working directory never
        // decides where QA storage lives.
        if (string.IsNullOrWhiteSpace(configured)
            || !Path.IsPathFullyQualified(configured))
        {
            return null;
        }

        try
        {
            // The app data root itself must have no link in its chain, otherwise the comparison
            // against it below cannot be relied on.
            var appData = NormalizeMacSystemRootAlias(Path.GetFullPath(defaultAppData));
            if (!HasPhysicalExistingPathComponents(appData))
            {
                return null;
            }

            // allowMissing is false, so a QA profile directory must already exist.
            return ResolveLocalizationSettingsDirectory(
                NormalizeMacSystemRootAlias(Path.GetFullPath(configured)),
                appData,
                allowMissing: false);
        }
        catch (Exception ex) when (
            ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException
        )
        {
            return null;
        }
    }

    /// <summary>
    /// Walks from the path up to the root. Missing components are tolerated and only an existing
    /// reparse point fails the check.
    /// </summary>
    private static bool HasPhysicalExistingPathComponents(string fullPath)
    {
        for (var current = fullPath; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }

            // At the root, GetDirectoryName returns the same path or null; comparing stops the
            // walk at a root that repeats itself.
            if (string.Equals(Path.GetDirectoryName(current), current, StringComparison.Ordinal))
            {
                break;
            }
        }

        return true;
    }

    private static bool IsSamePathOrDescendant(string path, string root)
    {
        if (string.Equals(path, root, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Appending the separator keeps a sibling such as ".../VellaTor2" from matching the root
        // ".../VellaTor".
        var separator = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        return path.StartsWith(separator, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike the "Existing" variant, a missing component throws from GetAttributes, so callers
    /// must pass a path that exists.
    /// </summary>
    internal static bool HasPhysicalPathComponents(string fullPath)
    {
        for (var current = fullPath; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }

            if (string.Equals(Path.GetDirectoryName(current), current, StringComparison.Ordinal))
            {
                break;
            }
        }

        return true;
    }

    /// <summary>
    /// The override is returned as given, without the checks the localization and QA paths apply.
    /// </summary>
    public static string GetAppDataFolder()
    {
        var overridePath = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR");

        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return overridePath;
        }

        return GetDefaultAppDataFolder();
    }

    /// <summary>
    /// Resolves the directory that holds language preferences. Normal profile
    /// storage still uses <see cref="GetAppDataFolder"/>.
    /// </summary>
    internal static string? GetLocalizationSettingsDirectory()
    {
        var overridePath = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR");
        var defaultAppData = GetDefaultAppDataFolder();
        return ResolveLocalizationSettingsDirectory(overridePath, defaultAppData, allowMissing: true);
    }

    internal static string? ResolveLocalizationSettingsDirectory(
        string? overridePath,
        string defaultAppData,
        bool allowMissing = false)
    {
        if (string.IsNullOrWhiteSpace(overridePath))
        {
            return defaultAppData;
        }

        try
        {
            if (!Path.IsPathFullyQualified(overridePath))
            {
                return null;
            }

            var candidate = Path.GetFullPath(overridePath);
            var existing = candidate;
            // Climbs to the nearest existing ancestor; with allowMissing false, any missing
            // directory rejects the path.
            while (!Directory.Exists(existing))
            {
                // A missing profile is only accepted when allowed, and no
                // missing component may be a file or a link.
                if (!allowMissing || File.Exists(existing) || new FileInfo(existing).LinkTarget is not null)
                {
                    return null;
                }

                var parent = Path.GetDirectoryName(existing);
                if (string.IsNullOrEmpty(parent) || string.Equals(parent, existing, StringComparison.Ordinal))
                {
                    return null;
                }

                existing = parent;
            }

            // The nearest existing directory and every ancestor above it must
            // be physical.
            if (!HasPhysicalPathComponents(existing))
            {
                return null;
            }

            // Storing in the app data root itself or anywhere in the shared VellaTor tree is
            // refused, so an override cannot reach real user data.
            var defaultFull = Path.GetFullPath(defaultAppData);
            var vellaTorFull = Path.GetFullPath(Path.Combine(defaultFull, "VellaTor"));

            return string.Equals(candidate, defaultFull, StringComparison.OrdinalIgnoreCase)
                || IsSamePathOrDescendant(candidate, vellaTorFull)
                ? null
                : candidate;
        }
        catch (Exception ex) when (
            ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException
        )
        {
            return null;
        }
    }
    internal static string GetDefaultAppDataFolder()
    {
        // On macOS the default is ~/Library/Application Support.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support");
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    }

    /// <summary>
    /// For example, segments ("logs") give &lt;app data&gt;/VellaTor/logs.
    /// </summary>
    public static string GetVellaTorPath(params string[] segments)
    {
        var parts = new string[segments.Length + 2];
        parts[0] = GetAppDataFolder();
        parts[1] = "VellaTor";
        Array.Copy(segments, 0, parts, 2, segments.Length);

        return Path.Combine(parts);
    }

    internal static string? TryGetContactSecurityRoot()
    {
        var overridePath = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR");
        // In an isolated profile the store may only live below a fully
        // qualified override path.
        if (IsIsolatedProfile
            && (string.IsNullOrWhiteSpace(overridePath) || !Path.IsPathFullyQualified(overridePath)))
        {
            return null;
        }

        try
        {
            // Outside an isolated profile, GetAppDataFolder returns the default folder here,
            // because the override is empty.
            var rawParent = string.IsNullOrWhiteSpace(overridePath)
                ? GetAppDataFolder() : overridePath;
            if (string.IsNullOrWhiteSpace(rawParent) || !Path.IsPathFullyQualified(rawParent))
            {
                return null;
            }

            return NormalizeMacSystemRootAlias(Path.GetFullPath(Path.Combine(
                rawParent, "VellaTor", "contact-security-v2")));
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// On macOS /var, /tmp and /etc link into /private, so both spellings map to one path; for
    /// example /tmp/p becomes /private/tmp/p.
    /// </summary>
    internal static string NormalizeMacSystemRootAlias(string fullPath)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return fullPath;
        }

        foreach (var systemRoot in new[] { "/var", "/tmp", "/etc" })
        {
            // A plain prefix match would also rewrite "/variant", so only the root itself or a
            // path below it counts.
            if (string.Equals(fullPath, systemRoot, StringComparison.Ordinal)
                || fullPath.StartsWith(systemRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return "/private" + fullPath;
            }
        }

        return fullPath;
    }

    /// <summary>
    /// Read from assembly metadata in the entry assembly. When that assembly or the key is absent,
    /// the result is null, which counts as not store-managed.
    /// </summary>
    private static string? ResolveDistributionChannel()
    {
        var assembly = Assembly.GetEntryAssembly();
        if (assembly is null)
        {
            return null;
        }

        return assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(
                attribute.Key,
                "VellaTorDistributionChannel",
                StringComparison.Ordinal))
            ?.Value;
    }
}

namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>
/// The single "share via link" entry of Explorer's file menu, as per-user registry keys under
/// Software\Classes\*\shell.
/// </summary>
internal static class WindowsShellMenuWriter
{
    internal const string VerbKey = @"Software\Classes\*\shell\VellaTor.ShareLink";
    internal const string CommandKey = VerbKey + @"\command";

    /// <summary>
    /// Writes the entry's text, icon and command. True when any value differed and was written.
    /// </summary>
    public static bool Apply(IShellRegistry registry, string executable, string? profileDirectory, string text)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentException.ThrowIfNullOrWhiteSpace(executable);
        var values = new (string Key, string? Name, string Value)[]
        {
            (VerbKey, "MUIVerb", text),
            (VerbKey, "Icon", Quote(executable) + ",0"),
            (CommandKey, null, Command(executable, profileDirectory)),
        };
        var changed = false;
        foreach (var (key, name, value) in values)
        {
            if (string.Equals(registry.GetValue(key, name), value, StringComparison.Ordinal)) continue;
            registry.SetValue(key, name, value);
            changed = true;
        }

        return changed;
    }

    public static void Remove(IShellRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        registry.DeleteTree(VerbKey);
    }

    /// <summary>Explorer passes the clicked file as %1.</summary>
    internal static string Command(string executable, string? profileDirectory)
    {
        var profile = string.IsNullOrWhiteSpace(profileDirectory)
            ? string.Empty
            : $" {LauncherCommandLine.ProfileFlag} {Quote(profileDirectory)}";
        return $"{Quote(executable)}{profile} {ShellActionRequest.Flag} {ShellActionRequest.ShareLinkVerb} -- \"%1\"";
    }

    private static string Quote(string value) => "\"" + value.Replace("\"", string.Empty, StringComparison.Ordinal) + "\"";
}

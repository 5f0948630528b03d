using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>
/// Reads and writes Thunar's custom actions file (uca.xml). Only actions whose unique-id carries
/// <see cref="UniqueIdPrefix"/> are VellaTor's; every other action in the file is kept as it is.
/// </summary>
internal static class ThunarMenuWriter
{
    internal const string UniqueIdPrefix = "vellator-";

    /// <summary>The user's file: $XDG_CONFIG_HOME/Thunar/uca.xml, or ~/.config/Thunar/uca.xml.</summary>
    public static string DefaultPath()
    {
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (string.IsNullOrWhiteSpace(config) || !Path.IsPathRooted(config))
            config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        return Path.Combine(config, "Thunar", "uca.xml");
    }

    /// <summary>
    /// The system files Thunar falls back to while the user has none ($XDG_CONFIG_DIRS, default
    /// /etc/xdg), in lookup order. A new user file starts from the first of them that exists, so
    /// the system's own actions do not disappear once the user file is created.
    /// </summary>
    public static IReadOnlyList<string> SystemPaths()
    {
        var dirs = Environment.GetEnvironmentVariable("XDG_CONFIG_DIRS");
        if (string.IsNullOrWhiteSpace(dirs)) dirs = "/etc/xdg";
        return dirs.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(Path.IsPathRooted)
            .Select(dir => Path.Combine(dir, "Thunar", "uca.xml"))
            .ToList();
    }

    /// <summary>
    /// The command line Thunar runs: the executable, the profile when one is given, the shell
    /// action and its target, then the selected files (%F). Every argument is single-quoted for
    /// Thunar's shell-style parsing.
    /// </summary>
    public static string Command(string executable, string? profileDirectory, string verb, string? target = null)
    {
        var parts = new List<string> { Quote(executable) };
        if (!string.IsNullOrWhiteSpace(profileDirectory))
        {
            parts.Add(LauncherCommandLine.ProfileFlag);
            parts.Add(Quote(profileDirectory));
        }

        parts.Add(ShellActionRequest.Flag);
        parts.Add(verb);
        if (!string.IsNullOrWhiteSpace(target))
        {
            parts.Add(ShellActionRequest.TargetFlag);
            parts.Add(Quote(target));
        }

        parts.Add("--");
        parts.Add("%F");
        return string.Join(' ', parts);
    }

    /// <summary>
    /// Replaces VellaTor's actions in <paramref name="path"/> with <paramref name="items"/> (none
    /// removes them). False, with nothing written, when the file is not a Thunar actions file, is
    /// malformed, or is a link whose target is missing. <paramref name="changed"/> tells whether
    /// the file was rewritten.
    /// </summary>
    public static bool Apply(
        string path,
        IReadOnlyList<ShellMenuItem> items,
        out bool changed,
        IReadOnlyList<string> systemPaths)
    {
        changed = false;
        var info = new FileInfo(path);
        if (info.LinkTarget is not null && info.ResolveLinkTarget(returnFinalTarget: true) is not { Exists: true })
            return false;

        XDocument document;
        string? before = null;
        if (info.Exists)
        {
            if (!TryParse(File.ReadAllText(path), out document!)) return false;
            // Compared in the writer's own layout, so a file that only differs in white space is
            // not rewritten.
            before = Serialize(document);
        }
        else
        {
            // With no user file and nothing to add there is nothing to remove either.
            if (items.Count == 0) return true;
            var seed = systemPaths.FirstOrDefault(File.Exists);
            if (seed is null || !TryParse(File.ReadAllText(seed), out document!))
                document = new XDocument(new XElement("actions"));
        }

        var root = document.Root!;
        root.Elements("action")
            .Where(action => ((string?)action.Element("unique-id"))?.StartsWith(UniqueIdPrefix, StringComparison.Ordinal) == true)
            .ToList()
            .ForEach(action => action.Remove());
        foreach (var item in items)
            root.Add(ToAction(item));

        var after = Serialize(document);
        if (before is not null && string.Equals(before, after, StringComparison.Ordinal))
            return true;

        var target = info.LinkTarget is not null ? info.ResolveLinkTarget(true)!.FullName : path;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        var staged = target + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(staged, after, new UTF8Encoding(false));
            File.Move(staged, target, overwrite: true);
        }
        finally
        {
            if (File.Exists(staged)) File.Delete(staged);
        }

        changed = true;
        return true;
    }

    private static XElement ToAction(ShellMenuItem item)
    {
        var action = new XElement("action",
            new XElement("icon", "vellator"),
            new XElement("name", item.Name),
            new XElement("submenu", item.Submenu),
            new XElement("unique-id", UniqueIdPrefix + item.Id),
            new XElement("command", item.Command),
            new XElement("description", item.Name),
            new XElement("range"),
            new XElement("patterns", "*"),
            new XElement("startup-notify"));
        if (item.Directories) action.Add(new XElement("directories"));
        if (item.AnyFile)
        {
            action.Add(
                new XElement("audio-files"),
                new XElement("image-files"),
                new XElement("other-files"),
                new XElement("text-files"),
                new XElement("video-files"));
        }

        return action;
    }

    /// <summary>Only a document whose root is &lt;actions&gt; is accepted.</summary>
    private static bool TryParse(string text, out XDocument? document)
    {
        document = null;
        try
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true };
            using var reader = XmlReader.Create(new StringReader(text), settings);
            var parsed = XDocument.Load(reader);
            if (parsed.Root?.Name.LocalName != "actions") return false;
            document = parsed;
            return true;
        }
        catch (XmlException)
        {
            return false;
        }
    }

    private static string Serialize(XDocument document)
    {
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = true,
            OmitXmlDeclaration = false,
        };
        var builder = new StringBuilder();
        using (var writer = XmlWriter.Create(new Utf8StringWriter(builder), settings))
            document.Save(writer);
        return builder.ToString() + Environment.NewLine;
    }

    private static string Quote(string value) => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    private sealed class Utf8StringWriter(StringBuilder builder) : StringWriter(builder)
    {
        public override Encoding Encoding => new UTF8Encoding(false);
    }
}

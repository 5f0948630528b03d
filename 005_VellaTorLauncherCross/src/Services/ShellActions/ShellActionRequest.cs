/*
 * Holds one shell-menu request: a verb, an optional target token and absolute paths. Parse builds
 * it from command-line arguments and gives a readable reason through error. ToPipeLine and
 * FromPipeLine turn it into a single space-separated line for forwarding and back again. Both
 * directions check the same verb set, the MaxPaths limit and the rooted-path rule, but
 * FromPipeLine only returns null on failure.
 */
using System.Text;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>
/// A file-manager context menu asking for one of the launcher's section
/// flows: <c>vellator --shell-action &lt;link|send|clip|folder|signin&gt;
/// [--to &lt;token&gt;] [-- &lt;paths…&gt;]</c>.
/// </summary>
internal sealed record ShellActionRequest(string Verb, string? Target, IReadOnlyList<string> Paths)
{
    public const string Flag = "--shell-action";
    public const string TargetFlag = "--to";
    public const string ShareLinkVerb = "link";
    public const string SendVerb = "send";
    public const string SendClipboardVerb = "clip";
    public const string ShareFolderVerb = "folder";
    public const string SignInVerb = "signin";

    /// <summary>
    /// IsPipeLine requires this prefix followed by a space, so a line with only the prefix is not a
    /// pipe line.
    /// </summary>
    internal const string PipePrefix = "VellaTor.Launcher.Shell.v1";
    /// <summary>
    /// FromPipeLine checks this limit as parts.Length - 2, because the verb and the target take the
    /// first two parts.
    /// </summary>
    internal const int MaxPaths = 1000;

    /// <summary>
    /// Lookup is ordinal and case-sensitive. Parse lowercases the verb before checking it;
    /// FromPipeLine does not, so a forwarded verb must already be lowercase.
    /// </summary>
    private static readonly HashSet<string> KnownVerbs = new(StringComparer.Ordinal)
    {
        ShareLinkVerb, SendVerb, SendClipboardVerb, ShareFolderVerb, SignInVerb,
    };

    /// <summary>
    /// Other options first, then the flag and its verb, then <c>--to</c>,
    /// then <c>--</c> and the files. An option after the flag is refused
    /// rather than read as a path.
    /// </summary>
    public static ShellActionRequest? Parse(IReadOnlyList<string> args, out string? error)
    {
        error = null;
        var flagIndex = -1;
        string? verb = null;
        // Only the first flag counts. For ["--shell-action", "send", "--", "/a"], flagIndex is 1,
        // the verb's index, so the second loop starts at "--". For "--shell-action=send",
        // flagIndex is the flag's own index.
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i] ?? string.Empty;
            if (arg.StartsWith(Flag + "=", StringComparison.OrdinalIgnoreCase))
            {
                verb = arg[(Flag.Length + 1)..];
                flagIndex = i;
                break;
            }

            if (string.Equals(arg, Flag, StringComparison.OrdinalIgnoreCase))
            {
                verb = i + 1 < args.Count ? args[i + 1] : null;
                flagIndex = i + 1;
                break;
            }
        }

        // A null result with a null error means no shell action was asked for; a non-null error
        // means the request was invalid.
        if (flagIndex < 0)
            return null;

        // Trimming and lowercasing means " Send" is accepted as "send".
        verb = verb?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(verb) || !KnownVerbs.Contains(verb))
        {
            error = $"{Flag} needs one of: {string.Join(", ", KnownVerbs)}.";
            return null;
        }

        string? target = null;
        var paths = new List<string>();
        var sawSeparator = false;
        for (var i = flagIndex + 1; i < args.Count; i++)
        {
            var arg = args[i] ?? string.Empty;
            // After the first "--", every argument is read as a path, including ones that look
            // like options.
            if (!sawSeparator && arg == "--")
            {
                sawSeparator = true;
                continue;
            }

            if (!sawSeparator && string.Equals(arg, TargetFlag, StringComparison.OrdinalIgnoreCase))
            {
                // The ++i consumes the value so it is not read as a path; a repeated --to replaces
                // the earlier value.
                target = i + 1 < args.Count ? args[++i] : null;
                if (string.IsNullOrWhiteSpace(target))
                {
                    error = $"{TargetFlag} needs a value.";
                    return null;
                }

                continue;
            }

            if (!sawSeparator && arg.StartsWith("--", StringComparison.Ordinal))
            {
                error = $"{arg} must come before {Flag}.";
                return null;
            }

            // Blank arguments are skipped and do not count toward the path total.
            if (string.IsNullOrWhiteSpace(arg))
                continue;

            // Absolute paths are also accepted before "--", so the separator is optional.
            if (!Path.IsPathRooted(arg))
            {
                error = $"{Flag} needs absolute paths.";
                return null;
            }

            paths.Add(arg);
        }

        // This applies to every verb, including signin.
        if (paths.Count == 0)
        {
            error = $"{Flag} {verb} needs at least one file.";
            return null;
        }

        if (paths.Count > MaxPaths)
        {
            error = $"{Flag} takes at most {MaxPaths} files at once.";
            return null;
        }

        return new ShellActionRequest(verb, target, paths);
    }

    // -------------------------------------------------------------------
    // Forward wire form. Every value is Base64 so spaces in paths and the
    // separators cannot break the parse.
    // -------------------------------------------------------------------

    public string ToPipeLine()
    {
        // Base64 never contains a space or "-", so neither the separator nor the null-target
        // marker can clash with a value. For example, Verb "send", no target and path "/a b" give
        // "VellaTor.Launcher.Shell.v1 send - L2EgYg==".
        var builder = new StringBuilder(PipePrefix).Append(' ').Append(Verb).Append(' ')
            .Append(Target is null ? "-" : Encode(Target));
        foreach (var path in Paths)
            builder.Append(' ').Append(Encode(path));
        return builder.ToString();
    }

    public static bool IsPipeLine(string? line) =>
        line is not null && line.StartsWith(PipePrefix + ' ', StringComparison.Ordinal);

    public static ShellActionRequest? FromPipeLine(string? line)
    {
        if (!IsPipeLine(line))
            return null;

        // After the split, parts[0] is the verb, parts[1] is the target or "-", and the rest are
        // paths; fewer than three parts means there is no path.
        var parts = line!.Substring(PipePrefix.Length + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3 || parts.Length - 2 > MaxPaths || !KnownVerbs.Contains(parts[0]))
            return null;

        try
        {
            var target = parts[1] == "-" ? null : Decode(parts[1]);
            var paths = parts.Skip(2).Select(Decode).ToList();
            // A single relative path among the decoded paths rejects the whole message.
            return paths.All(Path.IsPathRooted) ? new ShellActionRequest(parts[0], target, paths) : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static string Encode(string value) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    private static string Decode(string value) =>
        Encoding.UTF8.GetString(Convert.FromBase64String(value));
}

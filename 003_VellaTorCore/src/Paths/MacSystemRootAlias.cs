namespace VellaTor.Core.Paths;

// macOS publishes /var, /tmp and /etc as symlinks into /private. Folder-session callers may hold the
// public spelling while a race handler or test holds /private/var, and those fixed prefixes must stay
// equal. Arbitrary user symlinks are deliberately NOT followed: library path safety rejects them.
public static class MacSystemRootAlias
{
    private static readonly string[] Aliases = { "/var", "/tmp", "/etc" };

    public static string Normalize(string fullPath) => Normalize(fullPath, OperatingSystem.IsMacOS());

    /// <summary>
    /// Matches whole prefixes only: "/tmp/a" becomes "/private/tmp/a" and "/tmp" becomes
    /// "/private/tmp", while "/tmpx" is unchanged. Off macOS the path is returned as is.
    /// </summary>
    public static string Normalize(string fullPath, bool isMacOS)
    {
        if (!isMacOS) return fullPath;
        foreach (var alias in Aliases)
            if (string.Equals(fullPath, alias, StringComparison.Ordinal) ||
                fullPath.StartsWith(alias + "/", StringComparison.Ordinal))
                return "/private" + fullPath;
        return fullPath;
    }
}

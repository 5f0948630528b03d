namespace VellaTor.Core.Invites;

/// <summary>
/// Join links of the relay's form <c>{joinBase}/{inviteId}#secret={inviteSecret}[&amp;scope=account|contact]</c>;
/// the inviting launcher may append the folder-key wrap secret as <c>k={wrapSecret}</c>. The same link under
/// the app's <c>vellator://</c> scheme (as the OS hands it to the launcher) reads alike.
/// </summary>
public static class InviteLinkBuilder
{
    /// <summary>Longest link text read; anything longer is refused unread.</summary>
    public const int MaxLinkLength = 4096;

    /// <summary>The scheme the desktop app registers for its links (Uri lowercases it).</summary>
    private const string AppScheme = "vellator";

    /// <summary>Reads the invite id and secret of a join link.</summary>
    public static bool TryParseJoinUrl(string? joinUrl, out string inviteId, out string inviteSecret)
        => TryParseJoinUrl(joinUrl, out inviteId, out inviteSecret, out _);

    /// <summary>
    /// Reads a join link. False for anything that is not an absolute http(s) or vellator link whose last path segment
    /// names an invite and whose fragment (or query) carries its secret.
    /// </summary>
    public static bool TryParseJoinUrl(string? joinUrl, out string inviteId, out string inviteSecret, out string? wrapSecret)
    {
        inviteId = string.Empty;
        inviteSecret = string.Empty;
        wrapSecret = null;
        var text = (joinUrl ?? string.Empty).Trim();
        if (text.Length == 0 || text.Length > MaxLinkLength)
            return false;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != AppScheme)
            || string.IsNullOrEmpty(uri.Host))
            return false;

        var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
            return false;
        var id = Uri.UnescapeDataString(segments[^1]).Trim();
        if (id.Length == 0 || !IsTokenText(id))
            return false;

        string? secret = null;
        string? wrap = null;
        foreach (var part in (uri.Query.TrimStart('?') + "&" + uri.Fragment.TrimStart('#')).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0)
                continue;
            var key = part[..eq];
            var value = Uri.UnescapeDataString(part[(eq + 1)..]).Trim();
            if (value.Length == 0)
                continue;
            if (string.Equals(key, "secret", StringComparison.Ordinal))
                secret ??= value;
            else if (string.Equals(key, "k", StringComparison.Ordinal))
                wrap ??= value;
        }

        if (string.IsNullOrEmpty(secret))
            return false;
        inviteId = id;
        inviteSecret = secret;
        wrapSecret = wrap;
        return true;
    }

    private static bool IsTokenText(string value)
    {
        foreach (var c in value)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_' and not '.')
                return false;
        }
        return true;
    }
}

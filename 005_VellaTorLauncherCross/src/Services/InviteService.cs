using System;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Folder invites on the relay. A join link has the relay's form
/// <c>{joinBase}/{inviteId}#secret={inviteSecret}[&amp;scope=account|contact]</c>; the inviting launcher may
/// append the folder-key wrap secret as <c>k={wrapSecret}</c>.
/// </summary>
public sealed class InviteService
{
    /// <summary>The parts of a join link the launcher needs: which invite, its secret and the key wrap secret.</summary>
    public sealed record ParsedInviteLink(string InviteId, string InviteSecret, string? WrapSecret);

    /// <summary>
    /// Reads a join link. False for anything that is not an absolute http(s) link whose last path segment
    /// names an invite and whose fragment (or query) carries its secret.
    /// </summary>
    public static bool TryParseInviteLink(string? link, out ParsedInviteLink? parsed)
    {
        parsed = null;
        var text = (link ?? string.Empty).Trim();
        if (text.Length == 0 || text.Length > 4096)
            return false;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            || string.IsNullOrEmpty(uri.Host))
            return false;

        var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
            return false;
        var inviteId = Uri.UnescapeDataString(segments[^1]).Trim();
        if (inviteId.Length == 0 || !IsTokenText(inviteId))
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
        parsed = new ParsedInviteLink(inviteId, secret, wrap);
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

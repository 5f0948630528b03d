using VellaTor.Core.Auth;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Reads what a user pasted or a deep link carried into the sign-in box: a one-click sign-in link
/// (<c>{site}/a/{authId}#s={secret}</c> as the relay e-mails it, or the same path under the
/// <c>tether-auth://</c> scheme the desktop registers), or a bare e-mail code (its six digits,
/// spaces and dashes allowed). Anything else is <see cref="PastedAuthInputKind.Unknown"/>.
/// </summary>
public static class AuthLinkParser
{
    private const string DeepLinkScheme = "tether-auth";

    /// <summary>A sign-in link's id and secret, and the site it points at (empty for a deep link).</summary>
    public static bool TryParse(string? raw, out string authId, out string secret, out string server)
    {
        authId = secret = server = string.Empty;
        var text = (raw ?? string.Empty).Trim();
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri))
            return false;

        var isDeepLink = string.Equals(uri.Scheme, DeepLinkScheme, StringComparison.OrdinalIgnoreCase);
        if (!isDeepLink && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            return false;

        // The path ends in "a/{authId}"; a deep link may carry "a" as its host.
        var segments = (isDeepLink ? uri.Host + "/" + uri.AbsolutePath.Trim('/') : uri.AbsolutePath.Trim('/'))
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 2 || !string.Equals(segments[^2], "a", StringComparison.Ordinal))
            return false;
        var id = Uri.UnescapeDataString(segments[^1]);
        var linkSecret = ReadParameter(uri.Fragment, "s") ?? ReadParameter(uri.Query, "s");
        if (!IsAuthId(id) || string.IsNullOrWhiteSpace(linkSecret))
            return false;

        authId = id;
        secret = linkSecret;
        if (!isDeepLink)
        {
            var prefix = "/" + string.Join('/', segments[..^2]);
            server = (uri.GetLeftPart(UriPartial.Authority) + (prefix == "/" ? string.Empty : prefix)).TrimEnd('/');
        }

        return true;
    }

    public static bool TryParse(string? raw, out string authId, out string secret)
        => TryParse(raw, out authId, out secret, out _);

    /// <summary>
    /// Sorts pasted input: an auth link fills <paramref name="authId"/> and <paramref name="secret"/>,
    /// a bare code fills <paramref name="code"/> (digits only); the others stay null.
    /// </summary>
    public static PastedAuthInputKind Classify(string? raw, out string? authId, out string? secret, out string? code)
    {
        authId = secret = code = null;
        var text = (raw ?? string.Empty).Trim();
        if (text.Length == 0)
            return PastedAuthInputKind.Unknown;
        if (TryParse(text, out var id, out var linkSecret, out _))
        {
            authId = id;
            secret = linkSecret;
            return PastedAuthInputKind.AuthLink;
        }

        var digits = text.Replace(" ", string.Empty).Replace("-", string.Empty);
        if (digits.Length == EmailOtp.Length && digits.All(char.IsAsciiDigit))
        {
            code = digits;
            return PastedAuthInputKind.Code;
        }

        return PastedAuthInputKind.Unknown;
    }

    /// <summary>The relay's auth ids are 32 lowercase hex characters.</summary>
    private static bool IsAuthId(string value)
        => value.Length == 32 && value.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');

    private static string? ReadParameter(string part, string name)
    {
        foreach (var pair in part.TrimStart('#', '?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            if (equals > 0 && string.Equals(pair[..equals], name, StringComparison.Ordinal))
                return Uri.UnescapeDataString(pair[(equals + 1)..]);
        }

        return null;
    }
}

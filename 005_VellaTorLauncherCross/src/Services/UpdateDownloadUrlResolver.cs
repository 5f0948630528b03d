namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Which address the update buttons open. Only absolute http(s) addresses reach the browser and
/// only the Store's own schemes reach the Store, so a relay answer cannot make a click start an
/// arbitrary program; anything else resolves to empty, which the buttons treat as "nothing to open".
/// </summary>
internal static class UpdateDownloadUrlResolver
{
    /// <summary>An absolute http or https address, trimmed; otherwise empty.</summary>
    public static string ForBrowser(string? url)
    {
        var trimmed = (url ?? string.Empty).Trim();
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                ? uri.AbsoluteUri
                : string.Empty;
    }

    /// <summary>A Microsoft Store product link (<c>ms-windows-store:</c>) or a web page of the Store; otherwise empty.</summary>
    public static string ForMicrosoftStore(string? url)
    {
        var trimmed = (url ?? string.Empty).Trim();
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            return string.Empty;
        if (string.Equals(uri.Scheme, "ms-windows-store", StringComparison.OrdinalIgnoreCase))
            return trimmed;
        return uri.Scheme == Uri.UriSchemeHttps
            && (uri.Host.Equals("apps.microsoft.com", StringComparison.OrdinalIgnoreCase)
                || uri.Host.Equals("www.microsoft.com", StringComparison.OrdinalIgnoreCase))
                ? uri.AbsoluteUri
                : string.Empty;
    }

    /// <summary>The banner's download button: the release page when the relay names one, else the download itself.</summary>
    public static string ForUpdateButton(string? releasePageUrl, string? downloadUrl)
    {
        var page = ForBrowser(releasePageUrl);
        return page.Length > 0 ? page : ForBrowser(downloadUrl);
    }

    /// <summary>
    /// The block wall's download button: the release page only when the release it describes is at
    /// least the minimum version the relay demands (an older release would not lift the block),
    /// else <paramref name="fallbackUrl"/>.
    /// </summary>
    public static string ForBlockWall(string? releasePageUrl, string? latestVersion, string? minVersion, string? fallbackUrl)
    {
        var page = ForBrowser(releasePageUrl);
        if (page.Length > 0 && Satisfies(latestVersion, minVersion))
            return page;
        return ForBrowser(fallbackUrl);
    }

    private static bool Satisfies(string? version, string? minimum)
    {
        if (string.IsNullOrWhiteSpace(minimum))
            return !string.IsNullOrWhiteSpace(version);
        return TryParse(version, out var have) && TryParse(minimum, out var need) && have >= need;
    }

    private static bool TryParse(string? text, out Version version)
    {
        var core = (text ?? string.Empty).Trim().TrimStart('v', 'V').Split('-', '+')[0];
        return Version.TryParse(core, out version!);
    }
}

namespace VellaTor.Server.ContactClipboard;

/// <summary>
/// Limits the contact-clipboard routes apply on top of the server's settings.
/// </summary>
internal static class ContactClipboardEndpointAuthority
{
    /// <summary>
    /// The body limit a route reads under: the authority's limit when it names one below the
    /// settings' limit, else the settings' limit. A projection never raises the limit.
    /// </summary>
    internal static long ProjectedSettingsMaxBodySize(long settingsMaxBodySize, long? authorityMaxBodySize) =>
        authorityMaxBodySize is { } authority && authority >= 0
            ? Math.Min(settingsMaxBodySize, authority)
            : settingsMaxBodySize;
}

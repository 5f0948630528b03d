/*
 * Decides whether a request path belongs to the contact clipboard API, matching its versioned
 * prefix without regard to case.
 */
using Microsoft.AspNetCore.Http;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardEndpoints
{
    internal const string Prefix = "/contact-clipboard/v1";

    internal static bool IsRoute(PathString path)
    {
        // A path with no value is treated as empty, so it never matches.
        var value = path.Value ?? string.Empty;
        // Requiring "/" after the prefix keeps paths such as "/contact-clipboard/v10" out.
        return value.Equals(Prefix, StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith(Prefix + "/", StringComparison.OrdinalIgnoreCase);
    }
}

/*
 * Reads the capability tokens in a relay's version JSON and answers whether one of them is
 * present. Advertises and the quarantining overload both delegate to the three-argument reader.
 * That reader parses the body, can require a non-blank string "version", and accepts only an array
 * of non-blank strings; any other shape fails. The quarantining overload then keeps only the
 * tokens in the Known set.
 */
using System.Linq;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

public static class ContactWireCapabilities
{
    public const string ContactsV1 = "contacts-v1";
    public const string TransfersToContactsV1 = "transfers-to-contacts-v1";
    public const string ContactClipboardV1 = "contact-clipboard-v1";
    public const string ContactClipboardImagesV1 = "contact-clipboard-images-v1";
    public const string FileNotesV1 = "file-notes-v1";

    /// <summary>
    /// Strict reader; a missing array, wrong type, blank token, malformed
    /// document, or non-object root means the capability is absent.
    /// </summary>
    public static bool Advertises(string? versionBody, string capability)
    {
        // Passes requireVersion false, so a body without "version" still qualifies; a blank
        // capability argument never matches, and the ordinal comparison makes case significant.
        return TryReadCapabilities(versionBody, requireVersion: false, out var capabilities)
            && !string.IsNullOrWhiteSpace(capability)
            && capabilities.Contains(capability, StringComparer.Ordinal);
    }

    /// <summary>
    /// The reader for a relay's /version envelope: the same strict checks, and with
    /// <paramref name="quarantineUnknown"/> the tokens this launcher does not know are set aside
    /// (left out of <paramref name="capabilities"/>) rather than passed on.
    /// </summary>
    public static bool TryReadCapabilities(
        string? versionBody,
        bool quarantineUnknown,
        out IReadOnlyList<string> capabilities,
        bool requireVersion = false)
    {
        if (!TryReadCapabilities(versionBody, requireVersion, out capabilities))
            return false;
        if (quarantineUnknown)
            capabilities = capabilities.Where(Known.Contains).ToArray();
        return true;
    }

    private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
    {
        ContactsV1,
        TransfersToContactsV1,
        ContactClipboardV1,
        ContactClipboardImagesV1,
        FileNotesV1,
    };

    public static bool TryReadCapabilities(
        string? versionBody,
        bool requireVersion,
        out IReadOnlyList<string> capabilities)
    {
        // Set before any check so that every false return leaves an empty list.
        capabilities = Array.Empty<string>();
        if (string.IsNullOrWhiteSpace(versionBody))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(versionBody);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            if (requireVersion
                && (!document.RootElement.TryGetProperty("version", out var version)
                    || version.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(version.GetString())))
            {
                return false;
            }
            if (!document.RootElement.TryGetProperty("capabilities", out var values))
            {
                // A missing "capabilities" property is a successful read with an empty list, so
                // Advertises then answers false without the body being rejected.
                return true;
            }
            if (values.ValueKind != JsonValueKind.Array)
            {
                return false;
            }
            var parsed = new List<string>();
            foreach (var value in values.EnumerateArray())
            {
                if (value.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(value.GetString()))
                {
                    // One bad element fails the whole read, so ["contacts-v1", 3] yields false
                    // rather than a partial list.
                    return false;
                }
                parsed.Add(value.GetString()!);
            }
            capabilities = parsed;
            return true;
        }
        catch (JsonException)
        {
            // A malformed document is reported as false instead of letting the parse exception
            // reach the caller.
            return false;
        }
    }
}

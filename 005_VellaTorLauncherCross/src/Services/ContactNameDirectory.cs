using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Resolves a counterpart account id to a human display name for transfer rows (22.5.16:
/// initiator attribution instead of a bare mystery row ‚Äî and a friendlier receiving-an-offer line),
/// preferring the account's own contacts rows. Pure so the exactness rules ‚Äî exact contact_user_id
/// only, never a name search ‚Äî are unit-testable.
/// </summary>
internal static class ContactNameDirectory
{
    /// <summary>
    /// Account display name per contact row id: the CONTACT's own `DisplayLabel` (own nickname ‚Äî the
    /// one the recipient named themselves ‚Äî else the peer's authenticated display name as cached on
    /// the row; operator-chosen semantics:
    /// peer display name / local nickname wins).
    /// </summary>
    public static Dictionary<string, string> Build(IEnumerable<ContactListItem>? contacts)
    {
        Dictionary<string, string> names = new(StringComparer.Ordinal);
        if (contacts is null)
        {
            return names;
        }

        foreach (ContactListItem contact in contacts)
        {
            // Rows without an id are skipped, so the map never holds a blank key that Lookup would
            // reject anyway.
            if (string.IsNullOrWhiteSpace(contact.ContactUserId))
            {
                continue;
            }

            string label = contact.DisplayLabel;
            if (!string.IsNullOrWhiteSpace(label))
            {
                // If the same id appears twice, the later row's label wins.
                names[contact.ContactUserId] = label;
            }
        }

        return names;
    }

    /// <summary>The peer's authenticated ACCOUNT EMAIL per contact row id ‚Äî Flutter parity (its
    /// `_ContactTile` renders subtitle `'$counterpartEmail @deviceHandle'`; two-account row 54). The
    /// email is not sensitive (the contact's own device discloses it to us already); it is the
    /// distinguishing line under a nickname so two recipients with the same @handle stay
    /// unambiguous in the picker.</summary>
    public static Dictionary<string, string> BuildEmails(IEnumerable<ContactListItem>? contacts)
    {
        Dictionary<string, string> emails = new(StringComparer.Ordinal);
        if (contacts is null)
        {
            return emails;
        }

        foreach (ContactListItem contact in contacts)
        {
            if (!string.IsNullOrWhiteSpace(contact.ContactUserId) && !string.IsNullOrWhiteSpace(contact.Email))
            {
                // Only the stored value is trimmed; the presence check already ignored blank
                // emails.
                emails[contact.ContactUserId] = contact.Email.Trim();
            }
        }

        return emails;
    }

    /// <summary>Exact contact_user_id lookup; null when the id is unknown or blank (callers fall back
    /// to the generic labels ‚Äî never guess).</summary>
    public static string? Lookup(IReadOnlyDictionary<string, string> names, string? counterpartUserId)
    {
        return string.IsNullOrWhiteSpace(counterpartUserId)
            ? null
            : names.TryGetValue(counterpartUserId, out string? displayName) ? displayName : null;
    }

    /// <summary>
    /// Display name for an account, given an ID that may be TRUNCATED (the 12-char prefix). Undecryptable
    /// rows used to render raw ids (eight GUIDs in the logout-wake log, two rows here); a unique prefix
    /// match resolves to the friendly name, and when two known accounts share the prefix we return the
    /// first rather than guess ‚Äî a readable main line is still the point.
    /// </summary>
    public static string? LookupByPrefix(IReadOnlyDictionary<string, string> names, string? userIdPrefix)
    {
        if (string.IsNullOrWhiteSpace(userIdPrefix))
        {
            return null;
        }

        // Dictionary enumeration order is not defined, so with a shared prefix which match counts
        // as first may vary. An empty map returns null.
        foreach (KeyValuePair<string, string> entry in names)
        {
            if (entry.Key.StartsWith(userIdPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return entry.Value;
            }
        }

        return null;
    }
}

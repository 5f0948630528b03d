namespace VellaTor.Launcher.Cross;

/// <summary>
/// The transfer-list row id of a contact clipboard offer: a fixed prefix and the offer id, so a
/// row's actions can tell a contact clipboard row from file and batch rows (those use their own
/// prefixes, e.g. "account-batch:") and find the offer it stands for.
/// </summary>
internal static class ContactClipboardRowId
{
    private const string Prefix = "contact-clipboard:";

    public static string ForOffer(string offerId) => Prefix + (offerId ?? string.Empty).Trim();

    public static bool IsContactClipboardRow(string? rowId)
        => rowId is not null && rowId.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>The offer id of a contact clipboard row; false for any other row or an empty id.</summary>
    public static bool TryParseOfferId(string? rowId, out string offerId)
    {
        offerId = IsContactClipboardRow(rowId) ? rowId![Prefix.Length..] : string.Empty;
        return offerId.Length > 0;
    }
}

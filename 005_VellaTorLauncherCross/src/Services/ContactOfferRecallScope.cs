namespace VellaTor.Launcher.Cross.Services;

/// <summary>Client-side scope truths for the live-offer command ‚Äî pure, unit-testable.</summary>
public static class ContactOfferRecallScope
{
    /// <summary>
    /// How many OTHER live offers (withdrawable contact offers, same recipient account, same file
    /// name) the command would also recall. A recall confirmation event carries only transfer ids ‚Äî
    /// this answer is the notice's stand-in for the uncounted remainder ("¬∑ N more"), so a two-copy
    /// recall never claims a completeness the row data does not hold.
    /// </summary>
    public static int CountOtherLiveOffers(IEnumerable<TransferViewModel>? rows, string? withdrawnTransferId, string? fileName, string? recipientUserId)
    {
        if (rows is null || string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(recipientUserId))
        {
            return 0;
        }

        int count = 0;
        foreach (TransferViewModel row in rows)
        {
            // The withdrawn row is excluded only when its id is given; with a blank id every
            // matching row counts. The recipient matches ignoring case, the file name exactly.
            if (row?.CanWithdraw == true && row.IsContactOffer
                && !(!string.IsNullOrEmpty(withdrawnTransferId) && string.Equals(row.Id, withdrawnTransferId, StringComparison.Ordinal))
                && string.Equals(row.CounterpartUserId, recipientUserId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(row.FileName, fileName, StringComparison.Ordinal))
            {
                count++;
            }
        }

        return count;
    }
}

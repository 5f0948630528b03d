using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Row bookkeeping for the offer inbox (2026-07-06 offer/grant arc slice backend-before-ui). The
/// inbox carries no order contract, so membership is the only thing that matters: a handled offer
/// leaves the visible list or the operator can approve/decline the same offer twice.
/// Pure so the rule is unit-testable without the desktop shell.
/// </summary>
internal static class ContactOfferListing
{
    /// <summary>
    /// Removes the visible row for <paramref name="transferId"/> found by id (searching from the end)
    /// ‚Äî the last-applied list order is not a federation contract, so positional removal would be
    /// wrong by assumption.
    /// </summary>
    public static bool RemoveHandled(IList<ContactOfferViewModel> offers, string transferId)
    {
        // Ids are matched ordinally, so only an exact id removes a row. Only one row is removed;
        // false means nothing changed.
        for (int index = offers.Count - 1; index >= 0; index--)
        {
            if (string.Equals(offers[index].Id, transferId, StringComparison.Ordinal))
            {
                offers.RemoveAt(index);
                return true;
            }
        }

        return false;
    }
}

/*
 * Decision on whether a transfer to a contact may proceed, or the reason it may not.
 */
namespace VellaTor.Server.Transfers;

internal enum ContactTransferVerdict
{
    Authorized,
    NotAuthorized,
    Blocked,
    OfferLimitReached
}

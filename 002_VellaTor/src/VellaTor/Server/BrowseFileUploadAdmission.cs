/*
 * Reserves staged capacity for a browse file upload through the ledger, and if reserving throws,
 * including on cancellation, clears the request's upload flag before the exception propagates.
 */
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Server;

internal static class BrowseFileUploadAdmission
{
    public static async Task<StagedCapReservation?> ReserveAsync(
        BrowseRelayRequest browseRequest,
        StagedCapReservationLedger ledger,
        long requestedBytes,
        long cap,
        Func<CancellationToken, Task<long>> readCommittedStagedBytes,
        CancellationToken cancellationToken)
    {
        try
        {
            return await ledger.TryReserveAsync(requestedBytes, cap, readCommittedStagedBytes, cancellationToken);
        }
        catch
        {
            // Without this, a failed reservation would leave the request marked as uploading; a
            // normal return, null included, leaves the flag as it was.
            lock (browseRequest)
                browseRequest.FileUploadInProgress = false;
            throw;
        }
    }
}

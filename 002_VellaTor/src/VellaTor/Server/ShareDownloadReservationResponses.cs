/*
 * Turns a download reservation that did not succeed into an HTTP error result with a JSON body. A
 * missing link gives 404 Not Found; a revoked link, an expired link or a reached download limit
 * gives 410 Gone; a conflict gives 409 Conflict. Any other status throws
 * InvalidOperationException, so callers must handle a successful reservation themselves before
 * calling.
 */
using Microsoft.AspNetCore.Http;

namespace VellaTor.Server;

internal static class ShareDownloadReservationResponses
{
    /// <summary>
    /// linkId is echoed in every error body except the not-found one, and only the download-limit
    /// body also reports reservation.MaxDownloads.
    /// </summary>
    public static IResult Create(
        string linkId,
        ShareDownloadReservation reservation)
    {
        // The discard arm means a status value added later fails loudly here instead of falling
        // through to a default response.
        return reservation.Status switch
        {
            ShareDownloadReservationStatus.Missing =>
                Results.NotFound(new
                {
                    error = "share_link_not_found",
                }),
            ShareDownloadReservationStatus.Revoked =>
                Results.Json(
                    new
                    {
                        error = "share_link_revoked",
                        linkId,
                    },
                    statusCode: StatusCodes.Status410Gone),
            ShareDownloadReservationStatus.Expired =>
                Results.Json(
                    new
                    {
                        error = "share_link_expired",
                        linkId,
                    },
                    statusCode: StatusCodes.Status410Gone),
            ShareDownloadReservationStatus.DownloadLimitReached =>
                Results.Json(
                    new
                    {
                        error = "download_limit_reached",
                        linkId,
                        maxDownloads = reservation.MaxDownloads,
                    },
                    statusCode: StatusCodes.Status410Gone),
            ShareDownloadReservationStatus.Conflict =>
                Results.Json(
                    new
                    {
                        error = "download_reservation_failed",
                        linkId,
                    },
                    statusCode: StatusCodes.Status409Conflict),
            _ => throw new InvalidOperationException(
                "A successful download reservation has no error response."),
        };
    }
}

/*
 * Turns a ShareDownloadPreparationResult into HTTP results. Reservation failures are delegated to
 * ShareDownloadReservationResponses. A missing blob, whether found before or after reserving,
 * becomes a 410 with code file_unavailable, plus a log line and a telemetry notice. A ready result
 * becomes either a streamed file or a redirect to the presigned URL. RecordDownloadedEventAsync
 * runs after delivery and only logs its own failures.
 */
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server;

internal static class ShareDownloadPreparationResponses
{
    public static IResult CreateFailure(
        string linkId,
        string storedFileName,
        ShareDownloadPreparationResult preparation)
    {
        // The HTTP response for missing, revoked, expired or limit-reached links is chosen from
        // the reservation's status.
        if (preparation.Status == ShareDownloadPreparationStatus.ReservationFailed)
        {
            return ShareDownloadReservationResponses.Create(linkId, preparation.Reservation);
        }

        // Ready is the only status left here, and it has no failure response, so calling this for
        // a successful preparation throws.
        if (preparation.Status is not (
            ShareDownloadPreparationStatus.BlobUnavailableBeforeReservation or
            ShareDownloadPreparationStatus.BlobUnavailableAfterReservation))
        {
            throw new InvalidOperationException("A ready share download has no failure response.");
        }

        // Both arrive here for a GONE blob. `file_unavailable` + 410 tells the client
        // the failure is permanent.
        Serilog.Log.Warning(
            "Lifecycle: {Event} {LinkId} {Status} storedFileName={StoredFileName}",
            "share_link_download_blob_missing",
            linkId,
            "gone",
            storedFileName);
        // The message and tag tell apart a blob missing before the reservation from one that
        // disappeared after it.
        Telemetry.CaptureNotice(
            preparation.Status == ShareDownloadPreparationStatus.BlobUnavailableAfterReservation
                ? "Share-link download failed after reservation because the local payload blob disappeared; the reservation was released."
                : "Share-link download failed: the link is live but its payload blob is gone; recipient got file_unavailable (410).",
            "relay-storage",
            [preparation.Status == ShareDownloadPreparationStatus.BlobUnavailableAfterReservation
                ? "share-link-download-blob-missing-after-reservation"
                : "share-link-download-blob-missing"]);

        // Body is { code: "file_unavailable", linkId }.
        return Results.Json(new
        {
            code = "file_unavailable",
            linkId,
        }, statusCode: StatusCodes.Status410Gone);
    }

    /// <summary>
    /// Requires Ready. A null PresignedUrl means stream delivery was chosen, so Stream is expected
    /// to be set.
    /// </summary>
    public static IResult CreateDelivery(ShareDownloadPreparationResult preparation, string originalFileName)
    {
        if (preparation.Status is not ShareDownloadPreparationStatus.Ready)
        {
            throw new InvalidOperationException("Only a ready share download can create a delivery response.");
        }

        if (preparation.PresignedUrl is null)
        {
            // Range processing lets clients request byte ranges of the stored file. The download
            // name shown to the client is the original file name.
            return Results.File(preparation.Stream!, "application/octet-stream", originalFileName, enableRangeProcessing: true);
        }

        // With permanent and preserveMethod both false this is a 302 redirect. The URL is passed
        // as its escaped absolute form.
        return Results.Redirect(
            preparation.PresignedUrl.GetComponents(UriComponents.AbsoluteUri, UriFormat.UriEscaped),
            permanent: false,
            preserveMethod: false);
    }

    /// <summary>
    /// insertEvent is the caller's write of the downloaded event. It runs after the response has
    /// been decided.
    /// </summary>
    public static async Task RecordDownloadedEventAsync(
        Func<Task> insertEvent,
        string linkId)
    {
        try
        {
            await insertEvent();
        }
        catch (Exception lifecycleWriteFailure)
        {
            // The file is already delivered here, so a failed event write must
            // not turn into a failure response, but it is still logged.
            Serilog.Log.Warning(
                lifecycleWriteFailure,
                "Lifecycle telemetry write failed for downloaded share link {LinkId}",
                linkId);
        }
    }
}

/*
 * Prepares a public share-link download. It checks that the blob exists, presigns a URL unless
 * streaming, and then either reserves a download slot or revalidates an existing grant in the
 * database. For stream delivery, the blob is opened only after that. The result record carries the
 * status and the reservation, URL or stream, which ShareDownloadPreparationResponses turns into
 * HTTP responses. If opening the stream fails, a reservation this call took is released again.
 */
using System.Data.Common;
using VellaTor.Core.Storage;

namespace VellaTor.Server;

/// <summary>
/// Reservation is null only for BlobUnavailableBeforeReservation. A Ready result carries either
/// PresignedUrl or Stream, never both.
/// </summary>
internal sealed record ShareDownloadPreparationResult(
    ShareDownloadPreparationStatus Status,
    ShareDownloadReservation? Reservation = null,
    Uri? PresignedUrl = null,
    Stream? Stream = null);

internal static class ShareDownloadPreparation
{
    public static async Task<ShareDownloadPreparationResult> PrepareAsync(
        DbConnection connection,
        IBlobStorage storage,
        string linkId,
        string storedFileName,
        string originalFileName,
        DateTimeOffset nowUtc,
        TestOnlyRequestBarrier? testBarrier,
        CancellationToken cancellationToken,
        Func<DbConnection, string, Task>? releaseReservation = null,
        // When false, the caller has already proven an active download grant
        // (see ShareDownloadGrant.IsWithinExistingGrant) and this request
        // only re-validates the link rather than burning a fresh download_count.
        bool consumesDownload = true,
        // When true, the blob is opened as a stream instead of handing out a
        // presigned URL, so the presign is skipped.
        bool streamDelivery = false)
    {
        // The existence check runs before any database write, so a blob that is already missing
        // costs no download_count.
        BlobObjectDescriptor? descriptor = await storage.GetDescriptorAsync(storedFileName, cancellationToken);
        if (descriptor is null)
        {
            return new ShareDownloadPreparationResult(ShareDownloadPreparationStatus.BlobUnavailableBeforeReservation);
        }

        // The presign lifetime equals ShareDownloadGrant.Window. Because presigning happens before
        // reserving, a throw here leaves the count untouched.
        Uri? presignedUrl = streamDelivery
            ? null
            : await storage.GetPresignedDownloadUrlAsync(
                storedFileName,
                TimeSpan.FromMinutes(15),
                originalFileName,
                cancellationToken);

        // When supplied, the request pauses here, after the storage work and before the database
        // reservation.
        if (testBarrier != null)
        {
            await testBarrier.SignalAndWaitAsync(cancellationToken);
        }

        ShareDownloadReservation reservation = consumesDownload
            ? await ShareDownloadReservations.ReserveAsync(connection, linkId, nowUtc, cancellationToken)
            : await ShareDownloadReservations.RevalidateExistingGrantAsync(connection, linkId, nowUtc, cancellationToken);

        if (!reservation.IsReserved)
        {
            return new ShareDownloadPreparationResult(ShareDownloadPreparationStatus.ReservationFailed, Reservation: reservation);
        }

        // Redirect delivery ends here, and the blob itself is never opened by this method.
        if (presignedUrl != null)
        {
            return new ShareDownloadPreparationResult(ShareDownloadPreparationStatus.Ready, Reservation: reservation, PresignedUrl: presignedUrl);
        }

        try
        {
            // The open stream is passed out in the result and not disposed here.
            Stream stream = await storage.OpenReadAsync(storedFileName, cancellationToken);
            return new ShareDownloadPreparationResult(ShareDownloadPreparationStatus.Ready, Reservation: reservation, Stream: stream);
        }
        catch (Exception deliveryPreparationFailure)
        {
            try
            {
                // Only a consuming request added to download_count. A grant revalidation wrote
                // nothing, so there is nothing to undo. releaseReservation lets the caller replace
                // the default ShareDownloadReservations.ReleaseAsync.
                if (consumesDownload)
                {
                    await (releaseReservation ?? ShareDownloadReservations.ReleaseAsync)(connection, linkId);
                }
            }
            catch (Exception releaseFailure)
            {
                // If the release also fails, both exceptions are wrapped together and the original
                // failure is not rethrown on its own.
                throw new InvalidOperationException(
                    "Failed to release a share download reservation after delivery preparation failed.",
                    new AggregateException(deliveryPreparationFailure, releaseFailure));
            }

            // Only a not-found error (the blob vanished between the descriptor check and the open)
            // becomes a status. Any other error is rethrown after the release.
            if (deliveryPreparationFailure is FileNotFoundException or DirectoryNotFoundException)
            {
                return new ShareDownloadPreparationResult(
                    ShareDownloadPreparationStatus.BlobUnavailableAfterReservation,
                    Reservation: reservation);
            }

            throw;
        }
    }
}

/*
 * Result of preparing a share download, telling apart a blob lost before reservation from one lost
 * after it.
 */
namespace VellaTor.Server;

internal enum ShareDownloadPreparationStatus
{
    Ready,
    ReservationFailed,
    BlobUnavailableBeforeReservation,
    BlobUnavailableAfterReservation
}

/*
 * Result of reserving a share download, or the reason no reservation was made.
 */
namespace VellaTor.Server;

internal enum ShareDownloadReservationStatus
{
    Reserved,
    Missing,
    Revoked,
    Expired,
    DownloadLimitReached,
    Conflict,
    ReservationFailed
}

/*
 * States a share link finalization attempt can report, from prepared or replayed through to
 * created.
 */
namespace VellaTor.Server;

internal enum ShareLinkFinalizationDisposition
{
    Prepared,
    Replay,
    Conflict,
    InProgress,
    CleanupPending,
    AccountUnavailable,
    Created
}

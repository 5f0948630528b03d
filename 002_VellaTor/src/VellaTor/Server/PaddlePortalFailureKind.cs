/*
 * Categorizes why a Paddle portal request failed, including timeout and cancellation.
 */
namespace VellaTor.Server;

internal enum PaddlePortalFailureKind
{
    Unhandled,
    Defect,
    Forbidden,
    Unavailable,
    TimedOut,
    Cancelled
}

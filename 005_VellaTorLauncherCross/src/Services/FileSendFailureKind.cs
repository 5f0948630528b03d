/*
 * Why a file send failed or ended; None, the default, means no failure.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum FileSendFailureKind
{
    None,
    InvalidTarget,
    AlreadyRunning,
    InvalidRequest,
    Cancelled,
    LifecycleEnded,
}

/*
 * Which clipboard backend is in use, and each way an attempt to flush the Windows clipboard can
 * end.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum ClipboardPersistenceBackend
{
    Unknown,
    NativeOle,
    ManagedHeadless,
}

internal enum ClipboardPersistenceResult
{
    NotWindows,
    ManagedBackend,
    WrongThread,
    NoOwner,
    ForeignOwner,
    OwnershipUnknown,
    OwnershipChanged,
    Flushed,
    FlushFailed,
}

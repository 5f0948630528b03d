/*
 * How received-folder input is handled: left unchanged, committed or rejected.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum ReceivedFolderInputKind
{
    Unchanged,
    Commit,
    Rejected,
}

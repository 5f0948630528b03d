/*
 * The result of importing a folder key, or the step where the import stopped.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum FolderKeyImportOutcome
{
    Imported,
    NoEnvelope,
    NoWrapSecret,
    UnwrapFailed,
    StoreUnavailable,
}

/*
 * Counts process start results; accepted when anything started or was deferred.
 */
namespace VellaTor.Launcher.Cross.Services;

internal readonly record struct FolderProcessStartOutcome(int Started, int Deferred, int ExternallyOwned)
{
    public bool Accepted => Started > 0 || Deferred > 0;
}

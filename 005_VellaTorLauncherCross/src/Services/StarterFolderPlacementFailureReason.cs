/*
 * Why placing a starter folder failed.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum StarterFolderPlacementFailureReason
{
    UnverifiedOwner,
    NoDestination,
    LinkedParent,
}

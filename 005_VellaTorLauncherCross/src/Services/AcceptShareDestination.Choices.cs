/*
 * The user's answers when accepting a share into a destination, and what a collision finds at that
 * destination.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum AcceptShareDestinationChoice
{
    UseDefault,
    ChooseDifferentLocation,
    NotNow,
}

internal enum AcceptShareDestinationCollisionChoice
{
    UseExistingDirectory,
    KeepBoth,
    ChooseDifferentLocation,
    NotNow,
}

internal enum AcceptShareDestinationCollisionKind
{
    None,
    Directory,
    File,
}

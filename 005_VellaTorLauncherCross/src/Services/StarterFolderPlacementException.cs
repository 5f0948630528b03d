namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The starter folder could not be placed; Reason says why (no verified owner, no usable
/// destination, a linked parent) and goes into the telemetry tag.
/// </summary>
internal sealed class StarterFolderPlacementException : InvalidOperationException
{
    internal StarterFolderPlacementException(StarterFolderPlacementFailureReason reason, string message)
        : base(message)
    {
        Reason = reason;
    }

    internal StarterFolderPlacementFailureReason Reason { get; }
}

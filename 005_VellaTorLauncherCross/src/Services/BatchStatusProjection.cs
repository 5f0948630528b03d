namespace VellaTor.Launcher.Cross.Services;

/// <summary>The state a batch history row is projected from when its wording is chosen.</summary>
internal enum BatchStatusProjection
{
    Receiving,
    Unavailable,
}

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Only SameOrNewerAlreadyRunning names the other instance as already running; the other two name a
/// blocked build.
/// </summary>
public enum SecondInstanceKind
{
    SameOrNewerAlreadyRunning,
    NewerBuildBlocked,
    UnknownBuildBlocked,
    /// <summary>The start path's name for SameOrNewerAlreadyRunning: this installation already
    /// runs the profile, so the second start forwards to it.</summary>
    SameInstallation = SameOrNewerAlreadyRunning,
}

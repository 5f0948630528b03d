namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Safe is the zero default.
/// </summary>
internal enum RootBindingCheck { Safe, BindingRefused, IoUnavailable, Unavailable, Ok = Safe }
public enum RootSpawnDecision
{
    Spawn, Materialize, ParkRootMissing, SkipParked,

    // The session seed's names: an established root that is gone (not recreated), and a parked one.
    SkipConfirmedMissing = ParkRootMissing,
    SkipMissingParked = SkipParked,
}

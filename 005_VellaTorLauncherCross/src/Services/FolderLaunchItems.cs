namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Safe is the zero default.
/// </summary>
internal enum RootBindingCheck { Safe, BindingRefused, IoUnavailable, Unavailable }
public enum RootSpawnDecision { Spawn, Materialize, ParkRootMissing, SkipParked }

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The running-instance marker of a profile: which process owns it, its launcher version and when it
/// started, so a second launch can find, describe or stop it.
/// </summary>
public sealed record RunningInstanceInfo(
    int Pid,
    string Version,
    DateTimeOffset StartedUtc);

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Which leg of the path to the server works; Unknown is zero until a probe answers.
/// </summary>
public enum NetworkPathStatus
{
    Unknown,
    Healthy,
    NoInternet,
    VellaTorUnreachable,
    RelayUnhealthy,
}

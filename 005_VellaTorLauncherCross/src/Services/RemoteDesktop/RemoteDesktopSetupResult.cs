/*
 * Carries one setup, probe or disable outcome: its state, reason code and the configuration built
 * for it.
 */
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

internal sealed record RemoteDesktopSetupResult(
    RemoteDesktopState State,
    string ReasonCode,
    RemoteDesktopBackendConfiguration Configuration)
{
    public bool IsReady => State == RemoteDesktopState.Ready;
}

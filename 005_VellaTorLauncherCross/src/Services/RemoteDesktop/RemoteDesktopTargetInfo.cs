using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

internal sealed record RemoteDesktopTargetInfo(
    RemoteDesktopCapability Capability,
    string TargetPublicKeyBase64,
    string InitiatorPublicKeyBase64);

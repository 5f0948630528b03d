using System.Text.Json.Serialization;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// Non-secret Remote Desktop backend settings kept in remote-desktop.json. The backend secret
/// itself lives only in the protected store; <see cref="CredentialStored"/> records whether one
/// was last confirmed there.
/// </summary>
internal sealed record RemoteDesktopBackendConfiguration
{
    public const int DefaultBackendPort = 5900;

    public static RemoteDesktopBackendConfiguration Default { get; } = new();

    public bool Enabled { get; init; }

    public int BackendPort { get; init; } = DefaultBackendPort;

    public bool UseIPv6Loopback { get; init; }

    public string BackendId { get; init; } = RemoteDesktopCredentialScope.DefaultBackendId;

    public bool CredentialStored { get; init; }

    public string LastReasonCode { get; init; } = "setup_required";

    public DateTimeOffset? LastProbedUtc { get; init; }

    [JsonIgnore]
    public bool IsPortValid => BackendPort is > 0 and <= 65535;

    /// <summary>The loopback address the backend listens on, built from the port settings.</summary>
    [JsonIgnore]
    public RemoteDesktopBackendEndpoint Endpoint => new(BackendPort, UseIPv6Loopback);
}

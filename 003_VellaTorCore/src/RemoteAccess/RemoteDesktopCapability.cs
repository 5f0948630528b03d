using System;
using System.Text.Json.Serialization;

namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// Advertisement of whether this desktop/server can accept a managed
/// Remote Desktop session right now.
///
/// Carries only coarse readiness, the advertised backend kind and profile id,
/// and session counts — no credentials.
/// </summary>
public sealed record RemoteDesktopCapability(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("backendKind")] string? BackendKind = null,
    [property: JsonPropertyName("viewerGatewayVersion")] int ViewerGatewayVersion = 1,
    [property: JsonPropertyName("managedAuthorization")] bool ManagedAuthorization = true,
    [property: JsonPropertyName("activeSessionCount")] int ActiveSessionCount = 0,
    [property: JsonPropertyName("reasonCode")] string? ReasonCode = null,
    [property: JsonPropertyName("backendProfileId")] string? BackendProfileId = null)
{
    /// <summary>Default disabled capability used when the surface is off or not yet configured.</summary>
    public static RemoteDesktopCapability Disabled(string? reasonCode = null) => new(
        ProtocolVersion: 2,
        State: RemoteDesktopState.Disabled.ToWire(),
        ReasonCode: reasonCode);

    /// <summary>True only when the state string is exactly "ready", authorization is managed and the protocol version is 2.</summary>
    public bool IsReady
        => string.Equals(State, RemoteDesktopState.Ready.ToWire(), StringComparison.Ordinal)
           && ManagedAuthorization
           && ProtocolVersion == 2;

    /// <summary>Parses the wire state into the strongly-typed enum when known.</summary>
    public RemoteDesktopState ParsedState => RemoteDesktopStateExtensions.Parse(State);
}

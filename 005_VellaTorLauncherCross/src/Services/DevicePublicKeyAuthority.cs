using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The body of a device E2E public-key publication: this device's public key and the publication
/// scopes of every folder whose key the protected store holds, so the relay's grant inbox follows
/// the store's own inventory rather than a synthetic absence. <c>POST /me/device-e2e-key</c> reads
/// the key as <c>e2ePublicKey</c>.
/// </summary>
internal sealed record DevicePublicKeyAuthority(
    [property: JsonPropertyName("e2ePublicKey")] string PublicKey,
    IReadOnlyList<string> FolderScopes);

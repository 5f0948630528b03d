/*
 * Immutable value describing one device: its id, owning user, revoked flag and end-to-end public
 * key.
 */
namespace VellaTor.Server;

internal sealed record RemoteDesktopDeviceRecord(
    string DeviceId,
    string UserId,
    bool Revoked,
    string E2ePublicKey);

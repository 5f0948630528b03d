/*
 * Describes one account device; full folder sync support defaults to true when omitted.
 */
namespace VellaTor.Server;

internal sealed record AccountDeviceRecord(
    string DeviceId,
    string DeviceName,
    string Platform,
    bool FullFolderSyncSupported = true);

/*
 * Exception with a fixed message: device ownership changed before an identity mutation committed.
 */
#nullable enable

namespace VellaTor.Server;

internal sealed class DeviceOwnershipChangedException : Exception
{
    public DeviceOwnershipChangedException()
        : base("Device ownership changed before the identity mutation committed.")
    {
    }
}

/*
 * Internal enums naming a disk-space condition's severity and the kind of disk-space signal.
 */
namespace VellaTor.Core.Diagnostics;

internal enum DiskSpaceSeverity
{
    Low = 0,
    Full = 1,
}

internal enum DiskSpaceSignal
{
    Low = 0,
    Download = 1,
    Scan = 2,
    Restage = 3,
}

/*
 * Outcome of applying a folder profile between devices, including a refusal when the source and
 * target are the same device.
 */
namespace VellaTor.Server;

internal enum DeviceFolderProfileApplyOutcome
{
    Applied,
    InvalidSource,
    InvalidTarget,
    SameDevice
}

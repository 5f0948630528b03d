/*
 * Four states of a device revoke. Confirm is the zero value and so the default.
 */
namespace VellaTor.Launcher.Cross.State;

public enum DeviceRevokeState
{
    Confirm,
    Submitting,
    Success,
    Error,
}

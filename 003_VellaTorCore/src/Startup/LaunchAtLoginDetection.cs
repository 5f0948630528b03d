/*
 * Login-item action, state and platform enums; each alias shares its original's value, so both
 * compare equal.
 */
namespace VellaTor.Core.Startup;

public enum LoginItemAction
{
    Ensure,
    Remove,
    Skip,
    NoOp = Skip,
}

public enum LoginItemState
{
    Unsupported,
    NotInstalled,
    Installed,
    Stale,
    Absent = NotInstalled,
    Present = Installed,
}

public enum LoginItemPlatform
{
    MacOs,
    Linux,
    Windows,
    Unknown,
    MacLaunchAgent = MacOs,
}

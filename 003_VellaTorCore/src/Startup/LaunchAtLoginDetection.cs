namespace VellaTor.Core.Startup;

public enum LoginItemAction
{
    Ensure,
    Remove,
    Skip,
}

public enum LoginItemState
{
    Unsupported,
    NotInstalled,
    Installed,
    Stale,
}

/// <summary>
/// Unknown is last, not zero, so default(LoginItemPlatform) is MacOs.
/// </summary>
public enum LoginItemPlatform
{
    MacOs,
    Linux,
    Windows,
    Unknown,
}

namespace VellaTor.Core.Startup;

/// <summary>What is wrong with a login entry that exists but is not the current one.</summary>
public enum LoginItemStaleKind
{
    /// <summary>Not stale, or stale only in its supervisor script.</summary>
    None = 0,
    /// <summary>The entry starts a different (moved or older) launcher.</summary>
    TargetChanged = 1,
    /// <summary>The entry starts the launcher directly, so a crash is never restarted.</summary>
    LegacyUnsupervisedExecutable = 2,
    /// <summary>The old macOS relaunch helper job is still registered.</summary>
    LegacyLaunchAgentHelper = 3,
    /// <summary>The entry could not be read or parsed.</summary>
    Unreadable = 4,
}

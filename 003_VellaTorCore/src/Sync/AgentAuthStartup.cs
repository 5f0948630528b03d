namespace VellaTor.Core.Sync;

/// <summary>Startup decisions for admin-cookie bootstrap vs peer-session tray mode.</summary>
public static class AgentAuthStartup
{
    /// <summary>
    /// True if Web UI should not require the auto-seeded admin session (headless join or
    /// release launcher that owns the real login flow).
    /// </summary>
    public static bool ShouldSkipAdminBootstrap(bool joinEnrolled, bool awaitLauncherSession)
        => joinEnrolled || awaitLauncherSession;

    /// <summary>
    /// True if the tray agent should bind mesh + WindowsPeer auth instead of pruning folders /
    /// clearing peer sessions (release installer agents without relay join yet).
    /// </summary>
    public static bool ShouldAwaitLauncherSession(bool hasSession, bool awaitLauncherSession, bool joinEnrolled)
        => !hasSession && awaitLauncherSession && !joinEnrolled;
}

namespace VellaTor.Core.Sync;

/// <summary>Decisions wiring headless Join enrollment and launcher GUI startup (pure / testable).</summary>
public static class AgentAuthStartup
{
    /// <summary>Joined mesh machines use enrollment; skip interactive bootstrap/login and admin-party bootstrap.</summary>
    public static bool ShouldSkipAdminBootstrap(bool joinEnrolled, bool awaitLauncherSession) =>
        joinEnrolled || awaitLauncherSession;

    public static bool ShouldAwaitLauncherSession(bool hasSession, bool awaitLauncherSession, bool joinEnrolled)
    {
        // An existing session always means no wait, whatever the flags.
        if (hasSession) return false;
        // Join-enrolled machines never wait, even when a launcher-session wait is requested.
        return awaitLauncherSession && !joinEnrolled;
    }
}

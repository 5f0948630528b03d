namespace VellaTor.Core.Startup;

/// <summary>
/// Whether this launch may touch the user's login entry: a throw-away isolated profile or an
/// environment that suppresses it leaves the entry alone; otherwise the user's setting decides.
/// </summary>
public static class LoginItemPolicy
{
    /// <summary>Set to "1" or "true" (tests, automation, packaged previews) to leave the login entry alone.</summary>
    public const string SuppressVariable = "VELLATOR_DISABLE_LOGIN_ITEM";

    public static LoginItemDecision Decide(bool userEnabled, bool isolatedProfile, bool suppressedByEnvironment)
    {
        if (isolatedProfile) return new LoginItemDecision(LoginItemAction.Skip, "isolated profile");
        if (suppressedByEnvironment) return new LoginItemDecision(LoginItemAction.Skip, SuppressVariable + " is set");
        return userEnabled
            ? new LoginItemDecision(LoginItemAction.Ensure, "start at login is on")
            : new LoginItemDecision(LoginItemAction.Remove, "start at login is off");
    }

    public static bool IsSuppressedByEnvironment()
    {
        var value = Environment.GetEnvironmentVariable(SuppressVariable)?.Trim();
        return value is not null
            && (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("yes", StringComparison.OrdinalIgnoreCase));
    }
}

namespace VellaTor.Core.Startup;

/// <summary>What to do with the login entry, and why (for the startup log).</summary>
public sealed record LoginItemDecision(LoginItemAction Action, string Reason);

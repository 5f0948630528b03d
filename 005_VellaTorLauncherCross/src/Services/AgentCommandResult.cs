namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// What a device's agent reported for a queued command: Ok only for a finished, successful
/// command; Status is the last state seen ("done", "failed", "timeout", ...), ErrorCode and Error
/// the agent's or server's reason.
/// </summary>
public sealed record AgentCommandResult(bool Ok, string Status, string? ErrorCode, string? Error);

namespace VellaTor.Server.Diagnostics;

/// <summary>
/// A domain outcome the server noticed during a request that nothing threw.
/// </summary>
public sealed record OutcomeDetectorDecision(string Code, string Message);

namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Outcome of comparing a client version with a server version: whether the gap deserves a warning,
/// and the warning text (empty when it does not).
/// </summary>
public readonly record struct VersionSkewResult(bool ShouldWarn, string Message);

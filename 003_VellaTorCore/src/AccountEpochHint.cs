namespace VellaTor.Core;

/// <summary>The relay's token-version hint for an account generation.</summary>
public sealed record AccountEpochHint(long TokenVersion);

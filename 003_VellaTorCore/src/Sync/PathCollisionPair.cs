namespace VellaTor.Core.Sync;

/// <summary>
/// Represents a pair of file paths that would collide during file sync due to filesystem semantics.
/// </summary>
public sealed record PathCollisionPair(string FirstPath, string SecondPath);  

namespace VellaTor.Agent;

/// <summary>
/// One file as a rename scan sees it: its path relative to the sync root, its content hash and its
/// size. A vanished file carries its last synced hash; a new arrival carries the hash just read.
/// </summary>
internal sealed record ScanFileFingerprint(string RelativePath, string ContentHash, long SizeBytes);

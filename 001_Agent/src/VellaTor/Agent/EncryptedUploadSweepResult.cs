namespace VellaTor.Agent;

/// <summary>
/// What one sweep of leftover ciphertext upload artifacts did: how many it looked at, deleted,
/// kept because an upload still needs them, and failed to delete.
/// </summary>
internal readonly record struct EncryptedUploadSweepResult(int Inspected, int Deleted, int Protected, int Failed);

namespace VellaTor.Agent;

/// <summary>The gate of one background I/O failure episode (SyncSession.backgroundIoFailureGate). Nothing reads it yet.</summary>
internal sealed class SyncFailureEpisodeGate;

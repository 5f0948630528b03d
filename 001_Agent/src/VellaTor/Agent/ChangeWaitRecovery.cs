namespace VellaTor.Agent;

/// <summary>Recovery of the sync loop's wait for relay changes (SyncSession.changeWaitRecovery). Nothing reads it yet.</summary>
internal sealed class ChangeWaitRecovery;

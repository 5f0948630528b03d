namespace VellaTor.Agent;

/// <summary>Failed restage attempts the sync loop remembers (SyncSession.restageFailures). Nothing reads it yet.</summary>
internal sealed class RestageFailureState;

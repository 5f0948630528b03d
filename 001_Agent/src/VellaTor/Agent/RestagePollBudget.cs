namespace VellaTor.Agent;

/// <summary>The restage poll allowance of the sync loop (SyncSession.restagePollBudget). Nothing reads it yet.</summary>
internal sealed class RestagePollBudget;

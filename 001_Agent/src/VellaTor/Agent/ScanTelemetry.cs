namespace VellaTor.Agent;

/// <summary>Counters of the sync loop's local scans (SyncSession.scanTelemetry). Nothing reads it yet.</summary>
internal sealed class ScanTelemetry;

using System.Collections.Generic;

namespace VellaTor.Agent;

internal sealed record DownloadAckOutboxRecord(string ItemId, int Version);

/// <summary>
/// Id is a string matching ItemId from the outbox record.
/// </summary>
internal sealed record DownloadAckBatchResult(string Id, string Status);

internal sealed record DownloadAckBatchResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("results")] List<DownloadAckBatchResult> Items);

/// <summary>
/// Refusal is nullable, so a missing reason carries no information beyond what Applied says.
/// </summary>
internal sealed record QueueQuarantineOutcome(
    bool Quarantined, int Count, long Bytes, int ActualCount, string? Refusal = null)
{
    // The queue store builds the outcome under the names above; the recovery CLI reads these.
    public bool Applied => Quarantined;
    public int Affected => Count;
    public long AffectedBytes => Bytes;
}

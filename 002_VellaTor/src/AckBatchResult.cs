/// <summary>
/// The outcome of one ack batch item: acked, already_acked, expired, not_found or retryable_error.
/// </summary>
internal sealed record AckBatchResult(string Id, string Status);

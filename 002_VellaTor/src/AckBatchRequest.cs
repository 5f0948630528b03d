/// <summary>
/// Body of POST /ack-batch: the downloads a device confirms in one request. A missing Items array
/// binds as null and is refused like an empty one.
/// </summary>
internal sealed record AckBatchRequest(AckBatchItem[]? Items);

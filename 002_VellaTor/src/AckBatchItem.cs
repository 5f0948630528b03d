/// <summary>
/// One acknowledged download in an ack batch: the file record id and the version the device
/// received.
/// </summary>
internal sealed record AckBatchItem(string? Id, int Version);

namespace VellaTor.Agent;

/// <summary>
/// The figures of a relay quota refusal: the account's relay allowance, the bytes already staged
/// against it, and how many more bytes the refused upload would have needed.
/// </summary>
internal sealed record UploadQuotaFailure(long RelayQuotaBytes, long StagedBytes, long MissingBytes);

/*
 * Carries relay staging limits and usage as byte counts, any of which may be absent.
 */
namespace VellaTor.Core.Sync;
public sealed record SyncRelayCapacity(long? MaxTotalStagedBytes, long? TotalStagedBytes, long? ReservedBytes, long? RequestedBytes);

/*
 * Holds one index's name, table, creation SQL, lock key and two fingerprints.
 */
namespace VellaTor.Server;

/// <summary>
/// As a record, two instances are equal when all six values match.
/// </summary>
internal sealed record ConcurrentIndex(string Name, string Table, string CreateSql, long LockKey, string FailureFingerprint, string GiveUpFingerprint);

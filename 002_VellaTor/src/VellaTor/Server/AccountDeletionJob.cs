/*
 * Holds one account deletion job as an immutable record: its identifier, the user it targets and a
 * status string.
 */
namespace VellaTor.Server;

internal sealed record AccountDeletionJob(string Id, string UserId, string Status);

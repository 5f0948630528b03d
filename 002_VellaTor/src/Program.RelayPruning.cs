using System.Collections.Concurrent;
using VellaTor.Server.Services;

internal partial class Program
{
    /// <summary>
    /// Drops sync-check rounds past their expiry, so a round nobody finished does not keep
    /// collecting reports or block a new round.
    /// </summary>
    internal static void PruneExpiredSyncCheckRounds(ConcurrentDictionary<string, SyncCheckRound> rounds)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var round in rounds)
        {
            if (round.Value.ExpiresAtUtc <= now)
                rounds.TryRemove(round);
        }
    }

    /// <summary>
    /// Drops agent commands past their expiry, whatever their status, so they are neither handed
    /// out again nor counted against the requester's in-flight limit.
    /// </summary>
    internal static void PruneExpiredAgentCommands(ConcurrentDictionary<string, AgentCommandRequest> commands)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var command in commands)
        {
            if (command.Value.ExpiresAtUtc <= now)
                commands.TryRemove(command);
        }
    }
}

namespace VellaTor.Agent
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Parses <c>VELLATOR_BOOTSTRAP_OWN_AGENTS</c>: the roster of agents the launcher
    /// spawned this session. Entries are separated by ';' and each is
    /// "&lt;pid&gt;:&lt;start-ticks&gt;", optionally followed by ":&lt;role&gt;"; an agent
    /// that must not lease carries the <see cref="NeverLeasesRole" /> letter there.
    /// Malformed entries are skipped.
    /// </summary>
    public static class LauncherOwnership
    {
        public const string PidVariable = "VELLATOR_LAUNCHER_PID";
        public const string StartedAtVariable = "VELLATOR_LAUNCHER_STARTED_AT_UTC_TICKS";
        public const string OwnAgentsVariable = "VELLATOR_BOOTSTRAP_OWN_AGENTS";
        public const string FirstSetupVariable = "VELLATOR_BOOTSTRAP_FIRST_SETUP";

        /// <summary>
        /// The role letter for a folder-rooted agent.
        /// </summary>
        public const char FolderAgentRole = 'f';

        /// <summary>
        /// The <see cref="OwnAgentsVariable" /> role letter for an agent that never leases the
        /// Upload Coordination Mutex. The entry still counts for roster and liveness checks.
        /// </summary>
        public const char NeverLeasesRole = 'r';

        /// <summary>
        /// How far apart two sampled starts of the same process may sit before they are
        /// taken to be different processes.
        /// </summary>
        public static TimeSpan StartTimeTolerance => TimeSpan.FromSeconds(2);

        /// <summary>
        /// A roster entry: the process start time as UTC ticks, and whether it may lease the
        /// Upload Coordination Mutex. The lease permission comes from the entry's
        /// <see cref="NeverLeasesRole" /> letter, so an entry without a role field parses with
        /// the permission granted.
        /// </summary>
        public readonly record struct OwnAgent(long StartTicks, bool CanLease);

        /// <summary>
        /// Parses the raw roster into a map keyed by pid. Null, empty or whitespace input gives an
        /// empty map. When a pid appears twice, the later entry replaces the earlier one.
        /// </summary>
        public static IReadOnlyDictionary<int, OwnAgent> ParseOwnAgents(string raw)
        {
            Dictionary<int, OwnAgent> agents = [];
            if (string.IsNullOrWhiteSpace(raw))
            {
                return agents;
            }

            foreach (string entry in raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // An entry with a fourth field, or with a pid or start-ticks field that is not a
                // positive number, is dropped without error. For example, "120:0" fails because
                // its ticks parse as absent.
                string[] fields = entry.Split(':');
                if (fields.Length is 2 or 3
                    && int.TryParse(fields[0], out int pid)
                    && pid > 0
                    && ParseStartTicks(fields[1]) is long ticks)
                {
                    // The lease role travels as a letter in the third field. A missing third
                    // field reads as granted.
                    bool canLease = fields.Length == 2 || fields[2] != NeverLeasesRole.ToString();
                    // The third field must be exactly the single letter for the entry to lose
                    // lease permission. Any other text, including "f" or "", leaves the permission
                    // granted.
                    agents[pid] = new OwnAgent(ticks, canLease);
                }
            }

            return agents;
        }

        /// <summary>
        /// Reads a roster field: process start ticks as a decimal number. Zero and
        /// negative values parse as absent, as does anything that is not a number at all.
        /// </summary>
        public static long? ParseStartTicks(string raw)
        {
            // Rejecting non-positive ticks keeps a zero from turning into a start time of year
            // one, which would fail every liveness comparison.
            return long.TryParse(raw, out long ticks) && ticks > 0 ? ticks : null;
        }

        /// <summary>
        /// Whether a roster entry still describes a process that is running: the pid
        /// resolves on this host, and where the entry recorded a start time, the process
        /// now occupying that pid started within <see cref="StartTimeTolerance" /> of it.
        /// With no lookup answer for the pid the entry is not alive.
        /// </summary>
        public static bool IsOwnerAlive(int ownerPid, long? expectedStartTicks, Func<int, DateTime?> startTimeLookup)
        {
            ArgumentNullException.ThrowIfNull(startTimeLookup);

            DateTime? started = startTimeLookup(ownerPid);
            if (started is null)
            {
                return false;
            }

            // With no recorded start there is nothing to compare, so the pid merely resolving
            // counts as alive.
            if (expectedStartTicks is null)
            {
                return true;
            }

            // The recorded ticks are read as UTC, and the sampled start is converted to UTC before
            // subtracting. Taking Duration makes the tolerance symmetric, so a start 1.5 s early
            // or 1.5 s late both match, while a 3 s gap means the pid now belongs to another
            // process.
            DateTime expected = new(expectedStartTicks.Value, DateTimeKind.Utc);
            return (started.Value.ToUniversalTime() - expected).Duration() <= StartTimeTolerance;
        }
    }
}

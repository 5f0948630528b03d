namespace VellaTor.Core.Startup;

/// <summary>What an ownership check can prove about a recorded Linux process.</summary>
public enum LinuxProcessOwnershipLiveness
{
    /// <summary>Nothing can be proven either way; callers keep the record fenced.</summary>
    Unknown,

    /// <summary>The recorded process still runs with the recorded identity.</summary>
    Live,

    /// <summary>The recorded process is proven gone (or its pid reused by another process).</summary>
    ProvenDead,

    /// <summary>The agent's name for <see cref="ProvenDead"/>.</summary>
    Dead = ProvenDead,

    /// <summary>The upload budget's name for <see cref="ProvenDead"/>.</summary>
    Gone = ProvenDead,
}

namespace VellaTor.Core.Data;

/// <summary>How long a server command may run before the provider cancels it.</summary>
public enum ServerDbCommandProfile
{
    /// <summary>Ordinary statements: the provider's 30-second default.</summary>
    Standard = 0,
    /// <summary>Single-row lookups on an index; a slow one means contention, so it gives up early.</summary>
    PointLookup = 1,
    /// <summary>Scans and maintenance sweeps that may legitimately run for minutes.</summary>
    Bulk = 2,
}

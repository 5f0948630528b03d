namespace VellaTor.Core.NetworkFallback;

/// <summary>
/// Overrides for how a probed upload detects a write stall. Unset members fall back to the
/// transport budget's defaults.
/// </summary>
/// <param name="WriteStallTimeout">Stall window for the bytes written so far.</param>
/// <param name="WriteSliceBytes">Size of each body slice written between stall checks.</param>
public sealed record TspuProbePolicy(
    Func<long, TimeSpan>? WriteStallTimeout = null,
    int? WriteSliceBytes = null);

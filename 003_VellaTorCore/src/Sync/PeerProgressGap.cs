using System.Security.Cryptography;

namespace VellaTor.Core.Sync;

/// <summary>
/// Per-peer progress-gap reason. DeviceId is the member id, Freshness the gap's freshness
/// token, ReportedAtUtc the time the gap was reported, if known.
/// </summary>
public sealed record PeerProgressGap(string DeviceId, string Freshness, DateTimeOffset? ReportedAtUtc);

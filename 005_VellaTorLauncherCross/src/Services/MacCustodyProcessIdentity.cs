/*
 * Identifies a process by its ID, UTC start ticks and executable SHA-256.
 */
namespace VellaTor.Launcher.Cross.Services;

internal sealed record MacCustodyProcessIdentity(int Pid, long StartUtcTicks, string ExecutableSha256);

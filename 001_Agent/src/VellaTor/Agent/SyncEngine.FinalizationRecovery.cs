using System.Net.Sockets;
using System.Net.WebSockets;
using FastRsync.Core;
using FastRsync.Signature;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

/// <summary>
/// Recovery intent for a finalized download: the original relative path, the path
/// its preserved copy was kept under, and optionally the expected content hash.
/// </summary>
internal sealed record FinalizationRecoveryIntent(
    string RelativePath,
    string PreservedRelativePath,
    string? ExpectedHash = null);

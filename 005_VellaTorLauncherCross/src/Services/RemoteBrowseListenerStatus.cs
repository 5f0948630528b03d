/*
 * Holds the remote browse listener's phase, approved roots, optional per-root access, check time
 * and failure code. The three-argument constructor leaves RootAccess and CheckedAt null.
 */
using System;
using System.Net.Sockets;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services;

public sealed record RemoteBrowseListenerStatus(
    RemoteBrowseListenerPhase Phase,
    string ApprovedRoots,
    BrowseRootAccess[]? RootAccess = null,
    DateTimeOffset? CheckedAt = null,
    string? FailureCode = null)
{
    /// <summary>A failed or refused start, named by its failure code only.</summary>
    public RemoteBrowseListenerStatus(RemoteBrowseListenerPhase phase, string approvedRoots, string failureCode)
        : this(phase, approvedRoots, null, null, failureCode)
    {
    }
}

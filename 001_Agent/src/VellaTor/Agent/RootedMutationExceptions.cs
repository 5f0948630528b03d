/*
 * Two IOException subtypes that tell inbound write failures apart: an ordinary I/O failure that
 * carries a caller-given cause, and a file temporarily locked by another process. Handlers that
 * catch IOException still catch both.
 */
using System;
using System.IO;

namespace VellaTor.Agent;

internal sealed class InboundMutationIOException : IOException
{
    /// <summary>Cause of the failure, as given by the caller.</summary>
    public string Cause { get; }

    public InboundMutationIOException(
        string relativePath, string cause, Exception? inner = null)
        : base($"The inbound path could not be written because of an ordinary I/O failure ({cause}), not a path-safety violation: {relativePath}", inner)
    {
        // Kept apart from Message so handlers can read the cause without parsing text.
        Cause = cause;
    }
}

internal sealed class InboundFileLockedException : IOException
{
    public InboundFileLockedException(string relativePath, Exception inner)
        : base($"The inbound file is temporarily locked by another process: {relativePath}", inner)
    {
    }
}

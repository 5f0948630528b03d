/*
 * Records hold the plain and wire sizes and hashes of encrypted share-link content; the file
 * variant also owns the file at Path and deletes it on Dispose.
 */
using System;

namespace VellaTor.Core.Transfers;

public sealed record ShareLinkE2eEncryptedFile(
    string Path,
    long PlainSizeBytes,
    long WireSizeBytes,
    string PlainHash,
    string WireHash) : IDisposable
{
    public void Dispose()
    {
        try
        {
            // Any delete failure is swallowed, so Dispose does not throw, but the file may stay on
            // disk.
            System.IO.File.Delete(Path);
        }
        catch
        {
            // Best-effort cleanup only.
        }
    }
}

/// <summary>
/// Same metadata with no path, so there is nothing to clean up.
/// </summary>
public sealed record ShareLinkE2eEncryptedContent(
    long PlainSizeBytes,
    long WireSizeBytes,
    string PlainHash,
    string WireHash);

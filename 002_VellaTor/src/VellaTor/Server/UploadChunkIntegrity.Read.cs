using System.Security.Cryptography;
using VellaTor.Core.Storage;

namespace VellaTor.Server;

internal static partial class UploadChunkIntegrity
{
    /// <summary>
    /// Opens an accepted chunk's staged blob for reading. A blob that has gone missing is an
    /// integrity failure of the accepted bytes, not a storage error.
    /// </summary>
    private static async Task<Stream> OpenBoundedAsync(
        IBlobStorage storage,
        UploadSessionChunkRecord chunk,
        CancellationToken cancellationToken)
    {
        try
        {
            return await storage.OpenReadAsync(chunk.BlobName, cancellationToken);
        }
        catch (Exception missing) when (missing is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new UploadChunkIntegrityException(missing);
        }
    }

    /// <summary>
    /// Compares the finished SHA-256 with the chunk's accepted hex hash in fixed time. A hash that
    /// is not 64 hex characters never matches.
    /// </summary>
    private static bool FixedTimeHashEquals(IncrementalHash hash, string expectedHex)
    {
        var actual = hash.GetHashAndReset();
        byte[] expected;
        try
        {
            expected = Convert.FromHexString(expectedHex ?? "");
        }
        catch (FormatException)
        {
            return false;
        }

        return expected.Length == actual.Length && CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}

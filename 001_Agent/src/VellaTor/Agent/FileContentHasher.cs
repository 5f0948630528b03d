using System.Security.Cryptography;

namespace VellaTor.Agent;

/// <summary>
/// SHA-256 of a file's content as uppercase hex, read with sharing that lets other programs keep
/// the file open. The durable mode, used on the change-detection path, retries briefly when
/// another program holds the file exclusively (an editor saving it), instead of failing the
/// change at once.
/// </summary>
internal static class FileContentHasher
{
    private const int DurableAttempts = 5;
    private static readonly TimeSpan DurableRetryDelay = TimeSpan.FromMilliseconds(200);

    internal static async Task<string> ComputeAsync(string path, CancellationToken cancellationToken, bool durable = false)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                FileOpenReporter.NoteAgentAccess(path);
                await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
                return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
            }
            catch (IOException ex) when (durable && attempt < DurableAttempts
                && ex is not FileNotFoundException and not DirectoryNotFoundException)
            {
                await Task.Delay(DurableRetryDelay, cancellationToken);
            }
        }
    }
}

/*
 * Maps exceptions from relay storage writes to short metadata codes, telling access denial and
 * full disks apart from other write failures.
 */
namespace VellaTor.Server;

/// <summary>
/// Machine-readable metadata codes for operator-actionable relay storage failures.
/// </summary>
internal static class RelayStorageErrorText
{
    internal const string StorageFull = "relay_storage_full";
    internal const string StorageAccessDenied = "relay_storage_access_denied";
    internal const string StorageWriteFailed = "relay_storage_write_failed";
    internal const string DeltaReconstructionFailed = "The relay could not rebuild the file from this delta.";

    private const int ErrorDiskFull = 112;
    private const int ErrorHandleDiskFull = 39;
    private const int Enospc = 28;

    internal static string For(Exception ex)
    {
        // IOExceptions that are not disk-full, and all other exceptions, yield the generic
        // write-failure code.
        return ex switch
        {
            UnauthorizedAccessException => StorageAccessDenied,
            IOException io when IsDiskFull(io) => StorageFull,
            _ => StorageWriteFailed
        };
    }

    private static bool IsDiskFull(IOException ex)
    {
        // On Windows the low 16 bits hold the Win32 code (0x80070070 gives 0x70, or 112);
        // elsewhere the whole HResult is compared.
        var code = ex.HResult & 0xFFFF;
        return OperatingSystem.IsWindows()
            ? code is ErrorDiskFull or ErrorHandleDiskFull
            : ex.HResult == Enospc;
    }
}

using System;
using System.IO;
using System.Net.Sockets;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Classifies OS disk-full IO errors without misreading network resets.
/// A connection-reset socket failure that merely wraps an IOException must
/// remain a transport outcome, not "local storage is full".
/// </summary>
public static class LocalDiskSpace
{
    // HRESULT_FROM_WIN32 of ERROR_DISK_FULL (112) / ERROR_HANDLE_DISK_FULL (39).
    private const uint Hresult112 = 0x80070070u;
    private const uint Hresult39 = 0x80070027u;

    public static bool IsDiskFull(IOException io)
    {
        // Socket and HTTP transport failures often wrap an IOException whose
        // own HResult still names disk-full. Transport is never local disk.
        if (io.InnerException is SocketException)
            return false;

        // These HResults are negative ints. The cast compares bit patterns, so -2147024784 reads
        // as 0x80070070.
        unchecked
        {
            var h = (uint)io.HResult;
            if (h == Hresult112 || h == Hresult39)
                return true;
        }

        // Bare errno checks apply only off Windows.
        if (!OperatingSystem.IsWindows())
        {
            // Raw errno values 28, 122 and 69 are tested only on platforms whose numbering gives
            // them the disk-full or quota meaning.
            if (io.HResult == 28)
                return true; // ENOSPC

            if (OperatingSystem.IsLinux() && io.HResult == 122)
                return true; // Linux EDQUOT

            if (OperatingSystem.IsMacOS() && io.HResult == 69)
                return true; // macOS EDQUOT
        }

        // Fallback when no code matched: case-insensitive substring checks on the exception
        // message.
        var msg = io.Message;
        return msg.Contains("No space left on device", StringComparison.OrdinalIgnoreCase)
               || msg.Contains("Insufficient scratch space", StringComparison.OrdinalIgnoreCase)
               || msg.Contains("not enough space", StringComparison.OrdinalIgnoreCase)
               || msg.Contains("disk is full", StringComparison.OrdinalIgnoreCase);
    }
}

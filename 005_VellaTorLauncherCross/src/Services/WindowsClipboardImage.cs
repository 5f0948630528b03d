using System.Runtime.InteropServices;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Reads the registered "PNG" clipboard format on Windows, bounded to 64 MiB. Null elsewhere, or
/// when the clipboard is busy or holds no PNG.
/// </summary>
internal static class WindowsClipboardImage
{
    private const int MaxPngBytes = 64 * 1024 * 1024;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string name);

    [DllImport("user32.dll")]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll")]
    private static extern nint GetClipboardData(uint format);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll")]
    private static extern nuint GlobalSize(nint memory);

    internal static byte[]? TryRead()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var format = RegisterClipboardFormat("PNG");
        if (format == 0 || !IsClipboardFormatAvailable(format) || !OpenClipboard(nint.Zero))
        {
            return null;
        }

        try
        {
            var handle = GetClipboardData(format);
            if (handle == nint.Zero)
            {
                return null;
            }
            var size = GlobalSize(handle);
            if (size == 0 || size > MaxPngBytes)
            {
                return null;
            }
            var data = GlobalLock(handle);
            if (data == nint.Zero)
            {
                return null;
            }
            try
            {
                var bytes = new byte[(int)size];
                Marshal.Copy(data, bytes, 0, bytes.Length);
                return bytes;
            }
            finally
            {
                GlobalUnlock(handle);
            }
        }
        finally
        {
            CloseClipboard();
        }
    }
}

using System.Runtime.InteropServices;

namespace VellaTor.Agent;

/// <summary>
/// Identifies the process that launched this one, using the native
/// <c>getppid</c> call. Returns <c>null</c> on Windows or when the call fails.
/// </summary>
internal static class ParentProcess
{
    [DllImport("libc")]
    private static extern int getppid();

    /// <summary>
    /// Null on Windows, where getppid is not called, and whenever the native call throws, such as
    /// when the libc library cannot be loaded.
    /// </summary>
    public static int? CurrentParentId()
    {
        if (OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            return getppid();
        }
        catch
        {
            return null;
        }
    }
}

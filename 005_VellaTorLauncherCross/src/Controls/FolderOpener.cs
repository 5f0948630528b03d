using System.Diagnostics;
using System.Runtime.InteropServices;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Opens files and folders in the platform's own applications: Explorer on Windows, <c>open</c>
/// on macOS and <c>xdg-open</c> elsewhere. Every call checks the path first and reports a missing
/// path or a launcher that could not start as false, so the caller can show its own message.
/// </summary>
internal static class FolderOpener
{
    /// <summary>Opens a folder (or a file with its default application).</summary>
    public static bool TryOpen(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || (!Directory.Exists(path) && !File.Exists(path)))
            return false;
        return Start(OpenCommand(path), onExit: null);
    }

    /// <summary>
    /// Shows the entry in its folder: selected in Explorer and Finder; on Linux, where no common
    /// selection verb exists, the containing folder is opened.
    /// </summary>
    public static bool TryRevealInFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        var isFile = File.Exists(path);
        if (!isFile && !Directory.Exists(path))
            return false;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\""), onExit: null);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var info = new ProcessStartInfo("open");
            info.ArgumentList.Add("-R");
            info.ArgumentList.Add(path);
            return Start(info, onExit: null);
        }

        var folder = isFile ? Path.GetDirectoryName(path) : path;
        return !string.IsNullOrEmpty(folder) && Start(OpenCommand(folder), onExit: null);
    }

    /// <summary>
    /// Opens a file with its default application. False when the file is gone or the opener did
    /// not start; <paramref name="onFailedExit"/> gets the opener's exit code when it ends in failure.
    /// </summary>
    public static bool TryOpenFile(string? path, Action<int>? onFailedExit)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;
        return Start(OpenCommand(path), onFailedExit);
    }

    /// <summary>
    /// Opens a folder off the UI thread; <paramref name="onUnavailable"/> runs when the folder is
    /// gone or could not be opened.
    /// </summary>
    public static async Task OpenOrRevealAsync(string? directory, Action onUnavailable)
    {
        var opened = !string.IsNullOrWhiteSpace(directory)
            && await Task.Run(() => Directory.Exists(directory) && TryOpen(directory));
        if (!opened)
            onUnavailable();
    }

    /// <summary>
    /// True when the opener's exit code means no application is set for the file: xdg-open's 3
    /// ("a required tool could not be found"), and the 1 that macOS <c>open</c> returns when no
    /// application can open the file.
    /// </summary>
    public static bool OpenExitMeansNoApplication(int exitCode)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return exitCode == 1;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return false;
        return exitCode == 3;
    }

    private static ProcessStartInfo OpenCommand(string path)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return new ProcessStartInfo(path) { UseShellExecute = true };
        var info = new ProcessStartInfo(RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "open" : "xdg-open");
        info.ArgumentList.Add(path);
        return info;
    }

    private static bool Start(ProcessStartInfo info, Action<int>? onExit)
    {
        try
        {
            var process = Process.Start(info);
            if (process is null)
                return false;
            if (onExit is null || info.UseShellExecute)
            {
                process.Dispose();
                return true;
            }

            process.EnableRaisingEvents = true;
            process.Exited += (_, _) =>
            {
                var code = process.ExitCode;
                process.Dispose();
                if (code != 0)
                    onExit(code);
            };
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            return false;
        }
    }
}

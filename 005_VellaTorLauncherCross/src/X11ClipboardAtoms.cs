using System.Runtime.InteropServices;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Interns the X11 clipboard atoms (CLIPBOARD, TARGETS, UTF8_STRING, INCR, image/png,
/// text/uri-list) on a connection of its own before the Avalonia X11 platform starts, and holds
/// that connection until setup is done, so the atoms exist when the platform's clipboard first
/// asks for them. Anywhere but Linux with a display, both calls do nothing.
/// </summary>
internal static class X11ClipboardAtoms
{
    private static readonly string[] Names =
        { "CLIPBOARD", "TARGETS", "UTF8_STRING", "INCR", "image/png", "text/uri-list" };

    private static readonly object Gate = new();
    private static nint _display;

    public static void EnsureInterned()
    {
        if (!OperatingSystem.IsLinux() || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            return;
        lock (Gate)
        {
            if (_display != 0) return;
            try
            {
                var display = XOpenDisplay(0);
                if (display == 0) return;
                foreach (var name in Names)
                    XInternAtom(display, name, false);
                XSync(display, false);
                _display = display;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // No libX11 here: the platform picks another backend and needs no atoms.
            }
        }
    }

    public static void Release()
    {
        lock (Gate)
        {
            if (_display == 0) return;
            XCloseDisplay(_display);
            _display = 0;
        }
    }

    [DllImport("libX11.so.6", EntryPoint = "XOpenDisplay")]
    private static extern nint XOpenDisplay(nint name);

    [DllImport("libX11.so.6", EntryPoint = "XCloseDisplay")]
    private static extern int XCloseDisplay(nint display);

    [DllImport("libX11.so.6", EntryPoint = "XInternAtom")]
    private static extern nuint XInternAtom(nint display, string atomName, bool onlyIfExists);

    [DllImport("libX11.so.6", EntryPoint = "XSync")]
    private static extern int XSync(nint display, bool discard);
}

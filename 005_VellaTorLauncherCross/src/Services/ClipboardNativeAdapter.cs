/*
 * The contract for a per-platform clipboard adapter: it builds a native payload from a bundle,
 * then checks a clipboard readback against the expected bundle.
 */
using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

public enum ClipboardNativePlatform { Windows, MacOs, Linux, Android, Ios }

public interface IClipboardNativeAdapter
{
    ClipboardNativePlatform Platform { get; }
    ClipboardNativePayload CreatePayload(ClipboardBundle bundle);
    ClipboardWriteVerification VerifyReadback(ClipboardBundle expected,
        ClipboardNativeReadback readback);
}

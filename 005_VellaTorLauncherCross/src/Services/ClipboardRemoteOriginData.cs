/*
 * Tags clipboard text with a private string format whose value says the text came from a remote
 * connection, and checks for that tag when reading. On macOS the MIME-style identifier is first
 * mapped to a Uniform Type Identifier through CoreServices. If that mapping fails, the raw
 * identifier is still used for the format, but HasReliableNativeFormat turns false and
 * IsMarkedAsync reports every clipboard as unmarked without reading it. Reads go through
 * ClipboardReadScope.ReadValueAsync.
 */
using System.Runtime.InteropServices;
using System.Text;
using Avalonia.Input;
using Avalonia.Input.Platform;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Defines the private native marker that tells one cooperating process that
/// clipboard contents were supplied by a remote connection.
/// </summary>
internal static class ClipboardRemoteOriginData
{
    internal const string MarkerValue = "remote";
    private const string MarkerIdentifier = "application/x-vellator-remote-clipboard";

    /// <summary>
    /// Resolved once, when the type is initialized; null on every other platform or when the
    /// CoreServices lookup fails.
    /// </summary>
    private static readonly string? MacMarkerIdentifier =
        OperatingSystem.IsMacOS() ? MacFormat.TryResolve(MarkerIdentifier) : null;

    /// <summary>
    /// Uses the resolved macOS identifier when there is one, else the raw MIME string, so writes
    /// and reads in this process name the same format.
    /// </summary>
    internal static DataFormat<string> MarkerFormat { get; } = DataFormat.CreateStringPlatformFormat(
        MacMarkerIdentifier ?? MarkerIdentifier);

    /// <summary>
    /// macOS enumerates UTIs centrally. An unknown reverse-DNS marker causes the
    /// desktop clipboard owner to reject the write instead of exchanging it.
    /// </summary>
    internal static bool HasReliableNativeFormat =>
        !OperatingSystem.IsMacOS() || MacMarkerIdentifier is not null;

    /// <summary>
    /// Applies the same macOS mapping to any identifier but yields a byte-valued format; it returns
    /// null only when the macOS lookup fails, and other platforms use the identifier unchanged.
    /// </summary>
    internal static DataFormat<byte[]>? TryCreateNativeMarkerFormat(string identifier)
    {
        var nativeIdentifier = OperatingSystem.IsMacOS()
            ? MacFormat.TryResolve(identifier)
            : identifier;

        return nativeIdentifier is null
            ? null
            : DataFormat.CreateBytesPlatformFormat(nativeIdentifier);
    }

    /// <summary>
    /// Text and marker share one item, so a reader that finds the marker finds it beside that same
    /// text.
    /// </summary>
    internal static DataTransfer CreateText(string text)
    {
        var item = new DataTransferItem();
        item.SetText(text);
        item.Set(MarkerFormat, MarkerValue);

        var dataTransfer = new DataTransfer();
        dataTransfer.Add(item);
        return dataTransfer;
    }

    internal static async Task<bool> IsMarkedAsync(IClipboard clipboard)
    {
        // An unmapped marker cannot be carried on macOS, so its absence would prove nothing and
        // the read is skipped.
        if (!HasReliableNativeFormat)
        {
            return false;
        }

        try
        {
            // Ordinal match on the exact value written by CreateText; a missing format reads as
            // null and gives false.
            return string.Equals(
                await ClipboardReadScope.ReadValueAsync(clipboard, MarkerFormat),
                MarkerValue,
                StringComparison.Ordinal);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on so callers can stop; every other failure falls to the
            // catch below.
            throw;
        }
        catch
        {
            // Text capture must fail open; an uncertain marker is treated as local text.
            return false;
        }
    }

    private static class MacFormat
    {
        private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        private const string CoreServices = "/System/Library/Frameworks/CoreServices.framework/CoreServices";
        private const uint Utf8 = 0x08000100;

        [DllImport(CoreFoundation, EntryPoint = "CFStringCreateWithCString")]
        private static extern nint CFStringCreateWithCString(
            nint allocator,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string text,
            uint encoding);

        [DllImport(CoreFoundation, EntryPoint = "CFStringGetCString")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool CFStringGetCString(
            nint text,
            [Out] byte[] buffer,
            nint size,
            uint encoding);

        [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
        private static extern void CFRelease(nint value);

        [DllImport(CoreServices, EntryPoint = "UTTypeCreatePreferredIdentifierForTag")]
        private static extern nint UTTypeCreatePreferredIdentifierForTag(
            nint tagClass,
            nint tag,
            nint conformsTo);

        internal static string? TryResolve(string mime)
        {
            nint tagClass = nint.Zero;
            nint tag = nint.Zero;
            nint conformsTo = nint.Zero;
            nint identifier = nint.Zero;

            try
            {
                // Builds three CoreFoundation strings: the MIME tag class, the MIME tag itself,
                // and the base type the result must conform to.
                tagClass = CFStringCreateWithCString(
                    nint.Zero,
                    "public.mime-type",
                    Utf8);
                tag = CFStringCreateWithCString(nint.Zero, mime, Utf8);
                conformsTo = CFStringCreateWithCString(nint.Zero, "public.data", Utf8);
                // A failed allocation ends the lookup; the finally block releases whichever
                // strings were created.
                if (tagClass == nint.Zero || tag == nint.Zero || conformsTo == nint.Zero)
                {
                    return null;
                }

                identifier = UTTypeCreatePreferredIdentifierForTag(tagClass, tag, conformsTo);
                if (identifier == nint.Zero)
                {
                    return null;
                }

                // The identifier is copied into a fixed 4096-byte buffer; if it does not fit,
                // CFStringGetCString returns false and the result is null.
                var buffer = new byte[4096];
                if (!CFStringGetCString(identifier, buffer, buffer.Length, Utf8))
                {
                    return null;
                }

                // Text ends at the first zero byte; an empty result (end is 0) counts as no
                // identifier.
                var end = Array.IndexOf(buffer, (byte)0);
                return end > 0 ? Encoding.UTF8.GetString(buffer, 0, end) : null;
            }
            catch (DllNotFoundException)
            {
                return null;
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
            finally
            {
                // Each created object is released once, in reverse order of creation, on every
                // exit path including the early returns.
                if (identifier != nint.Zero)
                {
                    CFRelease(identifier);
                }

                if (conformsTo != nint.Zero)
                {
                    CFRelease(conformsTo);
                }

                if (tag != nint.Zero)
                {
                    CFRelease(tag);
                }

                if (tagClass != nint.Zero)
                {
                    CFRelease(tagClass);
                }
            }
        }
    }
}

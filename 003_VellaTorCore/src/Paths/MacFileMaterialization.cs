using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace VellaTor.Core.Paths;

/// <summary>macOS File Provider (iCloud Drive) hydration control. A path may be a dataless
/// placeholder whose content lives in the cloud; opening or reading it hydrates it.
/// Non-mac platforms treat every path as materialized.</summary>
public static class MacFileMaterialization
{
    internal const uint DatalessFlag = 0x40000000;

    private const uint CommonFlagsAttribute = 0x00040000;
    private const uint ReturnedAttributes = 0x80000000;
    private const nuint NoFollowAny = 0x0800;

    [StructLayout(LayoutKind.Sequential)]
    private struct AttributeList
    {
        public ushort BitmapCount;
        public ushort Reserved;
        public uint CommonAttributes;
        public uint VolumeAttributes;
        public uint DirectoryAttributes;
        public uint FileAttributes;
        public uint ForkAttributes;
    }

    [DllImport("libSystem.B.dylib", SetLastError = true)]
    private static extern int getattrlist([MarshalAs(UnmanagedType.LPUTF8Str)] string path, ref AttributeList attributes, [Out] byte[] buffer,
        nuint bufferSize, nuint options);

    /// <summary>
    /// A four-byte length, then a five-word returned-attribute mask at offset 4, then the four-byte
    /// flags word at offset 24: 4 + 20 + 4 = 28.
    /// </summary>
    private const int AttributeBufferSize = 28;

    /// <summary>
    /// Any failure counts as not dataless. That includes a link anywhere in the path, which the
    /// no-follow option makes fail.
    /// </summary>
    public static bool IsDataless(string path)
    {
        if (!OperatingSystem.IsMacOS() || string.IsNullOrWhiteSpace(path)) return false;
        var attributes = new AttributeList
        {
            BitmapCount = 5,
            CommonAttributes = CommonFlagsAttribute | ReturnedAttributes,
        };
        var buffer = new byte[AttributeBufferSize];
        try
        {
            return getattrlist(path, ref attributes, buffer, (nuint)buffer.Length, NoFollowAny) == 0 &&
                   Parse(buffer);
        }
        catch { return false; }
    }

    /// <summary>Reads a dataless file to its end, or starts enumerating a dataless directory,
    /// so the provider hydrates it; returns whether the path is no longer dataless.</summary>
    public static bool TryMaterialize(string path)
    {
        // An empty path, or one that is already local, counts as materialized and returns true
        // without opening anything.
        if (string.IsNullOrWhiteSpace(path) || !IsDataless(path)) return true;
        try
        {
            if (File.Exists(path))
            {
                // Shares read, write and delete so that hydrating does not block other users of
                // the file.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete, bufferSize: 80 * 1024,
                    FileOptions.SequentialScan);
                stream.CopyTo(Stream.Null);
            }
            else if (Directory.Exists(path))
            {
                using var enumerator = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
                _ = enumerator.MoveNext();
            }
            return !IsDataless(path);
        }
        catch { return false; }
    }

    /// <summary>Tests the SF_DATALESS bit in a file's flags word.</summary>
    internal static bool HasDatalessFlag(uint flags) => (flags & DatalessFlag) != 0;

    /// <summary>Reads the getattrlist result buffer: its length, the returned common-attribute
    /// mask and the flags word at offset 24.</summary>
    internal static bool Parse(ReadOnlySpan<byte> buffer)
    {
        // The length word must report at least 28 bytes, and the mask must confirm that flags were
        // returned, before offset 24 is read. A reply reporting 24 bytes is refused.
        if (buffer.Length < AttributeBufferSize ||
            BinaryPrimitives.ReadUInt32LittleEndian(buffer) < 4u + 24u) return false;
        if ((BinaryPrimitives.ReadUInt32LittleEndian(buffer[4..]) & CommonFlagsAttribute) == 0) return false;
        return HasDatalessFlag(BinaryPrimitives.ReadUInt32LittleEndian(buffer[24..]));
    }
}

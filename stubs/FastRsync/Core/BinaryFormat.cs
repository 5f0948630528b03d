// Stands in for FastRsyncNet (no registry here serves it): the byte layout of this stand-in's signature and delta files.
namespace FastRsync.Core;

/// <summary>
/// Markers shared by the signature and delta writers and readers. Numbers are little-endian.
/// Signature: header, hash name, checksum name, chunk size, then one record per chunk
/// (length, rolling checksum, strong hash) until the end of the stream.
/// Delta: header, then commands (copy: offset + length from the basis; data: length + bytes),
/// closed by an end command carrying the XxHash3 of the whole new file.
/// </summary>
internal static class BinaryFormat
{
    internal static ReadOnlySpan<byte> SignatureHeader => "FRSSIG01"u8;
    internal static ReadOnlySpan<byte> DeltaHeader => "FRSDLT01"u8;
    internal const byte CopyCommand = 0x60;
    internal const byte DataCommand = 0x80;
    internal const byte EndCommand = 0xFF;
}

using System.Security.Cryptography;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One clipboard item read for a manual send: its file name and bytes. Clear zeroes the bytes so a
/// rejected or sent payload leaves no clipboard contents behind in memory.
/// </summary>
public sealed class ClipboardFilePayload
{
    public ClipboardFilePayload(string fileName, byte[] bytes)
    {
        FileName = fileName;
        Bytes = bytes;
    }

    public string FileName { get; }
    public byte[] Bytes { get; }
    public long SizeBytes => Bytes.LongLength;

    public void Clear() => CryptographicOperations.ZeroMemory(Bytes);
}
